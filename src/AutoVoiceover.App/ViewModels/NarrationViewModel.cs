/*
 * Drives the narration workflow for one video at a time. Loading a video probes it with ffmpeg and
 * opens a per-video project, whose saved settings and script are then restored. Generate runs
 * speech recognition, scene analysis and script writing; Synthesize voices the lines; Export mixes
 * the voiced clips into an MP4. Every long step goes through RunAsync, which owns the busy flag,
 * the cancellation source and the error mapping, and keeps the failed work delegate so Resume can
 * run it again. The shared loading flag stops option-change handlers from saving settings or
 * dropping voicing while values are being restored.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Threading;
using AutoVoiceover.App.Localization;
using AutoVoiceover.App.Services;
using AutoVoiceover.App.Views;
using AutoVoiceover.Core.Ffmpeg;
using AutoVoiceover.Core.Localization;
using AutoVoiceover.Core.Media;
using AutoVoiceover.Core.Narration;
using AutoVoiceover.Core.Narration.Tts;
using AutoVoiceover.Core.Security;
using AutoVoiceover.Core.Subtitles;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace AutoVoiceover.App.ViewModels;

public sealed partial class NarrationViewModel : LocalizedObservable
{
    /// <summary>
    /// Null when ffmpeg cannot be located under the app folder. LoadVideoAsync refuses to load
    /// anything in that case, and the later ffmpeg! uses depend on a video having loaded.
    /// </summary>
    private readonly FfmpegPaths? ffmpeg = FfmpegPaths.Locate(AppContext.BaseDirectory);
    private readonly DpapiCredentialStore keys = new(AppPaths.CredentialsFile);
    private readonly ISpeechRecognizer recognizer;
    private readonly CustomStyleStore customStyles = new(AppPaths.CustomStylesFile);
    private readonly SubtitleStyleStore subtitleStyles = new(AppPaths.SubtitleStyleFile);
    /// <summary>
    /// One player is shared by line playback and voice previews. Play stops whatever is playing
    /// before it opens a new source.
    /// </summary>
    private readonly System.Windows.Media.MediaPlayer player = new();

    /// <summary>
    /// Per-video working folder and files. It is replaced by LoadVideoAsync and stays null until a
    /// video has loaded.
    /// </summary>
    private NarrationProject? project;
    private MediaInfo? video;
    /// <summary>
    /// In-memory scene analysis. It is cleared when a new video loads or the vision provider
    /// changes, so the next use reloads it from the project cache or analyses again.
    /// </summary>
    private SceneSheet? sheet;
    /// <summary>
    /// The voiced clips for the current lines. It is null when they no longer match the lines,
    /// provider, voice or tone setting; EnsureVoicedAsync rebuilds it before export.
    /// </summary>
    private VoicingResult? voicing;
    /// <summary>
    /// Exists only while RunAsync is running, so Cancel does nothing at other times.
    /// </summary>
    private CancellationTokenSource? cts;
    private bool loading; // suppresses settings writes while restoring
    /// <summary>
    /// The work delegate of the last run that stopped with a resumable error; Resume runs it again.
    /// LoadVideoAsync clears it.
    /// </summary>
    private Func<CancellationToken, Task>? resumeWork;
    /// <summary>
    /// Localized name of the stage now running. Each stage sets it, RunAsync resets it to empty,
    /// and ShowStopped compares it against the same localized strings to pick its message.
    /// </summary>
    private string step = "";

    /// <summary>
    /// Builds the option lists and defaults before any project exists: Lower density, the first
    /// vision and TTS providers, the first preset voice and the travel-companion style. While
    /// project is null, SaveSettings returns at once, so none of these assignments persist
    /// anything.
    /// </summary>
    public NarrationViewModel(ISpeechRecognizer recognizer)
    {
        this.recognizer = recognizer;
        Densities = Enum.GetValues<NarrationDensity>()
            .Select(d => new Choice<NarrationDensity>(d, () => NarrationPlanner.DisplayName(d))).ToList();
        // Assigns backing fields directly, so no change handlers run for these defaults.
        density = Densities.First(c => c.Value == NarrationDensity.Lower);
        VisionProviderChoices =
        [
            new Choice<string>("qwen", () => Loc.L("千问（阿里云百炼）")),
            new Choice<string>("deepseek", "DeepSeek"),
            new Choice<string>("gemini", "Google Gemini"),
        ];
        visionProvider = VisionProviderChoices[0];
        TtsProviderChoices =
        [
            new Choice<string>("elevenlabs", "ElevenLabs"),
            new Choice<string>("aliyun", () => Loc.L("阿里百炼")),
        ];
        ttsProvider = TtsProviderChoices[0];
        voices = PresetVoices("elevenlabs");
        selectedVoice = voices[0];
        ReloadStyles("travel-companion", customName: null);
        // When a clip reaches its end, all row playing flags are cleared.
        player.MediaEnded += (_, _) => StopPlaying();
    }

    // Debug overrides first, then the DPAPI store.
    private string DashScopeKey() => DebugKeys.DashScope() ?? keys.Load("dashscope");
    private string ElevenLabsKey() => DebugKeys.ElevenLabs() ?? keys.Load("elevenlabs");
    private string DeepSeekKey() => DebugKeys.DeepSeek() ?? keys.Load("deepseek");
    /// <summary>
    /// Gemini has no debug override and reads only from the store.
    /// </summary>
    private string GeminiKey() => keys.Load("gemini");

    /// <summary>Returns false when the user has no active membership.</summary>
    public Func<bool>? HasProAccess { get; set; }
    public Func<bool>? IsTrialActive { get; set; }
    /// <summary>Opens the activation window so a lapsed user can fix it on the spot.</summary>
    public Action? OpenLicense { get; set; }

    /// <summary>
    /// Returns true when no access check is wired up or the check passes. Otherwise it logs, warns,
    /// opens the license window if one is set, and returns false so the caller stops before any
    /// provider call.
    /// </summary>
    private bool PassGate()
    {
        if (HasProAccess?.Invoke() ?? true) return true;
        AppLog.Write("license", "gate: no membership");
        ThemedDialog.Warn(Loc.L("试用已结束。激活会员后可以继续生成旁白和配音。"),
            Loc.L("需要会员"));
        OpenLicense?.Invoke();
        return false;
    }

    /// <summary>
    /// Passes the key getter rather than a key string, together with a handler named for the
    /// provider.
    /// </summary>
    private DashScopeClient Client() => new(DashScopeKey, DebugFaults.Handler("dashscope"));

    /// <summary>
    /// DeepSeek and Gemini wrap their own vision clients, and any other value, including qwen, uses
    /// the DashScope client. ffmpeg! relies on a video having loaded, which requires ffmpeg.
    /// </summary>
    private SceneAnalyzer Analyzer() => VisionProvider.Value switch
    {
        "deepseek" => new SceneAnalyzer(new DeepSeekVision(new DeepSeekClient(DeepSeekKey, DebugFaults.Handler("deepseek")), ffmpeg!), ffmpeg!),
        "gemini" => new SceneAnalyzer(new GeminiVision(new GeminiClient(GeminiKey, DebugFaults.Handler("gemini"))), ffmpeg!),
        _ => new SceneAnalyzer(Client(), ffmpeg!),
    };

    /// <summary>
    /// Any value other than aliyun selects ElevenLabs.
    /// </summary>
    private ITtsProvider Tts() => TtsProvider.Value == "aliyun"
        ? new AliyunTts(DashScopeKey, DebugFaults.Handler("aliyun-tts"))
        : new ElevenLabsTts(ElevenLabsKey, DebugFaults.Handler("elevenlabs"));

    // ---- state ----

    public bool IsIdle => !IsBusy;
    public bool HasError => Error is not null;
    /// <summary>
    /// True only after a successful probe, because video is set only after MediaProbe accepts the
    /// file; a path on its own is not enough.
    /// </summary>
    public bool HasVideo => VideoPath is not null && video is not null;
    public string VideoName => VideoPath is null ? "" : Path.GetFileName(VideoPath);

    /// <summary>
    /// A busy change refreshes IsIdle and re-evaluates CanExecute for the four commands that must
    /// not start mid-run.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsIdle)), NotifyCanExecuteChangedFor(nameof(GenerateCommand), nameof(SynthesizeCommand), nameof(ExportCommand), nameof(PickVideoCommand))]
    private bool isBusy;

    [ObservableProperty] private string status = "";
    [ObservableProperty] private double progress; // 0..1
    [ObservableProperty] private bool progressIndeterminate;
    [ObservableProperty] private string? error;
    [ObservableProperty] private string? errorDetail;
    [ObservableProperty] private string? resumeHint;
    /// <summary>True when there is saved progress to continue.</summary>
    [ObservableProperty] private bool canResume;

    /// <summary>
    /// A path change also re-evaluates Generate, which needs a loaded video.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasVideo), nameof(VideoName)), NotifyCanExecuteChangedFor(nameof(GenerateCommand))]
    private string? videoPath;

    [ObservableProperty] private string videoDetail = "";

    // ---- options ----

    [ObservableProperty, NotifyPropertyChangedFor(nameof(VisionHint), nameof(HasVisionHint))]
    private Choice<string> visionProvider;
    public IReadOnlyList<Choice<string>> VisionProviderChoices { get; }

    /// <summary>
    /// For DeepSeek and Gemini the hint explains that they only read the images and that script
    /// writing still uses DashScope. It is empty for the default provider, and HasVisionHint then
    /// hides it.
    /// </summary>
    public string VisionHint => VisionProvider.Value switch
    {
        "deepseek" => Loc.L("DeepSeek 只负责理解画面（本地抽帧后发图片），写旁白仍用阿里云百炼，两个 Key 都要填。"),
        "gemini" => Loc.L("Gemini 只负责理解画面，写旁白仍用阿里云百炼，两个 Key 都要填。官方支持地区不含中国大陆、香港、澳门。"),
        _ => "",
    };
    public bool HasVisionHint => VisionHint.Length > 0;
    [ObservableProperty]
    private Choice<NarrationDensity> density;

    public IReadOnlyList<Choice<NarrationDensity>> Densities { get; }

    [ObservableProperty] private ObservableCollection<StyleOption> styles = new();

    /// <summary>Grouped by category for display.</summary>
    [ObservableProperty] private ICollectionView stylesView = null!;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(EffectiveRulesText), nameof(StyleSummary))]
    private StyleOption? selectedStyle;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(EffectiveRulesText))]
    private bool openingHook = true;
    public string StyleSummary => SelectedStyle?.Summary ?? "";

    /// <summary>The rules that will actually apply (style + the hook toggle), in plain words.</summary>
    public string EffectiveRulesText => SelectedStyle is null ? "" :
        string.Join("\n", NarrationStyles.EffectiveRules(SelectedStyle.Preset, OpeningHook).Select((r, i) => $"{i + 1}. {r}"));

    /// <summary>
    /// Rebuilds the style options so their labels follow the new language, then reselects the same
    /// preset or custom style. loading is raised so the reselection saves nothing, and its old
    /// value is restored because a language change can arrive during a restore.
    /// </summary>
    protected override void OnLanguageChanged()
    {
        if (SelectedStyle is not { } keep) return;
        var wasLoading = loading;
        loading = true; // just rebuilding labels; nothing to persist
        try { ReloadStyles(keep.Preset.Id, keep.Custom?.Name); }
        finally { loading = wasLoading; }
    }

    /// <summary>
    /// Lists presets first and saved custom styles after them, each custom style built on its base
    /// preset, and exposes a view grouped by Category. With a custom name it selects that custom
    /// style; otherwise it selects the preset with that id among non-custom entries. If nothing
    /// matches it selects the first entry. The selection change saves settings unless loading is
    /// set.
    /// </summary>
    private void ReloadStyles(string styleId, string? customName)
    {
        var list = new ObservableCollection<StyleOption>(NarrationStyles.All.Select(s => new StyleOption(s, null)));
        foreach (var custom in customStyles.Load())
            list.Add(new StyleOption(NarrationStyles.Get(custom.BaseStyleId), custom));
        Styles = list;
        var view = new System.Windows.Data.ListCollectionView(list);
        view.GroupDescriptions.Add(new System.Windows.Data.PropertyGroupDescription("Category"));
        StylesView = view;
        SelectedStyle = list.FirstOrDefault(o => customName is null
            ? o.Custom is null && o.Preset.Id == styleId
            : o.Custom?.Name == customName) ?? list[0];
    }

    /// <summary>
    /// The four flags back radio buttons. Setting one to false is ignored, so unchecking the
    /// previous button leaves the density as it is, and OnDensityChanged raises all four so the
    /// buttons stay in step.
    /// </summary>
    public bool DensityHigher
    {
        get => Density.Value == NarrationDensity.Higher;
        set { if (value) SetDensity(NarrationDensity.Higher); }
    }

    public bool DensityMedium
    {
        get => Density.Value == NarrationDensity.Medium;
        set { if (value) SetDensity(NarrationDensity.Medium); }
    }

    public bool DensityLower
    {
        get => Density.Value == NarrationDensity.Lower;
        set { if (value) SetDensity(NarrationDensity.Lower); }
    }

    public bool DensityLowest
    {
        get => Density.Value == NarrationDensity.Lowest;
        set { if (value) SetDensity(NarrationDensity.Lowest); }
    }

    /// <summary>
    /// First throws when no choice matches, but Densities is built from every enum value.
    /// </summary>
    private void SetDensity(NarrationDensity d) => Density = Densities.First(c => c.Value == d);

    [ObservableProperty] private bool isAdvancedOpen;
    [ObservableProperty] private string customPrompt = "";
    [ObservableProperty] private string customName = "";

    /// <summary>
    /// Needs a trimmed name, a non-blank prompt and a selected style, and rejects a name equal to
    /// any preset's name. The custom style is stored with the current preset as its base; the list
    /// is then rebuilt and the new style selected.
    /// </summary>
    [RelayCommand]
    private void SaveCustomStyle()
    {
        var name = CustomName.Trim();
        if (name.Length == 0 || CustomPrompt.Trim().Length == 0 || SelectedStyle is null)
        {
            ThemedDialog.Warn(Loc.L("请先写好文风描述，并给它起个名字。"), Loc.L("保存我的文风"));
            return;
        }
        if (NarrationStyles.All.Any(s => s.Name == name))
        {
            ThemedDialog.Warn(Loc.L("这个名字和预设文风重名了，换一个吧。"), Loc.L("保存我的文风"));
            return;
        }
        customStyles.Save(new CustomStyle(name, CustomPrompt.Trim(), SelectedStyle.Preset.Id));
        ReloadStyles(SelectedStyle.Preset.Id, name);
    }

    [RelayCommand]
    private void DeleteCustomStyle()
    {
        // Only custom styles can be deleted, and only after confirmation.
        if (SelectedStyle?.Custom is not { } custom) return;
        if (!ThemedDialog.Confirm(Loc.Lf("删除我的文风「{0}」？", custom.Name), Loc.L("删除文风"))) return;
        customStyles.Delete(custom.Name);
        // The argument is read before ReloadStyles replaces the list, so SelectedStyle is still
        // the deleted entry and its base preset becomes the selection.
        ReloadStyles(SelectedStyle!.Preset.Id, null);
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ToneHint), nameof(HasToneHint))]
    private Choice<string> ttsProvider;
    public IReadOnlyList<Choice<string>> TtsProviderChoices { get; }
    [ObservableProperty] private ObservableCollection<VoiceOption> voices;
    [ObservableProperty] private VoiceOption selectedVoice;

    /// <summary>
    /// ToneAuto goes into both the voicer call and the clip cache path, so toggling it marks every
    /// line for re-voicing.
    /// </summary>
    [ObservableProperty] private bool toneAuto = true;

    public string ToneHint => TtsProvider.Value == "aliyun"
        ? Loc.L("阿里百炼：惊喜、好奇、轻声、感慨、自嘲用情绪标签，舒缓、开心用语气指令，标签不会念出来。")
        : "";
    public bool HasToneHint => ToneHint.Length > 0;

    /// <summary>The provider's built-in voices.</summary>
    private static ObservableCollection<VoiceOption> PresetVoices(string provider) =>
        new((provider == "aliyun" ? AliyunTts.Presets : ElevenLabsTts.Presets).Select(v => new VoiceOption(v)));

    /// <summary>
    /// Aliyun previews generated by PreviewVoice are stored here.
    /// </summary>
    private static string VoicePreviewDir => Path.Combine(AppPaths.DataDir, "voice-previews");

    // ---- script + playback ----

    public ObservableCollection<NarrationLineRow> Lines { get; } = new();
    /// <summary>
    /// Lines is a plain collection property, so ShowScript raises this change itself.
    /// </summary>
    public bool HasLines => Lines.Count > 0;
    [ObservableProperty] private string scriptSummary = "";

    // ---- export ----

    [ObservableProperty] private string? exportedPath;
    /// <summary>
    /// Also checks that the file still exists, so a deleted export hides the open and reveal
    /// actions when this is next read.
    /// </summary>
    public bool HasExported => ExportedPath is not null && File.Exists(ExportedPath);

    // ---- commands ----

    private bool CanGenerate() => IsIdle && HasVideo;

    /// <summary>
    /// Available only while idle. Cancelling the dialog does nothing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsIdle))]
    private async Task PickVideo()
    {
        var dialog = new OpenFileDialog
        {
            Title = Loc.L("选择视频"),
            Filter = Loc.L("视频文件") + "|*.mp4;*.mov;*.mkv;*.m4v;*.avi;*.webm;*.flv;*.ts|" + Loc.L("所有文件") + "|*.*",
        };
        if (dialog.ShowDialog() == true) await LoadVideoAsync(dialog.FileName);
    }

    /// <summary>
    /// Ignored while busy. Takes the first dropped path that is an existing file and leaves format
    /// checks to the probe.
    /// </summary>
    public async Task AcceptDropAsync(IReadOnlyList<string> files)
    {
        if (IsBusy) return;
        var path = files.FirstOrDefault(File.Exists);
        if (path is not null) await LoadVideoAsync(path);
    }

    /// <summary>
    /// Probes the file, rejects files with no video stream, then replaces all per-video state and
    /// restores saved settings and script. When the probe throws or finds no picture, the
    /// previously loaded video and project stay as they were.
    /// </summary>
    public async Task LoadVideoAsync(string path)
    {
        if (ffmpeg is null)
        {
            ShowError(Loc.L("程序文件不完整，请重新安装 AutoVoiceover。"), "ffmpeg not found: " + AppContext.BaseDirectory);
            return;
        }
        ClearError();
        // Stops playback of the old video's lines before those rows are replaced.
        StopPlaying();
        try
        {
            var info = await MediaProbe.ProbeAsync(ffmpeg, path);
            if (!info.HasVideo)
            {
                ShowError(Loc.L("这个文件里没有视频画面。"), path);
                return;
            }
            video = info;
            project = NarrationProject.Open(AppPaths.ProjectsDir, path); // before the path property fires
            // Drops the previous video's scene sheet, voicing and resume work so nothing carries
            // over into the new project.
            sheet = null;
            voicing = null;
            resumeWork = null;
            VideoPath = path;
            // For example, the duration, then width×height such as 1920×1080, with a
            // no-original-audio marker appended when the file has no audio.
            VideoDetail = Loc.Lf("{0} · {1}×{2}{3}", NarrationLineRow.FormatTime(info.DurationSeconds), info.Width, info.Height,
                info.HasAudio ? "" : Loc.L(" · 无原声"));
            AppLog.Write("narration", $"video {path}: {info.Width}x{info.Height} {info.DurationSeconds:0.###}s audio={info.HasAudio} work={project.WorkDir}");
            RestoreProject();
        }
        catch (MediaProbeException ex)
        {
            ShowError(Loc.L("无法导入这个视频：") + ex.Message, ex.Detail + "\n" + path);
        }
    }

    /// <summary>
    /// Applies the saved settings with loading raised, so the change handlers neither save nor
    /// clear voicing. Styles reload before the providers are set, and a TTS provider change
    /// replaces the voice list before the saved voice is looked up in it. ShowScript then works out
    /// NeedsVoicing once for the loaded script.
    /// </summary>
    private void RestoreProject()
    {
        loading = true;
        try
        {
            var settings = project!.LoadSettings();
            Density = Densities.First(c => c.Value == settings.Density);
            OpeningHook = settings.OpeningHook;
            ToneAuto = settings.ToneAuto;
            ReloadStyles(settings.StyleId, settings.CustomStyleName);
            VisionProvider = VisionProviderChoices.FirstOrDefault(c => c.Value == settings.VisionProvider)
                ?? VisionProviderChoices[0];
            TtsProvider = TtsProviderChoices.FirstOrDefault(c => c.Value == settings.TtsProvider)
                ?? TtsProviderChoices[0];
            // A saved voice that is not in the list is added to it. For Aliyun the catalog entry
            // is used when the id is found there; otherwise a placeholder carries only the id, the
            // saved name and the provider.
            var knownVoice = Voices.FirstOrDefault(v => v.Id == settings.VoiceId);
            if (knownVoice is not null) { SelectedVoice = knownVoice; }
            else
            {
                // A voice the user picked from their own account. Keep it selectable.
                var catalogVoice = TtsProvider.Value == "aliyun"
                    ? AliyunTts.Voices.FirstOrDefault(x => x.Id == settings.VoiceId) : null;
                var added = new VoiceOption(catalogVoice ?? new TtsVoice(
                    settings.VoiceId, settings.VoiceName, "", "", "", "", "saved", TtsProvider.Value));
                Voices.Add(added);
                SelectedVoice = added;
            }
            // LoadScript returning null gives an empty list.
            ShowScript(project.LoadScript());
        }
        finally { loading = false; }
    }

    // ---- script ----

    [RelayCommand(CanExecute = nameof(CanGenerate))]
    private async Task Generate()
    {
        // Needs a video, a style and access, and asks for confirmation before replacing an
        // existing script. Inside RunAsync it reuses cached speech and scenes, writes with a draft
        // file in the work folder, tags the script with the vision provider, saves it and clears
        // voicing because the sentences are new.
        if (project is null || video is null || SelectedStyle is null) return;
        if (!PassGate()) return;
        if (Lines.Count > 0 &&
            !ThemedDialog.Confirm(Loc.L("重新生成会替换当前的旁白稿（包括你在列表里改过的句子）。继续吗？"),
                Loc.L("重新生成旁白"))) return;
        await RunAsync(async ct =>
        {
            // Speech comes first because scene analysis takes the speech segments as input.
            var speech = await EnsureSpeechAsync(ct);
            var scenes = await EnsureScenesAsync(speech, ct);

            step = Loc.L("写旁白稿");
            Status = Loc.L("正在写旁白稿…");
            ProgressIndeterminate = true;
            // The draft file sits in the project's work folder and is deleted only after the
            // finished script is saved.
            var writer = new NarrationWriter(Client()) { DraftPath = Path.Combine(project.WorkDir, "draft.json") };
            // A saved custom style wins; otherwise the advanced text box is used when it is filled in.
            var custom = SelectedStyle.Custom ?? (IsAdvancedOpen && CustomPrompt.Trim().Length > 0
                ? new CustomStyle(Loc.L("自定义"), CustomPrompt.Trim(), SelectedStyle.Preset.Id) : null);
            // Round 1 is the first draft, and later rounds are revision passes shown as Round
            // minus one. For example, Round 3 with 2 problems shows as revision round 2 with 2
            // sentences.
            var script = await writer.WriteAsync(scenes, Density.Value, SelectedStyle.Preset, custom, OpeningHook,
                new Progress<NarrationWriter.Progress>(p => Status = p.Round == 1
                    ? Loc.L("正在写旁白稿…")
                    : Loc.Lf("正在修改不合规的句子（第 {0} 轮，{1} 处）…", p.Round - 1, p.Problems)), ct);
            // Records which vision engine produced the scenes, so shortening can later tell
            // whether the cached sheet matches.
            script = script with { VisionProvider = VisionProvider.Value };
            project.SaveScript(script);
            writer.DeleteDraft(); // never resume a finished run
            voicing = null; // new sentences
            ShowScript(script);
            Status = Loc.Lf("旁白稿已生成：{0} 句。", script.Lines.Count);
        });
    }

    private async Task<IReadOnlyList<SpeechSegment>> EnsureSpeechAsync(CancellationToken ct)
    {
        // A video without an audio track skips recognition and gets an empty segment list.
        if (!video!.HasAudio) return Array.Empty<SpeechSegment>();
        // Speech saved in the project is reused, so running Generate again does not repeat
        // recognition.
        var cached = project!.LoadSpeech();
        if (cached is not null) return cached;

        step = Loc.L("识别原片人声");
        Status = Loc.L("正在识别原片人声（多语增强）…");
        ProgressIndeterminate = false;
        Progress = 0;
        var speech = await recognizer.RecognizeAsync(project.VideoPath, new Progress<double>(p => Progress = p), ct);
        project.SaveSpeech(speech);
        return speech;
    }

    private async Task<SceneSheet> EnsureScenesAsync(IReadOnlyList<SpeechSegment> speech, CancellationToken ct)
    {
        var analyzer = Analyzer();
        // Tries the in-memory sheet first, then the cache keyed by work folder and fingerprint.
        // Analysis runs only when both miss.
        sheet ??= analyzer.LoadCache(project!.WorkDir, project.Fingerprint);
        if (sheet is not null) return sheet;

        step = Loc.L("看视频（理解画面）");
        Status = Loc.L("正在理解画面…");
        ProgressIndeterminate = false;
        Progress = 0;
        sheet = await analyzer.AnalyzeAsync(project!.VideoPath, video!.DurationSeconds, project.Fingerprint, speech, project.WorkDir,
            new Progress<SceneAnalyzer.Progress>(p =>
            {
                Status = Loc.Lf("正在理解画面（{0}/{1} 段）…", p.Done, p.Total);
                // A Total of zero would divide by zero, so progress stays at 0 in that case.
                Progress = p.Total > 0 ? (double)p.Done / p.Total : 0;
            }), ct);
        return sheet;
    }

    /// <summary>
    /// Rebuilds the rows, each wired back to OnRowChanged, then refreshes NeedsVoicing and the
    /// summary. Synthesize and Export are re-evaluated by hand because their CanExecute depends on
    /// the line count, which no property notification covers.
    /// </summary>
    private void ShowScript(NarrationScript? script)
    {
        Lines.Clear();
        if (script is not null)
            foreach (var line in script.Lines) Lines.Add(new NarrationLineRow(line, OnRowChanged));
        RefreshNeedsVoicing();
        OnPropertyChanged(nameof(HasLines));
        UpdateSummary();
        SynthesizeCommand.NotifyCanExecuteChanged();
        ExportCommand.NotifyCanExecuteChanged();
    }

    private void OnRowChanged(NarrationLineRow row)
    {
        // Persist edits so cached voicing invalidation below keys off the same sentences on disk.
        SaveScriptFromRows();
        // Only the edited row is checked again for a clip that matches its current line and the
        // current voice settings.
        if (project is not null) row.NeedsVoicing = !IsCached(row);
        UpdateSummary();
    }

    /// <summary>Persist the grid's text and order as the script.</summary>
    private void SaveScriptFromRows()
    {
        // Keeps the other fields of the saved script and replaces its lines, sorted by start time.
        // Nothing is written when no script has been saved.
        var script = project?.LoadScript();
        if (script is null) return;
        project!.SaveScript(script with
        {
            Lines = Lines.Select(r => r.Line).OrderBy(l => l.Start).ToList(),
        });
    }

    /// <summary>
    /// For example, 12 lines with 2 problems, 3 pending and a speech ratio of 0.35 read as 12
    /// sentences, narration about 35%, 2 needing attention and 3 awaiting re-voicing. The pending
    /// count shows only when some, but not all, lines are pending.
    /// </summary>
    private void UpdateSummary()
    {
        if (Lines.Count == 0 || video is null) { ScriptSummary = ""; return; }
        var attention = Lines.Count(r => r.HasProblems);
        var pending = Lines.Count(r => r.NeedsVoicing);
        var ratio = voicing?.SpeechRatio(video.DurationSeconds);
        ScriptSummary = Loc.Lf("{0} 句", Lines.Count)
            + (ratio is { } r ? Loc.Lf(" · 旁白约占 {0:0}%", r * 100) : "")
            + (attention > 0 ? Loc.Lf(" · {0} 句需要注意", attention) : "")
            + (pending > 0 && pending < Lines.Count ? Loc.Lf(" · {0} 句待重新配音", pending) : "");
    }

    // ---- voices & playback ----

    private bool CanSynthesize() => IsIdle && Lines.Count > 0;

    /// <summary>
    /// Voices every row through the same path as single-line voicing, including the shortening
    /// rounds.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSynthesize))]
    private Task Synthesize()
    {
        if (!PassGate()) return Task.CompletedTask;
        return RunAsync(VoiceAllAsync);
    }

    private Task VoiceAllAsync(CancellationToken ct) => VoiceRowsAsync(Lines.ToList(), ct);

    /// <summary>
    /// Saves edits first, voices the given rows with the current provider, voice and tone, and
    /// applies the result. Then at most two rounds shorten lines the voicer marked as too long.
    /// Each round asks the writer for shorter text, keeps it only when it is non-empty and has
    /// fewer characters, and re-voices only the changed rows. The loop ends early when nothing is
    /// too long, no DashScope key is set, no style is selected or no text got shorter.
    /// </summary>
    private async Task VoiceRowsAsync(IReadOnlyList<NarrationLineRow> rows, CancellationToken ct)
    {
        SaveScriptFromRows();
        step = Loc.L("配音");
        var voicer = new NarrationVoicer(Tts(), ffmpeg!);
        // A single-row run names the line id instead of showing a count.
        Status = rows.Count == 1 ? Loc.Lf("正在配第 {0} 句…", rows[0].Id) : Loc.L("正在配音…");
        ProgressIndeterminate = false;
        var result = await voicer.VoiceAsync(rows.Select(r => r.Line).ToList(), SelectedVoice.Id,
            ToneAuto,
            project!.WorkDir,
            new Progress<NarrationVoicer.Progress>(p =>
            {
                if (rows.Count > 1) Status = Loc.Lf("正在配音（{0}/{1} 句）…", p.Done, p.Total);
                Progress = p.Total > 0 ? (double)p.Done / p.Total : 0;
            }), ct);

        ApplyVoicing(result);

        // Up to two rounds of shortening sentences that still do not fit, then stop.
        var round = 1;
        while (round <= 2)
        {
            var tooLong = result.UpdatedLines.Where(l => l.Problems.Contains(NarrationVoicer.TooLongProblem)).ToList();
            // The key is checked because shortening uses the DashScope writer.
            if (tooLong.Count == 0 || DashScopeKey().Length == 0 || SelectedStyle is null) break;

            Status = Loc.Lf("有 {0} 句放不进时间，正在自动改短…", tooLong.Count);
            step = Loc.L("自动改短");
            // If the scene sheet was cached for a different vision engine, run without its canvas.
            var scriptVision = project.LoadScript()?.VisionProvider;
            // Shortening only loads a cached sheet and does not start a new analysis.
            sheet ??= Analyzer().LoadCache(project.WorkDir, project.Fingerprint);
            var writer = new NarrationWriter(Client());
            var custom = SelectedStyle.Custom?.Prompt ?? (IsAdvancedOpen && CustomPrompt.Trim().Length > 0 ? CustomPrompt.Trim() : null);
            var changed = new List<NarrationLineRow>();
            foreach (var line in tooLong)
            {
                var row = Lines.First(r => r.Id == line.Id);
                var voiced = result.Lines.First(v => v.Id == line.Id);
                // Scales the current character count by available time over actual audio length,
                // adds 10%, floors the result and keeps it at least 4. For example, 20 characters,
                // Start 10.0, Limit 14.0 and 5 s of audio give 20×4×1.1/5 = 17.6, so 17.
                var maxChars = Math.Max(4, (int)Math.Floor(
                    NarrationSpeech.CountChars(line.Text) * (line.Limit - line.Start) * 1.1 / voiced.AudioSeconds));
                // A scene block is passed only when the sheet came from the same vision provider
                // as the script and the block index is in range; otherwise null.
                SceneBlock? canvas = sheet is not null && scriptVision == VisionProvider.Value && line.BlockIndex < sheet.Blocks.Count
                    ? sheet.Blocks[line.BlockIndex] : null;
                var text = await writer.ShortenAsync(line, canvas, SelectedStyle.Preset, custom, OpeningHook, maxChars, ct);
                // An empty or not-shorter reply leaves that line unchanged.
                if (text.Length == 0 || NarrationSpeech.CountChars(text) >= NarrationSpeech.CountChars(line.Text)) continue;
                row.ReplaceText(text);
                changed.Add(row);
            }
            if (changed.Count == 0) break;

            step = Loc.L("配音");
            // Re-voicing rounds report no progress and voice only the changed rows; ApplyVoicing
            // merges them into the full voicing.
            result = await voicer.VoiceAsync(changed.Select(r => r.Line).ToList(), SelectedVoice.Id, ToneAuto,
                project.WorkDir, null, ct);
            ApplyVoicing(result);
            round++;
        }

        SaveScriptFromRows();
        UpdateSummary();
        // Shows the speech ratio when a full voicing exists. Otherwise it names the first row,
        // which matches the single-line case.
        Status = voicing is not null
            ? Loc.Lf("配音完成 · 旁白约占 {0:0}%", voicing.SpeechRatio(video!.DurationSeconds) * 100)
            : Loc.Lf("第 {0} 句已配好。", rows[0].Id);
    }

    /// <summary>
    /// Updates rows from the result. When provider, voice and tone match the current voicing, old
    /// clips whose ids are absent from the result are kept, the new ones are added, and the whole
    /// list is ordered by start. Otherwise the result becomes the voicing only if it covers every
    /// non-empty line. For example, a one-line run after a voice change leaves voicing null, and
    /// EnsureVoicedAsync rebuilds it at export.
    /// </summary>
    private void ApplyVoicing(VoicingResult result)
    {
        var byId = result.UpdatedLines.ToDictionary(l => l.Id);
        foreach (var row in Lines)
            if (byId.TryGetValue(row.Id, out var updated)) row.ApplyVoiced(updated);
        // A full run replaces the whole picture; a one-line run patches that line into it.
        if (voicing is not null && voicing.ProviderId == result.ProviderId && voicing.VoiceId == result.VoiceId
            && voicing.ToneAuto == result.ToneAuto)
        {
            var merged = voicing.Lines.Where(v => result.Lines.All(n => n.Id != v.Id)).Concat(result.Lines)
                .OrderBy(v => v.Start).ToList();
            voicing = voicing with { Lines = merged };
        }
        else if (result.Lines.Count == Lines.Count(r => r.Line.Text.Length > 0)) voicing = result;
        else voicing = null;
    }

    /// <summary>
    /// Ignored while busy or with no project. It goes through the same gate and the same voicing
    /// and shortening path as Synthesize, for one row.
    /// </summary>
    [RelayCommand]
    private Task VoiceLine(NarrationLineRow? row)
    {
        if (row is null || project is null || IsBusy) return Task.CompletedTask;
        if (!PassGate()) return Task.CompletedTask;
        return RunAsync(ct => VoiceRowsAsync([row], ct));
    }

    /// <summary>
    /// Clicking a row that is playing stops it. A row that needs voicing is voiced first, and if it
    /// still needs voicing afterwards, because the run failed or was cancelled, nothing plays. The
    /// clip path is computed the same way as in IsCached.
    /// </summary>
    [RelayCommand]
    private async Task PlayLine(NarrationLineRow? row)
    {
        if (row is null || project is null) return;
        if (row.IsPlaying) { StopPlaying(); return; }
        // Voice this line on demand rather than the whole script.
        if (row.NeedsVoicing)
        {
            if (IsBusy) return;
            if (!PassGate()) return;
            await RunAsync(ct => VoiceRowsAsync([row], ct));
            if (row.NeedsVoicing) return;
        }
        // The clip path depends on provider, voice, line and tone, so changing any of them points
        // at a different file.
        var path = NarrationVoicer.CachePath(Tts(), project.WorkDir, SelectedVoice!.Id, row.Line, ToneAuto);
        if (!File.Exists(path)) return;
        StopPlaying();
        row.IsPlaying = true;
        Play(new Uri(path));
    }

    private bool CanExport() => IsIdle && Lines.Count > 0;

    /// <summary>True until a line has a clip from the selected voice and tone settings.</summary>
    private static bool NeedsVoice(NarrationLineRow r) => r.NeedsVoicing && r.Line.Text.Length > 0;

    /// <summary>
    /// Saves edits, measures the display size and shows the options window with the count of lines
    /// still unvoiced, then a save dialog. Cancelling either dialog leaves everything unchanged.
    /// Inside RunAsync it completes the voicing, decides between copying and re-encoding the video
    /// stream, and mixes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task Export()
    {
        if (project is null || video is null || ffmpeg is null) return;
        if (!PassGate()) return;
        SaveScriptFromRows();
        (var playResX, var playResY) = await SubtitleBurn.DisplaySizeAsync(ffmpeg, VideoPath!, video.Width, video.Height, CancellationToken.None);
        var missing = Lines.Count(NeedsVoice);
        var options = new ExportOptionsViewModel(ffmpeg, video, playResX, playResY,
            Lines.Select(r => r.Line).Where(l => l.Text.Length > 0).ToList(), missing,
            subtitleStyles, Path.Combine(project.WorkDir, "preview"));
        if (new ExportWindow(options) { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog() != true) return;
        var style = options.Style;
        var font = options.Font;
        var chosen = options.CurrentChoice;
        var dialog = new SaveFileDialog
        {
            Title = Loc.L("导出成片"),
            Filter = "MP4|*.mp4",
            FileName = Path.GetFileName(NarrationMixer.DefaultOutputPath(VideoPath!)),
            InitialDirectory = Path.GetDirectoryName(VideoPath!),
        };
        if (dialog.ShowDialog() != true) return;
        var output = dialog.FileName;

        await RunAsync(async ct =>
        {
            // Voice missing or edited lines first; unchanged audio is reused.
            await EnsureVoicedAsync(ct);

            // Subtitles are burned only when the style enables them and a font was resolved.
            var subtitleEnabled = style.Enabled && font is not null;
            var target = ExportVideoPlan.TargetSize(playResX, playResY, style.Resolution);
            // This local shadows the video field, so the probed video is reached as this.video
            // inside the lambda.
            VideoEncodeSpec? video = null;
            // When the video stream can be copied, the local stays null and the mixer receives no
            // encode spec; the log line reports this as copy.
            if (!ExportVideoPlan.CopiesVideo(subtitleEnabled, playResX, playResY, style.Resolution))
            {
                step = subtitleEnabled ? Loc.L("准备字幕") : Loc.L("混音导出");
                Status = subtitleEnabled ? Loc.L("正在准备字幕…") : Loc.L("正在准备压缩画面…");
                ProgressIndeterminate = true;
                string? assPath = null;
                if (subtitleEnabled)
                {
                    assPath = Path.Combine(project.WorkDir, "subtitles.ass");
                    // The ASS file is written as UTF-8 without a BOM, using cues built from the
                    // current voicing.
                    File.WriteAllText(assPath, SubtitleAssBuilder.Build(SubtitleCues(), playResX, playResY, style, font!), new System.Text.UTF8Encoding(false));
                }

                var encoder = await SubtitleBurn.PickEncoderAsync(ffmpeg, ct);
                // A quality step already chosen in the options window is reused. Otherwise trial
                // encodes of a few short pieces pick one.
                if (chosen is null)
                {
                    Status = Loc.L("正在确定画质（抽几小段试压）…");
                    chosen = await ExportVideoPlan.ChooseAsync(ffmpeg, this.video!, encoder,
                        style.Quality, (playResX, playResY), target, project.WorkDir, ct);
                }

                video = new VideoEncodeSpec(encoder, chosen.Step)
                {
                    AssPath = assPath,
                    Scale = target == (playResX, playResY) ? null : target,
                };
                ProgressIndeterminate = false;
            }
            step = Loc.L("混音导出");
            Status = video?.AssPath is not null ? Loc.L("正在合成成片（烧录字幕）…")
                : video is not null ? Loc.L("正在合成成片（重新压缩画面）…") : Loc.L("正在混音导出…");
            Progress = 0;
            AppLog.Write("narration", $"export: subtitles={(subtitleEnabled ? style.ToString() : "off")} video={(video is null ? "copy" : $"{video.Encoder.FfmpegName} {style.Quality} step={video.Step} lowered={chosen?.Lowered} {target.Width}x{target.Height}")} → {output}");
            // The voiced clip list becomes the narration track, and the original audio is flagged
            // by HasAudio.
            var request = new NarrationMixer.Request(VideoPath!, this.video!.DurationSeconds, this.video.HasAudio,
                voicing!.Lines, output) { Video = video };
            await NarrationMixer.ExportAsync(ffmpeg, request, project.WorkDir,
                new Progress<double>(p =>
                {
                    Progress = p;
                    // From 99% onward the status switches to a finishing message.
                    if (p >= 0.99) Status = Loc.L("正在整理文件（边下边播）…");
                }), ct);
            ExportedPath = output;
            Status = Loc.Lf("已导出：{0}", Path.GetFileName(output));
        });
    }

    /// <summary>Voices missing/changed lines and reuses an unchanged cached voicing for export.</summary>
    private async Task EnsureVoicedAsync(CancellationToken ct)
    {
        // If the voicing matches the current provider, voice and tone and nothing is missing, it
        // returns at once. If any line is missing, it runs the full VoiceAllAsync. Otherwise every
        // clip is present but voicing is null or stale, so VoiceAsync runs over all lines to
        // rebuild the result, which the status and log describe as reusing cached audio.
        var missing = Lines.Count(NeedsVoice);
        if (voicing is not null && voicing.ProviderId == TtsProvider.Value && voicing.VoiceId == SelectedVoice!.Id
            && voicing.ToneAuto == ToneAuto && missing == 0) return;

        if (missing > 0)
        {
            await VoiceAllAsync(ct); // the normal button path, so the user sees the same progress
            return;
        }

        step = Loc.L("配音");
        Status = Loc.L("配音都已配好，直接使用（不重新配音）…");
        ProgressIndeterminate = true;
        var result = await new NarrationVoicer(Tts(), ffmpeg!)
            .VoiceAsync(Lines.Select(r => r.Line).ToList(), SelectedVoice!.Id, ToneAuto, project!.WorkDir, null, ct);
        ApplyVoicing(result);
        UpdateSummary();
        ProgressIndeterminate = false;
        AppLog.Write("narration", $"export: reused cached voicing for {result.Lines.Count} lines");
    }

    /// <summary>
    /// A cue runs from a line's start to its speech end, but lasts at least 1 s. It is then cut to
    /// 0.05 s before the next line starts, though never before its own speech end. For example,
    /// start 10, speech end 10.4 and next start 10.8 give max(10.4, 11) = 11, then min(11,
    /// max(10.4, 10.75)) = 10.75.
    /// </summary>
    private List<AssCue> SubtitleCues()
    {
        var textById = Lines.ToDictionary(r => r.Id, r => r.Line.Text);
        var voiced = voicing!.Lines.OrderBy(v => v.Start).ToList();
        var cues = new List<AssCue>();
        for (var i = 0; i < voiced.Count; i++)
        {
            var line = voiced[i];
            var end = Math.Max(line.SpeechEnd, line.Start + 1);
            if (i + 1 < voiced.Count) end = Math.Min(end, Math.Max(line.SpeechEnd, voiced[i + 1].Start - 0.05));
            // Text comes from the rows, so edits are shown. Lines with empty text get no cue.
            if (textById.TryGetValue(line.Id, out var text) && text.Length > 0)
                cues.Add(new AssCue(line.Start, end, text));
        }
        return cues;
    }

    /// <summary>Opens Explorer with the exported file highlighted.</summary>
    [RelayCommand]
    private void RevealExported()
    {
        // The /select argument opens the folder with the file selected.
        if (HasExported) System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{ExportedPath}\"");
    }

    [RelayCommand]
    private void OpenExported()
    {
        // UseShellExecute opens the file in the app associated with its type.
        if (HasExported) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ExportedPath!) { UseShellExecute = true });
    }

    /// <summary>Sidecar .srt of the narration lines.</summary>
    [RelayCommand]
    private void ExportSrt()
    {
        // Writes the rows' current lines as SRT, UTF-8 with a BOM, named after the video with a
        // localized suffix.
        if (project is null || Lines.Count == 0) return;
        var dialog = new SaveFileDialog
        {
            Title = Loc.L("导出旁白字幕"),
            Filter = "SRT|*.srt",
            FileName = Path.GetFileNameWithoutExtension(VideoPath!) + Loc.L("_旁白") + ".srt",
            InitialDirectory = Path.GetDirectoryName(VideoPath!),
        };
        if (dialog.ShowDialog() != true) return;
        File.WriteAllText(dialog.FileName, NarrationSrt.Write(Lines.Select(r => r.Line).ToList()),
            new System.Text.UTF8Encoding(true));
        Status = Loc.Lf("已导出字幕：{0}", Path.GetFileName(dialog.FileName));
    }

    // ---- cancel / error / resume ----

    [RelayCommand]
    private void Cancel() => cts?.Cancel();

    /// <summary>Re-runs the step that was running when things stopped. Finished pieces are not redone.</summary>
    [RelayCommand]
    private async Task Resume()
    {
        // Copies the delegate before running it. resumeWork is not cleared on success, but
        // ClearError resets CanResume, and a new stop replaces the delegate through ShowStopped.
        var work = resumeWork;
        if (work is null || IsBusy || project is null) return;
        if (!PassGate()) return;
        AppLog.Write("narration", "resume: " + step);
        await RunAsync(work);
    }

    /// <summary>
    /// Cancellation only sets a status. Partial, DashScope and TTS errors become resumable stops
    /// that keep the work delegate. NarrationException shows its own message, and I/O, access and
    /// JSON errors show a generic message. Any other exception propagates. The finally block resets
    /// the busy state, disposes the token source and re-evaluates Synthesize and Export, since the
    /// line count may have changed.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> work)
    {
        ClearError();
        StopPlaying();
        cts = new CancellationTokenSource();
        IsBusy = true;
        Progress = 0;
        step = "";
        try { await work(cts.Token); }
        catch (OperationCanceledException)
        {
            Status = Loc.L("已取消。");
        }
        catch (NarrationPartialException ex)
        {
            // Reports the inner cause but passes the partial exception along for its done and
            // total counts.
            ShowStopped(work, ex.InnerException!, ex);
        }
        catch (DashScopeException ex)
        {
            ShowStopped(work, ex);
        }
        catch (TtsException ex)
        {
            ShowStopped(work, ex);
        }
        catch (NarrationException ex)
        {
            ShowError(ex.Message, ex.Detail);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            ShowError(Loc.L("处理失败：") + ex.Message, ex.ToString());
        }
        finally
        {
            IsBusy = false;
            ProgressIndeterminate = false;
            cts.Dispose();
            cts = null;
            SynthesizeCommand.NotifyCanExecuteChanged();
            ExportCommand.NotifyCanExecuteChanged();
        }
    }

    private void ShowError(string message, string detail)
    {
        Error = message;
        ErrorDetail = detail;
        Status = "";
        AppLog.Write("narration", "error: " + message + " :: " + detail);
    }

    private void ClearError()
    {
        Error = null; ErrorDetail = null; ResumeHint = null; CanResume = false;
    }

    private void ShowStopped(Func<CancellationToken, Task> work, Exception cause, NarrationPartialException? partial = null)
    {
        // Takes the Detail of the known exception types, otherwise the full exception text.
        var technical = cause is DashScopeException dash ? dash.Detail
            : cause is TtsException tts ? tts.Detail
            : cause is NarrationException narr ? narr.Detail
            : cause.ToString();
        var stepName = step.Length > 0 ? step : Loc.L("处理");
        ShowError(Loc.Lf("「{0}」停下了：{1}", stepName, cause.Message), technical);
        // The saved-work note is chosen by comparing the step against the same localized names the
        // stages set. For example, stopping while voicing with Done 5 and Total 12 reports 5/12
        // sentences saved.
        var kept = partial is null ? "" : stepName switch
        {
            _ when stepName == Loc.L("看视频（理解画面）") =>
                Loc.Lf("已完成的 {0}/{1} 段画面分析已保存。", partial.Done, partial.Total),
            _ when stepName == Loc.L("写旁白稿") =>
                Loc.Lf("初稿已保存（停在第 {0} 轮修改）。", partial.Done),
            _ when stepName == Loc.L("配音") =>
                Loc.Lf("已配好的 {0}/{1} 句已保存。", partial.Done, partial.Total),
            _ => "",
        };
        if (stepName == Loc.L("写旁白稿") && partial is null)
            kept = Loc.L("画面分析已全部完成并保存，不用重做。");
        if (stepName == Loc.L("自动改短") && partial is null)
            kept = Loc.L("已配好的句子和已改短的句子都已保存。");
        // When a DashScope stream had already received output, the hint says that resuming
        // regenerates the step and that the partial output is billed.
        var streamEffectLost = cause is DashScopeException { Stream.ReceivedOutput: true };
        ResumeHint = kept + (streamEffectLost
            ? Loc.L("这一次已生成的内容不完整，不能接着用：点「继续」会重新生成这一步，中断前已生成的部分阿里云会照常计费。前面已完成的步骤不会再调用。")
            : Loc.L("处理好后点「继续」，从停下的地方接着做；已完成的部分不会再调用、不会重复扣费。"));
        resumeWork = work;
        CanResume = true;
        // Some clips may have been written before the stop, so flags and summary are refreshed
        // from disk.
        RefreshNeedsVoicing();
        UpdateSummary();
        AppLog.Write("narration", $"stopped at {stepName}: kept {partial?.Done}/{partial?.Total}");
    }
    private void Play(Uri uri)
    {
        // Stopping before Open keeps a previous clip from continuing.
        player.Stop();
        player.Open(uri);
        player.Play();
    }

    private void StopPlaying()
    {
        player.Stop();
        // Clears the flag on every row, since any one of them may be the one playing.
        foreach (var r in Lines) r.IsPlaying = false;
    }

    // ---- settings ----

    private void SaveSettings()
    {
        // Skipped while loading, with no project, or while style or voice is unset.
        if (loading || project is null || SelectedStyle is null || SelectedVoice is null) return;
        project.SaveSettings(new NarrationSettings
        {
            Density = Density.Value,
            StyleId = SelectedStyle.Preset.Id,
            CustomStyleName = SelectedStyle.Custom?.Name,
            OpeningHook = OpeningHook,
            VisionProvider = VisionProvider.Value,
            TtsProvider = TtsProvider.Value,
            VoiceId = SelectedVoice.Id,
            VoiceName = SelectedVoice.Name,
            ToneAuto = ToneAuto,
        });
    }

    partial void OnErrorChanged(string? value) => OnPropertyChanged(nameof(HasError));

    /// <summary>
    /// Drops the in-memory sheet so the next use loads or analyses for the new provider. This is
    /// skipped during restore.
    /// </summary>
    partial void OnVisionProviderChanged(Choice<string> value)
    {
        if (loading) return;
        sheet = null;
        SaveSettings();
    }

    /// <summary>
    /// Raises all four radio flags, then saves.
    /// </summary>
    partial void OnDensityChanged(Choice<NarrationDensity> value)
    {
        OnPropertyChanged(nameof(DensityHigher));
        OnPropertyChanged(nameof(DensityMedium));
        OnPropertyChanged(nameof(DensityLower));
        OnPropertyChanged(nameof(DensityLowest));
        SaveSettings();
    }

    /// <summary>
    /// A custom style copies its prompt and name into the editor fields, while a preset leaves them
    /// as they are.
    /// </summary>
    partial void OnSelectedStyleChanged(StyleOption? value)
    {
        if (value?.Custom is { } custom)
        {
            CustomPrompt = custom.Prompt;
            CustomName = custom.Name;
        }
        SaveSettings();
    }

    partial void OnOpeningHookChanged(bool value) => SaveSettings();

    /// <summary>
    /// Replaces the voice list with the new provider's presets and selects the first one, with
    /// loading raised so the voice handler neither saves nor marks. Then it marks and saves once.
    /// </summary>
    partial void OnTtsProviderChanged(Choice<string> value)
    {
        var wasLoading = loading;
        loading = true;
        try
        {
            Voices = PresetVoices(value.Value);
            SelectedVoice = Voices[0];
        }
        finally { loading = wasLoading; }
        MarkAllNeedVoicing();
        SaveSettings();
    }

    partial void OnSelectedVoiceChanged(VoiceOption value)
    {
        // A null selection does nothing.
        if (value is null) return;
        MarkAllNeedVoicing();
        SaveSettings();
    }

    partial void OnToneAutoChanged(bool value)
    {
        MarkAllNeedVoicing();
        SaveSettings();
    }

    partial void OnExportedPathChanged(string? value) => OnPropertyChanged(nameof(HasExported));

    /// <summary>
    /// Drops voicing because clips made with the old settings do not fit the new ones, then
    /// rechecks each row's cache file.
    /// </summary>
    private void MarkAllNeedVoicing()
    {
        if (loading) return; // RestoreProject refreshes once at the end
        voicing = null;
        RefreshNeedsVoicing();
        UpdateSummary();
    }

    private void RefreshNeedsVoicing()
    {
        if (project is null) return;
        foreach (var r in Lines) r.NeedsVoicing = !IsCached(r);
    }

    /// <summary>
    /// Builds a TTS provider only to work out the cache path for the row under the current voice
    /// and tone.
    /// </summary>
    private bool IsCached(NarrationLineRow r) => File.Exists(
        NarrationVoicer.CachePath(Tts(), project!.WorkDir, SelectedVoice!.Id, r.Line, ToneAuto));

    /// <summary>Selects a voice, adding it to the list if it is not there yet.</summary>
    public void UseVoice(TtsVoice v)
    {
        // Adds the voice only if its id is new, then selects it, which marks all lines for
        // re-voicing.
        var option = Voices.FirstOrDefault(o => o.Id == v.Id) ?? new VoiceOption(v);
        if (Voices.All(o => o.Id != v.Id)) Voices.Add(option);
        SelectedVoice = option;
    }

    /// <summary>The picker talks to whichever provider the customer chose, with its own previews.</summary>
    public VoicePickerViewModel CreateVoicePicker() => TtsProvider.Value == "aliyun"
        ? new VoicePickerViewModel(new AliyunTts(DashScopeKey), VoicePreviewDir)
        : new VoicePickerViewModel(new ElevenLabsTts(ElevenLabsKey));

    /// <summary>
    /// Defaults to the selected voice. An Aliyun voice with no preview URL gets a preview generated
    /// into VoicePreviewDir, and a failure is shown as an error. If there is still no URL, a status
    /// note is shown instead.
    /// </summary>
    [RelayCommand]
    private async Task PreviewVoice(VoiceOption? v)
    {
        v ??= SelectedVoice!;
        var url = v.Voice.PreviewUrl;
        if (string.IsNullOrEmpty(url) && v.Voice.Provider == "aliyun")
        {
            ClearError();
            try { url = await new AliyunTts(DashScopeKey).PreviewAsync(v.Id, VoicePreviewDir, CancellationToken.None); }
            catch (TtsException ex) { ShowError(ex.Message, ex.Detail); return; }
        }
        if (string.IsNullOrEmpty(url)) { Status = Loc.L("这个声音没有官方样音，可以先配一句试听。"); return; }
        Play(new Uri(url));
    }
}
