/*
 * Shows a single about and third-party license page: a version line, a card list parsed from
 * licenses/third-party.json under the app folder, and a detail view built from each entry's notice
 * and license files. ShowOrActivate creates the one window or brings the existing one forward, and
 * Closed clears it so the next call starts again on the list page. Clicking a card fills the
 * detail page through ShowDetail, which also records the current entry and its oversized text for
 * the "open full text" button. Back or Escape returns to the list. A language change re-renders
 * the version, the cards, an open detail page and any catalog error.
 */
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using AutoVoiceover.App.Services;
using AutoVoiceover.Core.About;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.App.Views;

// 关于 / 第三方许可证页（页面不是弹窗）。条目卡片 → 点一下进详情；"打开全文"用系统
// 文本编辑器看整份文本。只单例开一个；关掉再开就回到列表。
public partial class AboutWindow : Window
{
    /// <summary>
    /// Null while no window is open; ShowOrActivate reads it and the Closed handler resets it.
    /// </summary>
    static AboutWindow? instance;
    /// <summary>
    /// Entry shown on the detail page, null on the list page; language changes rebuild it and
    /// OnOpenUrl reads its Url.
    /// </summary>
    ThirdPartyEntry? current;
    /// <summary>
    /// Target of the "open full text" button: the first of the current entry's texts over the
    /// inline limit.
    /// </summary>
    LicenseText? largeText;

    public static void ShowOrActivate(Window? owner)
    {
        if (instance == null)
        {
            instance = new AboutWindow();
            // An owner that is not loaded yet is not used, and the window is centred on screen
            // instead.
            if (owner != null && owner.IsLoaded) instance.Owner = owner;
            else instance.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            instance.Show();
        }
        // A minimized window is restored first so that Activate brings it into view.
        if (instance.WindowState == WindowState.Minimized) instance.WindowState = WindowState.Normal;
        instance.Activate();
    }

    // 整份文本文件这么大就别贴进 TextBox 卡死，改用系统编辑器看
    const long InlineLimitBytes = 512 * 1024;

