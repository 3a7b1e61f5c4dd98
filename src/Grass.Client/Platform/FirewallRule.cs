/*
 * Ensures Windows Firewall has an inbound allow rule for the running executable by running netsh
 * advfirewall. EnsureRule checks that the rule exists, checks that it names the current executable
 * path, deletes it if the path differs, and then adds it directly when the process is elevated or
 * through a UAC "runas" launch when it is not. Each helper starts a hidden netsh process, reads
 * its output, and waits a bounded time. Results go only to the optional log callback, and
 * EnsureRule catches every exception.
 */
using System.Diagnostics;

namespace Grass.Client.Platform;

public static class FirewallRule
{
    private const string RuleName = "Grass File Sync";

    /// <summary>
    /// If there is no process path, nothing is done, because the rule needs a program path to
    /// allow.
    /// </summary>
    public static void EnsureRule(Action<string>? log = null)
    {
        var exePath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exePath)) return;

        try
        {
            // Check if rule already exists
            if (RuleExists())
            {
                // Verify it points to the current executable
                if (RuleMatchesPath(exePath))
                {
                    log?.Invoke("[Firewall] Rule already exists");
                    return;
                }

                log?.Invoke("[Firewall] Rule path mismatch, recreating...");
                DeleteRule(log);
            }

            // Try adding as current user
            if (IsElevated())
            {
                AddRule(exePath, log);
            }
            else
            {
                // Request elevation to add the rule
                log?.Invoke("[Firewall] Requesting admin access to add firewall rule...");
                AddRuleElevated(exePath, log);
            }
        }
        catch (Exception ex)
        {
            log?.Invoke($"[Firewall] Error: {ex.Message}");
        }
    }

    /// <summary>
    /// netsh returns a non-zero exit code when no rule matches the name. The output check adds a
    /// second confirmation. Standard output is read to the end before waiting, so a full pipe
    /// buffer cannot stall netsh.
    /// </summary>
    private static bool RuleExists()
    {
        using var proc = Process.Start(new ProcessStartInfo
        {
            FileName = "netsh",
            Arguments = $"advfirewall firewall show rule name=\"{RuleName}\"",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        });

        if (proc == null) return false;
        var output = proc.StandardOutput.ReadToEnd();
        // The wait result is ignored. If netsh were still running, reading ExitCode would throw
        // InvalidOperationException, which ends up in EnsureRule's catch.
        proc.WaitForExit(5000);
        return proc.ExitCode == 0 && output.Contains(RuleName);
    }

    /// <summary>
    /// This is a case-insensitive substring search of the verbose listing, which includes the
    /// program path. The exit code is not checked, so any output that mentions the path counts as a
    /// match.
    /// </summary>
    private static bool RuleMatchesPath(string exePath)
    {
        using var proc = Process.Start(new ProcessStartInfo
        {
            FileName = "netsh",
            Arguments = $"advfirewall firewall show rule name=\"{RuleName}\" verbose",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        });

        if (proc == null) return false;
        var output = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit(5000);
        return output.Contains(exePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// netsh deletes every rule with this name, not just one. The output is read and discarded only
    /// to drain the pipe.
    /// </summary>
    private static void DeleteRule(Action<string>? log)
    {
        using var proc = Process.Start(new ProcessStartInfo
        {
            FileName = "netsh",
            Arguments = $"advfirewall firewall delete rule name=\"{RuleName}\"",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        });

        if (proc == null) return;
        proc.StandardOutput.ReadToEnd();
        proc.WaitForExit(5000);
    }

    /// <summary>
    /// The rule covers the private and public profiles only. For "C:\Apps\Grass.exe" the argument
    /// becomes program="C:\Apps\Grass.exe". On failure the trimmed standard output is logged
    /// together with the exit code.
    /// </summary>
    private static void AddRule(string exePath, Action<string>? log)
    {
        using var proc = Process.Start(new ProcessStartInfo
        {
            FileName = "netsh",
            Arguments = $"advfirewall firewall add rule name=\"{RuleName}\" " +
                        $"dir=in action=allow program=\"{exePath}\" " +
                        $"enable=yes profile=private,public",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        });

        if (proc == null) return;
        var output = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit(5000);

        if (proc.ExitCode == 0)
            log?.Invoke("[Firewall] Rule added successfully");
        else
            log?.Invoke($"[Firewall] Failed to add rule (exit {proc.ExitCode}): {output.Trim()}");
    }

    /// <summary>
    /// The "runas" verb requires UseShellExecute, and that rules out redirecting output, so success
    /// is judged from the exit code alone. The wait is longer here to leave time for the UAC
    /// prompt.
    /// </summary>
    private static void AddRuleElevated(string exePath, Action<string>? log)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "netsh",
            Arguments = $"advfirewall firewall add rule name=\"{RuleName}\" " +
                        $"dir=in action=allow program=\"{exePath}\" " +
                        $"enable=yes profile=private,public",
            UseShellExecute = true,
            Verb = "runas",
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };

        try
        {
            using var proc = Process.Start(psi);
            if (proc == null) return;
            proc.WaitForExit(10000);

            if (proc.ExitCode == 0)
                log?.Invoke("[Firewall] Rule added successfully (elevated)");
            else
                log?.Invoke($"[Firewall] Elevated netsh exited with code {proc.ExitCode}");
        }
        catch (System.ComponentModel.Win32Exception wex) when (wex.NativeErrorCode == 1223)
        {
            log?.Invoke("[Firewall] UAC prompt cancelled by user — inbound connections may be blocked");
        }
    }

    /// <summary>
    /// Under UAC, an administrator running without elevation holds a filtered token. That token
    /// does not pass this role check, so the elevated path is taken.
    /// </summary>
    private static bool IsElevated()
    {
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var principal = new System.Security.Principal.WindowsPrincipal(identity);
        return principal.IsInRole(
            System.Security.Principal.WindowsBuiltInRole.Administrator);
    }
}
