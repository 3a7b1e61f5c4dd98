// Stand-in for the ReedSolomon.NET package, which no package registry here serves. It has only the
// four members Grass calls, written from those callers: a systematic Reed-Solomon code over
// GF(2^8), so that any dataShards of the dataShards + parityShards slots rebuild all the others.
namespace ReedSolomon.NET;

/// <summary>
/// Erasure codec. Slots 0..dataShards-1 hold the data unchanged; the parity slots are linear
/// combinations of them, chosen (from a Vandermonde matrix) so that every square set of rows of the
/// coding matrix is invertible.
/// </summary>
public sealed class ReedSolomon
{
    private readonly int _dataShards;
    private readonly int _totalShards;

    /// <summary>Row i gives slot i from the data slots; the top rows are the identity.</summary>
    private readonly byte[,] _matrix;

    private ReedSolomon(int dataShards, int parityShards)
    {
        _dataShards = dataShards;
        _totalShards = dataShards + parityShards;
        var vandermonde = new byte[_totalShards, dataShards];
        for (var r = 0; r < _totalShards; r++)
            for (var c = 0; c < dataShards; c++)
                vandermonde[r, c] = Gf.Power((byte)r, c);
        var top = new byte[dataShards, dataShards];
        for (var r = 0; r < dataShards; r++)
            for (var c = 0; c < dataShards; c++)
                top[r, c] = vandermonde[r, c];
        _matrix = Gf.Multiply(vandermonde, Gf.Invert(top));
    }

    public static ReedSolomon Create(int dataShards, int parityShards)
    {
        if (dataShards <= 0 || parityShards < 0 || dataShards + parityShards > 256)
            throw new ArgumentException("A GF(2^8) code has at most 256 slots and at least one data slot");
        return new ReedSolomon(dataShards, parityShards);
    }

    /// <summary>Computes the parity slots, in place, from the data slots.</summary>
    public void EncodeParity(byte[][] shards, int offset, int byteCount)
    {
        CheckShards(shards, offset, byteCount);
        for (var row = _dataShards; row < _totalShards; row++)
            CodeRow(_matrix, row, shards, shards[row], offset, byteCount);
    }