    /// <summary>
    /// A missing file throws FileNotFoundException, which is an IOException, so it counts as not
    /// large and is left for ReadOrExplain to report. A file of 600,000 bytes is over the
    /// 524,288-byte limit and counts as large.
    /// </summary>
    static bool IsLarge(string relative)
    {
        try { return new FileInfo(FullPath(relative)).Length > InlineLimitBytes; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    AboutWindow()
    {
        InitializeComponent();
        ShowVersion();
        LoadCatalog();
        ThemeService.Attach(this);
        // LanguageService.Changed is a static event, so the handler is removed on close to keep it
        // from running for a closed window.
        LanguageService.Changed += OnLanguageChanged;
        Closed += (_, _) => LanguageService.Changed -= OnLanguageChanged;
        PreviewKeyDown += OnKey;
        Closed += (_, _) => instance = null;
    }

    void ShowVersion() =>
        VersionText.Text = Loc.L("版本 ") +
            AppVersionText.Display(System.Reflection.Assembly.GetEntryAssembly()?
                .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion);

    void OnLanguageChanged()
    {
        ShowVersion();
        ((System.Windows.Data.CollectionView)EntryList.Items).Refresh();
        if (current != null) ShowDetail(current);
        // The error is kept as LocText so it can be formatted again in the new language.
        if (catalogError != null) CatalogError.Text = catalogError.ToString();
    }

    static string BaseDir => AppContext.BaseDirectory;
    /// <summary>
    /// Catalog paths use forward slashes, so "licenses/third-party.json" becomes the app folder
    /// plus licenses\third-party.json on Windows.
    /// </summary>
    static string FullPath(string relative) =>
        Path.Combine(BaseDir, relative.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>
    /// Set only when the catalog failed to load.
    /// </summary>
    LocText? catalogError;

    void LoadCatalog()
    {
        var file = FullPath("licenses/third-party.json");
        try
        {
            var catalog = ThirdPartyCatalog.Parse(File.ReadAllText(file));
            EntryList.ItemsSource = catalog.Entries;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException)
        {
            AppLog.Write("about", "catalog unavailable: " + file + ": " + ex.Message);
            catalogError = LocText.Lf("读不出第三方许可证清单，安装可能不完整。请重新安装 AutoVoiceover。\n详细信息：{0}\n{1}", file, ex.Message);
            CatalogError.Text = catalogError.ToString();
            CatalogError.Visibility = Visibility.Visible;
        }
    }

    void OnEntryClick(object sender, RoutedEventArgs e)
    {
        // The clicked element's Tag carries the entry; clicks on anything else are ignored.
        if ((sender as FrameworkElement)?.Tag is not ThirdPartyEntry entry) return;
        ShowDetail(entry);
        // The same TextBox is reused for every entry, so it is scrolled back to the top.
        DetailText.ScrollToHome();
        ListPage.Visibility = Visibility.Collapsed;
        DetailPage.Visibility = Visibility.Visible;
        BackButton.Focus();
    }

    void ShowDetail(ThirdPartyEntry entry)
    {
        current = entry;
        DetailName.Text = entry.DisplayName;
        DetailLicense.Text = entry.DisplayLicense;
        OpenUrlButton.Visibility = string.IsNullOrEmpty(entry.Url) ? Visibility.Collapsed : Visibility.Visible;
        OpenUrlButton.ToolTip = entry.Url;
        // Only one large text can be opened by the button, even when an entry has several.
        largeText = entry.Texts.FirstOrDefault(t => IsLarge(t.Path));
        OpenFullTextButton.Visibility = largeText == null ? Visibility.Collapsed : Visibility.Visible;
        DetailText.Text = BuildDetail(entry);
    }

    /// <summary>
    /// Builds the sections in order: the summary if the raw Summary is non-empty, then the
    /// localized notice if any, then each license text. Each text gets a banner, its path with
    /// backslashes, and either its body or a size hint; for example 1,572,864 bytes / 1,048,576
    /// prints 1.5 MB.
    /// </summary>
    static string BuildDetail(ThirdPartyEntry entry)
    {
        var sb = new System.Text.StringBuilder();
        if (!string.IsNullOrEmpty(entry.Summary)) sb.AppendLine(entry.DisplaySummary).AppendLine();
        // A null notice means the entry gets no notice section.
        var notice = entry.LocalizedNotice(p => File.Exists(FullPath(p)));
        if (notice != null) sb.AppendLine(ReadOrExplain(notice).TrimEnd()).AppendLine();
        foreach (var t in entry.Texts)
        {
            sb.AppendLine("════════ " + t.DisplayTitle + " ════════")
              .AppendLine(Loc.Lf("（文件：{0}）", t.Path.Replace('/', '\\')))
              .AppendLine()
              .AppendLine(IsLarge(t.Path)
                  ? Loc.Lf("（全文 {0:0.0} MB，请点右上角「打开全文」查看。）", new FileInfo(FullPath(t.Path)).Length / 1048576.0)
                  : ReadOrExplain(t.Path).TrimEnd())
              .AppendLine();
        }
        // 文件里的换行是编辑器里读出来的，写进 .Text 前先折成干净的再按系统行分隔符落地
        return sb.ToString().Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
    }

    /// <summary>
    /// Returns the file's contents or, if it cannot be read, a localized placeholder naming the
    /// full path, and logs the failure.
    /// </summary>
    static string ReadOrExplain(string relative)
    {
        var file = FullPath(relative);
        try { return File.ReadAllText(file); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 读不出来只能致歉，但把哪个文件写进日志
            AppLog.Write("about", "license file unavailable: " + file + ": " + ex.Message);
            return Loc.Lf("（找不到这个文件，安装可能不完整：{0}）", file);
        }
    }

    void OnBack(object sender, RoutedEventArgs e) => ShowList();

    void ShowList()
    {
        DetailPage.Visibility = Visibility.Collapsed;
        ListPage.Visibility = Visibility.Visible;
        // Clearing the entry stops later language changes from rebuilding the hidden detail page.
        current = null;
    }

    void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Escape steps back one level: detail page to list, list to closing the window.
        if (DetailPage.Visibility == Visibility.Visible) ShowList(); else Close();
        e.Handled = true;
    }

    void OnOpenFullText(object sender, RoutedEventArgs e)
    {
        if (largeText == null) return;
        var file = FullPath(largeText.Path);
        // The file is checked again here because it may have gone away since it was measured.
        if (!File.Exists(file))
        {
            ThemedDialog.Warn(Loc.L("找不到这个文件，安装可能不完整。\n") + file, Loc.L("关于 AutoVoiceover"));
            return;
        }
        Launch(file);
    }

    void OnOpenUrl(object sender, RoutedEventArgs e)
    {
        // Only a non-empty URL is launched.
        if (current?.Url is { Length: > 0 } url) Launch(url);
    }

    void OnOpenLicensesFolder(object sender, RoutedEventArgs e) => OpenFolder(FullPath("licenses"));

    void OnOpenFfmpegFolder(object sender, RoutedEventArgs e) => OpenFolder(FullPath("ffmpeg"));

    static void OpenFolder(string dir)
    {
        if (!Directory.Exists(dir))
        {
            ThemedDialog.Warn(Loc.L("找不到这个文件夹，安装可能不完整。\n") + dir, Loc.L("关于 AutoVoiceover"));
            return;
        }
        Launch(dir);
    }

    // UseShellExecute 让系统按扩展名打开（文件走文本编辑器、http 链接走浏览器、文件夹走资源管理器）
    static void Launch(string target)
    {
        // Any failure is only logged, so the user gets no message.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) { AppLog.Write("about", "open " + target + " failed: " + ex.Message); }
    }
}
