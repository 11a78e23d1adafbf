/*
 * Each public method builds the argument list for a Windows command-line tool and passes it to
 * RunAsync. RunAsync starts the process with no window, reads its output and error streams, and
 * turns the exit code into a CommandResult. Failures inside RunAsync, including a failure to start
 * the process, come back as a failed result rather than an exception.
 */
using System.Diagnostics;
using FenleLio.RDSM.Shared.Contracts;

namespace FenleLio.RDSM.EnterpriseClient.Services;

/// <summary>
/// Runs the Windows administration commands from the admin's own machine against the named RDS
/// server, so they carry the admin's own rights. The exit code and error output make the result.
/// </summary>
public static class LocalCommandService
{
    public static Task<CommandResult> LogoffUserAsync(string computer, string username, int sessionId) =>
        RunAsync("logoff", sessionId.ToString(), $"/server:{computer}");

    /// <summary>
    /// /t 0 acts at once with no warning period, and /m takes the target in the \\name form.
    /// </summary>
    public static Task<CommandResult> RestartComputerAsync(string computer) =>
        RunAsync("shutdown", "/r", "/t", "0", "/m", $@"\\{computer}");

    public static Task<CommandResult> ShutdownComputerAsync(string computer) =>
        RunAsync("shutdown", "/s", "/t", "0", "/m", $@"\\{computer}");

    public static Task<CommandResult> SendMessageAsync(string computer, int sessionId, string title, string message) =>
        RunAsync("msg", sessionId.ToString(), $"/server:{computer}", $"{title}: {message}");

    /// <summary>"change logon" acts only on the machine it runs on, so it runs there through PowerShell remoting.</summary>
    public static Task<CommandResult> SetLogonModeAsync(string computer, LogonMode mode)
    {
        // Any mode other than Enabled or Disabled, Drain included, maps to /drain.
        var flag = mode switch { LogonMode.Enabled => "/enable", LogonMode.Disabled => "/disable", _ => "/drain" };
        // Single quotes in the computer name are doubled, so the name stays inside the PowerShell
        // single-quoted string. The script block throws when change.exe exits with a nonzero code.
        // With -ErrorAction Stop that error ends the command, powershell.exe exits nonzero, and
        // RunAsync reports the error text.
        var script = $"Invoke-Command -ComputerName '{computer.Replace("'", "''")}' -ErrorAction Stop -ScriptBlock " +
                     $"{{ change.exe logon {flag}; if ($LASTEXITCODE) {{ throw ('change logon exited with code ' + $LASTEXITCODE) }} }}";
        return RunAsync("powershell.exe", "-NoProfile", "-NonInteractive", "-Command", script);
    }

    private static async Task<CommandResult> RunAsync(string fileName, params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo(fileName)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var process = Process.Start(psi)!;
            // Both streams are read at the same time and before the wait for exit. This way the
            // child cannot block on a full pipe buffer while the other stream is being waited on.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            // On success any text the tool printed is discarded.
            if (process.ExitCode == 0) return new CommandResult { Success = true };

            // Error output comes first, then standard output, then a text built from the exit
            // code. For example, a tool that exits with 1 and prints nothing gives "msg exited
            // with code 1".
            var text = (await error).Trim();
            if (text.Length == 0) text = (await output).Trim();
            return CommandResult.Fail(text.Length > 0 ? text : $"{fileName} exited with code {process.ExitCode}");
        }
        catch (Exception ex)
        {
            return CommandResult.Fail(ex.Message);
        }
    }
}
