namespace AutoVoiceover.Core.Update;

/// <summary>
/// What the app starts the installer with. We pass our own PID in a custom command-line switch so the
/// installer knows which process to wait for, and the exe to start again when it is done.
/// </summary>
public static class UpdateInstallerCommand
{
    /// <summary>PID of the process to WAIT for.</summary>
    public const string WaitPidParam = "AUTOVOICEOVERWAITPID";

    /// <summary>Full path of what to start when done.</summary>
    public const string RelaunchParam = "AUTOVOICEOVERRELAUNCH";

    /// <summary>
    /// /LOG is where the installer writes its log.
    /// /NORESTART: updating happens while nothing runs, there is nothing to schedule.
    /// </summary>
    public static string Arguments(int processId, string relaunchExe, string logPath)
        => $"/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /LOG=\"{logPath}\" " +
           $"/{WaitPidParam}={processId} /{RelaunchParam}=\"{relaunchExe}\"";
}
