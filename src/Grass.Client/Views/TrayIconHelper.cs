using System.Drawing;

namespace Grass.Client.Views;

/// <summary>Draws the tray icon in code, a dot whose colour tells the sync state.</summary>
public static class TrayIconHelper
{
    /// <summary>An icon handle is never freed, so each colour's icon is made once and reused.</summary>
    private static readonly Dictionary<string, Icon> Icons = [];

    public static Icon CreateTrayIcon(string color)
    {
        lock (Icons)
        {
            if (Icons.TryGetValue(color, out var made)) return made;
            return Icons[color] = DrawIcon(color);
        }
    }

    private static Icon DrawIcon(string color)
    {
        var fill = color switch
        {
            "green" => Color.FromArgb(0x4C, 0xAF, 0x50),
            "blue" => Color.FromArgb(0x21, 0x96, 0xF3),
            "yellow" => Color.FromArgb(0xFF, 0xC1, 0x07),
            _ => Color.Gray,
        };
        using var bitmap = new Bitmap(32, 32);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var brush = new SolidBrush(fill);
            graphics.FillEllipse(brush, 2, 2, 28, 28);
        }
        return Icon.FromHandle(bitmap.GetHicon());
    }
}
