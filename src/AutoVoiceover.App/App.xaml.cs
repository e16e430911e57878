/*
 * Starts the process in one of two roles. With the worker argument and a job path, it points
 * stdout and stderr at BOM-less, auto-flushing UTF-8 writers and returns the recognition worker's
 * exit code without creating any WPF object; otherwise it builds and runs the App. Startup wires
 * the log sink and a warning dialog for unhandled UI exceptions, and makes the local transcriber
 * launch this same executable. It loads settings so theme and language apply before the window
 * exists, then builds the view models and window and joins them through delegates. Licence refresh
 * and the update check start without being awaited after the window shows.
 */
using System.Diagnostics;
using System.Text;
using System.Windows;
using AutoVoiceover.App.Services;
using AutoVoiceover.App.ViewModels;
using AutoVoiceover.App.Views;
using AutoVoiceover.Core.Appearance;
using AutoVoiceover.Core.Diagnostics;
using AutoVoiceover.Core.Ffmpeg;
using AutoVoiceover.Core.Localization;
using AutoVoiceover.Core.LocalAI;
using AutoVoiceover.Core.Narration;

namespace AutoVoiceover.App;

public partial class App : Application
{
    private MainViewModel? main;

    /// <summary>The app's exe is also its recognition worker: <c>--localai-worker job.json</c> runs
    /// the job and exits before any window.</summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // The worker role needs the exact worker argument first and a second argument, the job
        // file; any further arguments are ignored.
        if (args.Length >= 2 && args[0] == LocalTranscribeWorker.Argument)
        {
            // The parent reads the protocol lines as UTF-8.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
            // Errors get the same encoding and flushing as the protocol output.
            Console.SetError(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });
            return LocalTranscribeWorker.Run(args[1], Console.Out, Console.Error);
        }
        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Diag.Sink = AppLog.Append;
        DispatcherUnhandledException += (_, ev) =>
        {
            AppLog.Error("app", "unhandled: " + ev.Exception);
            ThemedDialog.Warn(Loc.L("出了点问题：") + ev.Exception.Message, "AutoVoiceover");
            // Marking the exception handled keeps the app running after the warning instead of
            // letting the dispatcher terminate it.
            ev.Handled = true;
        };
        AppLog.Write("app", $"start v{Core.About.AppHttp.Version} in {AppContext.BaseDirectory}");

        // Recognition runs in this same exe, started as a worker.
        LocalTranscriber.WorkerStartInfo = args =>
        {
            // ProcessPath is the running exe, so the worker is this binary; ArgumentList passes
            // each argument separately without manual quoting.
            var start = new ProcessStartInfo(Environment.ProcessPath!);
            foreach (var a in args) start.ArgumentList.Add(a);
            return start;
        };

        var settings = new AppSettingsStore(AppPaths.SettingsFile);
        ThemeService.Init(settings);
        LanguageService.Init(settings);
        if (settings.LastError is { } settingsError) AppLog.Warn("settings", settingsError);

        var baseDir = AppContext.BaseDirectory;
        // When Locate finds nothing, paths in an ffmpeg folder beside the exe are used; they are
        // not checked for existence here.
        var ffmpeg = FfmpegPaths.Locate(baseDir) ?? new FfmpegPaths(
            Path.Combine(baseDir, "ffmpeg", "ffmpeg.exe"), Path.Combine(baseDir, "ffmpeg", "ffprobe.exe"));
        var recognizer = new LocalSpeechRecognizer(ffmpeg) { Log = m => AppLog.Write("transcribe", m) };

        main = new MainViewModel();
        var narration = new NarrationViewModel(recognizer);
        var window = new MainWindow(main, narration);
        MainWindow = window;

        var license = main.License;
        main.ShowSettings = () => SettingsWindow.ShowOrActivate(window, license);
        license.OpenSettings = () => SettingsWindow.ShowOrActivate(window, license, SettingsFocus.License);
        narration.OpenLicense = license.OpenSettings;
        // The trial and licence gate: PassGate lets everyone through while these are unset.
        narration.HasProAccess = () => license.HasProAccess;
        narration.IsTrialActive = () => license.IsTrialActive;
        main.WorkInProgress = () => narration.IsBusy;
        license.AccessChanged += _ => main.OnLicenseAccessChanged();

        window.Show();
        // The status refresh and the update check are not awaited, so they run on while startup
        // returns.
        _ = license.Manager.RefreshStatusOnLaunchAsync();
        main.Update.ReportPendingResult();
        _ = main.Update.AutoCheckOnLaunchAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // main stays null if startup failed before the view model was made, hence the
        // null-conditional.
        main?.License.Manager.Dispose();
        AppLog.Write("app", "exit " + e.ApplicationExitCode);
        base.OnExit(e);
    }
}