    /// <summary>Whether every parity slot matches what the data slots give.</summary>
    public bool IsParityCorrect(byte[][] shards, int offset, int byteCount)
    {
        CheckShards(shards, offset, byteCount);
        var expected = new byte[shards[0].Length];
        for (var row = _dataShards; row < _totalShards; row++)
        {
            CodeRow(_matrix, row, shards, expected, offset, byteCount);
            if (!expected.AsSpan(offset, byteCount).SequenceEqual(shards[row].AsSpan(offset, byteCount)))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Rebuilds, in place, every slot whose flag is false, parity included, from the first
    /// dataShards present slots.
    /// </summary>
    public void DecodeMissing(byte[][] shards, bool[] shardPresent, int offset, int byteCount)
    {
        CheckShards(shards, offset, byteCount);
        if (shardPresent.Length != _totalShards)
            throw new ArgumentException($"Expected {_totalShards} presence flags");
        var present = Enumerable.Range(0, _totalShards).Where(i => shardPresent[i]).Take(_dataShards).ToArray();
        if (present.Length < _dataShards)
            throw new ArgumentException($"Need at least {_dataShards} present shards, have {present.Length}");

        // The rows of the present slots map data to them; their inverse maps them back to data.
        var sub = new byte[_dataShards, _dataShards];
        for (var r = 0; r < _dataShards; r++)
            for (var c = 0; c < _dataShards; c++)
                sub[r, c] = _matrix[present[r], c];
        var decode = Gf.Invert(sub);
        var inputs = present.Select(i => shards[i]).ToArray();

        for (var d = 0; d < _dataShards; d++)
            if (!shardPresent[d])
                CodeRow(decode, d, inputs, shards[d], offset, byteCount);
        for (var p = _dataShards; p < _totalShards; p++)
            if (!shardPresent[p])
                CodeRow(_matrix, p, shards, shards[p], offset, byteCount);
    }

    /// <summary>output = sum over c of matrix[row, c] * inputs[c], byte by byte.</summary>
    private void CodeRow(byte[,] matrix, int row, byte[][] inputs, byte[] output, int offset, int byteCount)
    {
        var result = new byte[byteCount];
        for (var c = 0; c < _dataShards; c++)
        {
            var factor = matrix[row, c];
            if (factor == 0) continue;
            var input = inputs[c];
            for (var i = 0; i < byteCount; i++)
                result[i] ^= Gf.Mul(factor, input[offset + i]);
        }
        Buffer.BlockCopy(result, 0, output, offset, byteCount);
    }

    private void CheckShards(byte[][] shards, int offset, int byteCount)
    {
        if (shards.Length != _totalShards)
            throw new ArgumentException($"Expected {_totalShards} shards, got {shards.Length}");
        if (offset < 0 || byteCount < 0 || shards.Any(s => s == null || s.Length < offset + byteCount))
            throw new ArgumentException("Every shard must hold offset + byteCount bytes");
    }

    /// <summary>Arithmetic in GF(2^8) with the polynomial x^8 + x^4 + x^3 + x^2 + 1 (0x11D).</summary>
    private static class Gf
    {
        private static readonly byte[] Exp = new byte[512];
        private static readonly byte[] Log = new byte[256];

        static Gf()
        {
            var x = 1;
            for (var i = 0; i < 255; i++)
            {
                Exp[i] = (byte)x;
                Log[x] = (byte)i;
                x <<= 1;
                if (x >= 256) x ^= 0x11D;
            }
            for (var i = 255; i < 512; i++)
                Exp[i] = Exp[i - 255];
        }

        public static byte Mul(byte a, byte b) => a == 0 || b == 0 ? (byte)0 : Exp[Log[a] + Log[b]];

        private static byte Inverse(byte a) => Exp[255 - Log[a]];

        public static byte Power(byte a, int n)
        {
            if (n == 0) return 1;
            if (a == 0) return 0;
            return Exp[Log[a] * n % 255];
        }

        public static byte[,] Multiply(byte[,] a, byte[,] b)
        {
            int rows = a.GetLength(0), inner = a.GetLength(1), cols = b.GetLength(1);
            var result = new byte[rows, cols];
            for (var r = 0; r < rows; r++)
                for (var c = 0; c < cols; c++)
                {
                    byte sum = 0;
                    for (var k = 0; k < inner; k++)
                        sum ^= Mul(a[r, k], b[k, c]);
                    result[r, c] = sum;
                }
            return result;
        }

        /// <summary>Gauss-Jordan elimination; addition and subtraction are both XOR.</summary>
        public static byte[,] Invert(byte[,] matrix)
        {
            var n = matrix.GetLength(0);
            var work = (byte[,])matrix.Clone();
            var result = new byte[n, n];
            for (var i = 0; i < n; i++) result[i, i] = 1;

            for (var col = 0; col < n; col++)
            {
                var pivot = col;
                while (pivot < n && work[pivot, col] == 0) pivot++;
                if (pivot == n) throw new InvalidOperationException("Matrix is singular");
                SwapRows(work, col, pivot);
                SwapRows(result, col, pivot);

                var scale = Inverse(work[col, col]);
                for (var c = 0; c < n; c++)
                {
                    work[col, c] = Mul(work[col, c], scale);
                    result[col, c] = Mul(result[col, c], scale);
                }
                for (var r = 0; r < n; r++)
                {
                    var factor = work[r, col];
                    if (r == col || factor == 0) continue;
                    for (var c = 0; c < n; c++)
                    {
                        work[r, c] ^= Mul(factor, work[col, c]);
                        result[r, c] ^= Mul(factor, result[col, c]);
                    }
                }
            }
            return result;
        }

        private static void SwapRows(byte[,] m, int a, int b)
        {
            if (a == b) return;
            for (var c = 0; c < m.GetLength(1); c++)
                (m[a, c], m[b, c]) = (m[b, c], m[a, c]);
        }
    }
}
