/*
 * Builds and runs the single settings window. It creates language and theme radio buttons from the
 * app's lists and applies a choice as soon as it is checked. Captions, key status and the
 * activation panel are redrawn whenever LanguageService.Changed fires, and every handler attached
 * to that static event is removed on Closed. API keys are read and written through a
 * DpapiCredentialStore on the credentials file. Log export builds a diagnostic report
 * asynchronously and writes it to a file the user picks.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using AutoVoiceover.App.Services;
using AutoVoiceover.App.ViewModels;
using AutoVoiceover.Core.Appearance;
using AutoVoiceover.Core.Localization;
using AutoVoiceover.Core.Security;
using Microsoft.Win32;
using LicenseTypes = AutoVoiceover.Core.Licensing;

namespace AutoVoiceover.App.Views;

/// <summary>
/// The settings dialog: language, appearance, API keys for online services
/// (stored through DPAPI), local activation, log export and the about section.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Set by ShowOrActivate and reset to null on Closed; while it is non-null, ShowOrActivate
    /// reuses this window instead of building a new one.
    /// </summary>
    private static SettingsWindow? instance;   // only ever one — re-opening just brings it forward

    public LicenseViewModel License { get; }
    public UpdateViewModel Update => UpdateViewModel.Instance;

    private readonly DpapiCredentialStore keys = new(AppPaths.CredentialsFile);
    /// <summary>
    /// Each radio is paired with a function rather than a fixed string, so RefreshChoiceLabels can
    /// re-evaluate the caption in whatever language is current.
    /// </summary>
    private readonly System.Collections.Generic.List<(System.Windows.Controls.RadioButton Button, Func<string> Name)> choiceLabels = [];

    /// <summary>
    /// Private, so ShowOrActivate is the only way to create the window.
    /// </summary>
    private SettingsWindow(LicenseViewModel license)
    {
        License = license;
        InitializeComponent();

        // Language choices — radio items in one group; picking one switches at once.
        foreach (var language in AppLanguages.All)
        {
            // IsChecked is set here, before the Checked handler is attached, so the initial
            // selection does not re-apply the current language.
            var radio = new System.Windows.Controls.RadioButton
            {
                GroupName = "Language",
                Style = (Style)FindResource("Segment"),
                IsChecked = language == LanguageService.Selected,
            };
            // The automation id comes from the language key rather than the caption, so it stays
            // the same when the display language changes.
            AutomationProperties.SetAutomationId(radio, "Language_" + AppLanguages.Key(language));
            radio.Checked += (_, _) => LanguageService.Apply(language);
            LanguageChoices.Children.Add(radio);
            choiceLabels.Add((radio, () => AppLanguages.DisplayName(language)));
        }

        // Appearance choices — same shape, applied the moment one is picked (live, no restart).
        foreach (var kind in ThemeKinds.All)
        {
            var radio = new System.Windows.Controls.RadioButton
            {
                GroupName = "Theme",
                Style = (Style)FindResource("Segment"),
                IsChecked = kind == ThemeService.Current,
            };
            AutomationProperties.SetAutomationId(radio, "Theme_" + ThemeKinds.Key(kind));
            radio.Checked += (_, _) => ThemeService.Apply(kind);
            ThemeChoices.Children.Add(radio);
            choiceLabels.Add((radio, () => ThemeKinds.DisplayName(kind)));
        }

        // The radios were created without Content; this first call fills in their captions.
        RefreshChoiceLabels();
        LanguageService.Changed += RefreshChoiceLabels;
        // LanguageService is static, so without this unsubscription a closed window would stay
        // referenced and keep receiving language changes.
        Closed += (_, _) => LanguageService.Changed -= RefreshChoiceLabels;
        ThemeService.Attach(this);
        Closed += (_, _) => instance = null;
        // If there is no entry assembly or no informational-version attribute, the
        // null-conditional chain passes null to Display.
        AboutVersion.Text = "AutoVoiceover " + AutoVoiceover.Core.About.AppVersionText.Display(
            System.Reflection.Assembly.GetEntryAssembly()?
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion);

        RefreshKeyStatus();
        RefreshLocalActivation();
        LanguageService.Changed += RefreshKeyStatus;
        LanguageService.Changed += RefreshLocalActivation;
        Closed += (_, _) => { LanguageService.Changed -= RefreshKeyStatus; LanguageService.Changed -= RefreshLocalActivation; };
    }


    // ---- local activation ----

    /// <summary>Refresh the local-activation panel; it is kept hidden.</summary>
    private void RefreshLocalActivation()
    {
        // The panel is collapsed on every call, so the success path of OnLocalActivate only
        // collapses it again.
        LocalActivationPanel.Visibility = Visibility.Collapsed;
    }

    private void OnLocalActivate(object sender, RoutedEventArgs e)
    {
        // The result is logged before branching, so every outcome is recorded, successful or not.
        var result = LicenseService.Local.Activate(LocalCodeBox.Text);
        AppLog.Write("license", $"local activation: {result}");
        if (result == LicenseTypes.LocalActivation.ActivateResult.Ok)
        {
            LocalCodeBox.Clear();
            RefreshLocalActivation();
            return;
        }
        // Any result other than Ok, Mismatch or Expired falls through to the could-not-save
        // message.
        LocalActivationStatus.Text = result switch
        {
            LicenseTypes.LocalActivation.ActivateResult.Mismatch
                => Loc.L("本机激活码不对，请检查后再试（4 组 5 位，不区分大小写）。"),
            LicenseTypes.LocalActivation.ActivateResult.Expired
                => Loc.L("这个激活码已经用过并且过期了，请联系我们获取新的激活码。"),
            _ => Loc.L("本机激活码没能保存，请再试一次。"),
        };
    }


    // ---- services ----

    private void RefreshKeyStatus()
    {
        DashScopeKeyStatus.Text = KeyStatus("dashscope");
        ElevenLabsKeyStatus.Text = KeyStatus("elevenlabs");
        DeepSeekKeyStatus.Text = KeyStatus("deepseek");
        GeminiKeyStatus.Text = KeyStatus("gemini");
    }

    /// <summary>
    /// A null or empty stored value shows the not-yet-filled message; anything else is shown only
    /// in the masked form that Mask returns.
    /// </summary>
    private string KeyStatus(string name)
    {
        var value = keys.Load(name);
        return string.IsNullOrEmpty(value)
            ? Loc.L("还没有填写")
            : Loc.Lf("已保存：{0}", DpapiCredentialStore.Mask(value));
    }

    private void OnSaveKey(object sender, RoutedEventArgs e)
    {
        // The button's Tag names the key. It picks both the store entry and the password box, and
        // any unrecognized tag maps to the ElevenLabsKeyBox.
        var name = (string)((FrameworkElement)sender).Tag;
        var box = name switch { "dashscope" => DashScopeKeyBox, "deepseek" => DeepSeekKeyBox, "gemini" => GeminiKeyBox, _ => ElevenLabsKeyBox };
        // Saving an empty trimmed value counts as clearing the key, as the log line below reports.
        // On failure the method returns before Clear, so the box keeps its text for a retry.
        if (!keys.Save(name, box.Password.Trim()))
        {
            AppLog.Write("settings", $"save key {name} failed: {keys.LastError}");
            ThemedDialog.Warn(Loc.L("Key 没能保存，请再试一次。"), "API Key");
            return;
        }
        AppLog.Write("settings", $"key {name} {(box.Password.Trim().Length > 0 ? "saved" : "cleared")}");
        box.Clear();   // never keep the key in the window's memory once it's on disk
        RefreshKeyStatus();
    }

    private void OnApplyKey(object sender, RoutedEventArgs e)
    {
        var name = (string)((FrameworkElement)sender).Tag;
        // This uses the same tag mapping as OnSaveKey; any unrecognized tag opens the last
        // address.
        var url = name switch
        {
            "dashscope" => "https://bailian.console.aliyun.com/?apiKey=1",
            "deepseek" => "https://platform.deepseek.com/api_keys",
            "gemini" => "https://aistudio.google.com/apikey",
            _ => "https://elevenlabs.io/app/developers/api-keys",
        };
        // UseShellExecute lets the shell open the address with the default handler; any exception
        // is swallowed, so the click simply does nothing.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { /* no browser available */ }
    }

    /// <summary>Re-render radio captions when the language flips. The caption is also
    /// written into AutomationProperties.Name so screen readers announce it.</summary>
    private void RefreshChoiceLabels()
    {
        foreach (var (button, name) in choiceLabels)
        {
            var label = name();
            button.Content = label;
            AutomationProperties.SetName(button, label);
        }
    }

    private void OnOpenAbout(object sender, RoutedEventArgs e)
    {
        AboutWindow.ShowOrActivate(this);
    }

    private async void OnExportLogs(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = Loc.L("导出日志"),
            FileName = Loc.Lf("AutoVoiceover 诊断日志 {0}", DateTime.Now.ToString("yyyyMMdd-HHmmss")) + ".txt",
            Filter = Loc.L("文本文件") + "|*.txt",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        };
        // ShowDialog returns a nullable bool, so both false and null cancel the export.
        if (dialog.ShowDialog(this) != true) return;
        // The button stays disabled while the export runs, so a second export cannot start; the
        // finally block re-enables it after success or failure.
        ExportLogs.IsEnabled = false;
        ExportBusy.Visibility = Visibility.Visible;
        ExportStatus.Text = Loc.L("正在整理…");
        try
        {
            // This is null when there is no main window or its DataContext is not a MainViewModel;
            // BuildAsync receives it as is.
            var main = Application.Current.MainWindow?.DataContext as MainViewModel;
            var text = await DiagnosticReportService.BuildAsync(main);
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            await System.IO.File.WriteAllTextAsync(dialog.FileName, text, new System.Text.UTF8Encoding(true));
            AppLog.Write("diagnostics", $"report exported: {dialog.FileName} ({text.Length} chars)");
            ExportStatus.Text = Loc.Lf("已导出：{0}", System.IO.Path.GetFileName(dialog.FileName));
            // Reveal the exported file in Explorer.
            try { Process.Start("explorer.exe", "/select,\"" + dialog.FileName + "\""); } catch (Exception) { }
        }
        catch (Exception ex)
        {
            AppLog.Error("diagnostics", $"report export failed: {ex}");
            ExportStatus.Text = "";
            ThemedDialog.Warn(Loc.L("没能导出日志：") + ex.Message, Loc.L("导出日志"));
        }
        finally
        {
            ExportLogs.IsEnabled = true;
            ExportBusy.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>Open the settings window (or bring the existing one forward); optionally
    /// scroll straight to the license or API key section.</summary>
    public static void ShowOrActivate(Window owner, LicenseViewModel license, SettingsFocus focus = SettingsFocus.None)
    {
        if (instance == null)
        {
            instance = new SettingsWindow(license);
            // This centers the window horizontally over the owner. With an owner 1000 wide and a
            // window 600 wide, the offset is 200; if the window is wider than the owner, Math.Max
            // clamps the offset to 0, aligning their left edges.
            instance.Left = owner.Left + Math.Max(0, (owner.ActualWidth - instance.Width) / 2);
            instance.Top = owner.Top + 80;
            // Closing the owner closes settings too; the null-conditional covers the case where
            // settings was already closed and instance is null.
            owner.Closed += (_, _) => instance?.Close();
            instance.Show();
        }
        // A minimized window is restored before Activate, so it is actually brought forward.
        if (instance.WindowState == WindowState.Minimized)
            instance.WindowState = WindowState.Normal;
        instance.Activate();

        if (focus != SettingsFocus.None)
        {
            var w = instance;
            FrameworkElement target = focus == SettingsFocus.License ? w.LicenseSection : w.ApiKeySection;
            // This is queued at Loaded priority so a freshly shown window has finished layout
            // first. The target's position relative to ScrollContent is then used directly as the
            // vertical scroll offset.
            w.Dispatcher.BeginInvoke(() =>
            {
                w.Scroller.ScrollToVerticalOffset(
                    target.TranslatePoint(new Point(0, 0), w.ScrollContent).Y);
            }, System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }
}
