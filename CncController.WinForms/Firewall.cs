/*
 * What Windows' firewall and network settings say about the LAN page's port, read through
 * PowerShell (its objects, not netsh's translated text), and the one rule this program adds, through
 * netsh with elevation. On other systems every read is null and nothing is added.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;

namespace CncController.WinForms;

internal static class Firewall
{
    /// <summary>Whether an enabled inbound rule allows TCP on the port (or the firewall is off everywhere); null when it can't be read.</summary>
    public static bool? IsPortAllowed(int port) =>
        PowerShell($$"""
            if (-not (Get-NetFirewallProfile | Where-Object { $_.Enabled -eq 'True' })) { 'yes'; exit }
            $filters = @(Get-NetFirewallPortFilter -Protocol TCP | Where-Object { $_.LocalPort -contains '{{port}}' })
            $rules = if ($filters) { $filters | Get-NetFirewallRule |
                Where-Object { $_.Enabled -eq 'True' -and $_.Direction -eq 'Inbound' -and $_.Action -eq 'Allow' } }
            if ($rules) { 'yes' } else { 'no' }
            """) is [var answer] ? answer == "yes" : null;

    /// <summary>The names of the switched-on firewall products other than Windows' own; null when they can't be read.</summary>
    public static IReadOnlyList<string>? OtherFirewalls() =>
        PowerShell("""
            Get-CimInstance -Namespace root/SecurityCenter2 -ClassName FirewallProduct |
                Where-Object { ($_.productState -band 0x1000) -and $_.displayName -notlike '*Windows*' } | ForEach-Object { $_.displayName }
            """);

    /// <summary>The names of the connected networks Windows treats as public; null when they can't be read.</summary>
    public static IReadOnlyList<string>? PublicNetworks() =>
        PowerShell("Get-NetConnectionProfile | Where-Object { $_.NetworkCategory -eq 'Public' } | ForEach-Object { $_.Name }");

    /// <summary>
    /// Adds an inbound rule allowing TCP on the port for private and domain networks, asking Windows
    /// for elevation; false when refused or failed.
    /// </summary>
    public static bool AllowPort(int port)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var process = Process.Start(new ProcessStartInfo("netsh",
                $"advfirewall firewall add rule name=\"CNC Controller (port {port})\" dir=in action=allow protocol=TCP localport={port} profile=private,domain")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            });
            if (process is null || !process.WaitForExit(30_000)) return false;
            return process.ExitCode == 0;
        }
        catch (Win32Exception) { return false; }    // elevation declined
    }

    /// <summary>Runs a script and returns its output lines; null on another system, an error or a timeout.</summary>
    private static string[]? PowerShell(string script)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(
            "$ErrorActionPreference = 'Stop'; [Console]::OutputEncoding = New-Object Text.UTF8Encoding $false\n" + script));
        try
        {
            using var process = Process.Start(new ProcessStartInfo("powershell.exe",
                $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encoded}")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            });
            if (process is null) return null;
            var output = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(15_000)) { process.Kill(); return null; }
            if (process.ExitCode != 0) return null;
            return output.Result.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { return null; }
    }
}
