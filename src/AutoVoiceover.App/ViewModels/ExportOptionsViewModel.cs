/*
 * Backs the export dialog. It holds the subtitle style, resolution and quality choices, seeded
 * from the saved style. Each change saves the normalized style and re-renders a one-frame ffmpeg
 * preview; changes that affect encoding also re-estimate the file size. The constructor sets
 * backing fields while a loading flag is on, then starts one estimate. The preview and the
 * estimate each own a cancellation source: a new run cancels the one before it, and Stop cancels
 * both. Confirm saves the style once more and calls Close.
 */
using System.Globalization;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AutoVoiceover.App.Localization;
using AutoVoiceover.App.Services;
using AutoVoiceover.Core.Ffmpeg;
using AutoVoiceover.Core.Localization;
using AutoVoiceover.Core.Media;
using AutoVoiceover.Core.Narration;
using AutoVoiceover.Core.Subtitles;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AutoVoiceover.App.ViewModels;

/// <summary>
/// The export dialog: the subtitle style, the frame size and quality, a preview frame with the
/// subtitles burned in, and the size the export will come to.
/// </summary>
public sealed partial class ExportOptionsViewModel : LocalizedObservable
{
    private readonly FfmpegPaths ffmpeg;
    private readonly MediaInfo video;
    private readonly int playResX, playResY;
    private readonly IReadOnlyList<NarrationLine> lines;
    private readonly int missing;
    private readonly SubtitleStyleStore store;
    private readonly string previewDir;
    /// <summary>
    /// Set only while the constructor seeds values; Changed returns at once while it is true, so
    /// seeding neither saves nor starts work.
    /// </summary>
    private readonly bool loading;
    /// <summary>
    /// Each run replaces its source. An older run then sees its own token cancelled and drops its
    /// result instead of overwriting the newer one.
    /// </summary>
    private CancellationTokenSource? previewCts, estimateCts;

    /// <summary>The Windows fonts the subtitles can use, by the key a style keeps.</summary>
    private static readonly Dictionary<string, string> FontFiles = new()
    {
        ["msyh"] = "msyh.ttc", ["simhei"] = "simhei.ttf", ["simsun"] = "simsun.ttc", ["simkai"] = "simkai.ttf",
    };

    public ExportOptionsViewModel(FfmpegPaths ffmpeg, MediaInfo video, int playResX, int playResY,
        IReadOnlyList<NarrationLine> lines, int missing, SubtitleStyleStore store, string previewDir)
    {
        (this.ffmpeg, this.video, this.playResX, this.playResY, this.lines, this.missing, this.store, this.previewDir) =
            (ffmpeg, video, playResX, playResY, lines, missing, store, previewDir);
        // These keys match FontFiles; a key absent there loads no font.
        FontChoices =
        [
            new("msyh", () => Loc.L("微软雅黑")), new("simhei", () => Loc.L("黑体")),
            new("simsun", () => Loc.L("宋体")), new("simkai", () => Loc.L("楷体")),
        ];
        Colors = SubtitleStyle.Palette.Select(h => new ColorSwatch(h)).ToList();
        // Labels are lambdas, so they are re-read in the new language. Any resolution other than
        // 1080p or 720p is labelled with the source size.
        Resolutions = ExportVideoPlan.Available(playResX, playResY).Select(r => new Choice<ExportResolution>(r, () => r switch
        {
            ExportResolution.P1080 => "1080p",
            ExportResolution.P720 => "720p",
            _ => Loc.Lf("原始（{0}×{1}）", playResX, playResY),
        })).ToList();
        Qualities =
        [
            new(ExportQuality.Normal, () => Loc.L("高画质")), new(ExportQuality.Balanced, () => Loc.L("均衡")),
            new(ExportQuality.Small, () => Loc.L("小体积")),
        ];

        loading = true;
        var s = store.Load();
        subtitlesEnabled = s.Enabled;
        // A saved value no longer offered falls back to the list's first entry.
        fontChoice = FontChoices.FirstOrDefault(c => c.Value == s.FontKey) ?? FontChoices[0];
        fontSize = s.FontSize;
        color = Colors.FirstOrDefault(c => c.Hex == s.Color) ?? Colors[0];
        outline = s.Outline;
        shadow = s.Shadow;
        position = s.VerticalPosition;
        resolution = Resolutions.FirstOrDefault(c => c.Value == s.Resolution) ?? Resolutions[0];
        quality = Qualities.FirstOrDefault(c => c.Value == s.Quality) ?? Qualities[0];
        // Assigned through the property, so FontMissing and Style reflect a face that failed to
        // load.
        Font = LoadFont(fontChoice.Value);
        loading = false;
        // Only the size estimate starts here; RenderPreviewAsync is public and is not called by
        // the constructor.
        _ = EstimateAsync();
    }

    public IReadOnlyList<Choice<string>> FontChoices { get; }
    public IReadOnlyList<ColorSwatch> Colors { get; }
    public IReadOnlyList<Choice<ExportResolution>> Resolutions { get; }
    public IReadOnlyList<Choice<ExportQuality>> Qualities { get; }

    [ObservableProperty] private bool subtitlesEnabled;
    [ObservableProperty] private Choice<string> fontChoice;
    [ObservableProperty] private double fontSize;
    [ObservableProperty] private ColorSwatch color;
    [ObservableProperty] private bool outline;
    [ObservableProperty] private bool shadow;
    [ObservableProperty] private double position;
    [ObservableProperty] private Choice<ExportResolution> resolution;
    [ObservableProperty] private Choice<ExportQuality> quality;

    [ObservableProperty] private ImageSource? preview;
    [ObservableProperty] private string sizeEstimate = "";
    [ObservableProperty] private bool isEstimating;

    public double FontSizeMin => SubtitleStyle.FontSizeMin;
    public double FontSizeMax => SubtitleStyle.FontSizeMax;
    public double PositionMin => SubtitleStyle.PositionMin;
    public double PositionMax => SubtitleStyle.PositionMax;

    /// <summary>The style as the user set it.</summary>
    public SubtitleStyle Style => new SubtitleStyle
    {
        Enabled = SubtitlesEnabled && Font is not null,
        FontKey = FontChoice.Value,
        FontSize = FontSize,
        Color = Color.Hex,
        Outline = Outline,
        Shadow = Shadow,
        VerticalPosition = Position,
        Resolution = Resolution.Value,
        Quality = Quality.Value,
    }.Normalized();

    /// <summary>The face for the style's font; null when it can't be loaded, which turns subtitles off.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FontMissing))] private FontFile? font;

    /// <summary>
    /// A null face forces Style.Enabled to false even while the subtitles box is ticked.
    /// </summary>
    public bool FontMissing => Font is null;

    /// <summary>The encoder step once the size estimate found it; null lets the export choose.</summary>
    public ExportVideoPlan.EncodeChoice? CurrentChoice { get; private set; }

    /// <summary>
    /// Empty when every line already has audio.
    /// </summary>
    public string MissingText => missing > 0 ? Loc.Lf("还有 {0} 句没有配音，导出时会先配好。", missing) : "";

    /// <summary>Set by the window: closes it as confirmed.</summary>
    public Action? Close { get; set; }

    [RelayCommand]
    private void Confirm()
    {
        // Saved again so confirming stores the style even when nothing was changed.
        store.Save(Style);
        Close?.Invoke();
    }

    /// <summary>
    /// size is true only where the encode changes: subtitles on or off, resolution and quality.
    /// Font, colour, outline, shadow and position only redraw the preview.
    /// </summary>
    partial void OnSubtitlesEnabledChanged(bool value) => Changed(size: true);
    partial void OnFontChoiceChanged(Choice<string> value)
    {
        // The face is loaded before Changed runs, so the saved style and the preview use the new
        // font.
        Font = LoadFont(value.Value);
        Changed(size: false);
    }
    partial void OnFontSizeChanged(double value) => Changed(size: false);
    partial void OnColorChanged(ColorSwatch value) => Changed(size: false);
    partial void OnOutlineChanged(bool value) => Changed(size: false);
    partial void OnShadowChanged(bool value) => Changed(size: false);
    partial void OnPositionChanged(double value) => Changed(size: false);
    partial void OnResolutionChanged(Choice<ExportResolution> value) => Changed(size: true);
    partial void OnQualityChanged(Choice<ExportQuality> value) => Changed(size: true);

    private void Changed(bool size)
    {
        if (loading) return;
        // Style is computed, so it is announced by hand.
        OnPropertyChanged(nameof(Style));
        // Every edit is saved at once, so closing without Confirm also keeps the latest settings.
        store.Save(Style);
        if (size) _ = EstimateAsync();
        _ = RenderPreviewAsync();
    }

    /// <summary>
    /// Unknown keys and files that fail to load both return null; fonts are read from the Windows
    /// Fonts folder.
    /// </summary>
    private static FontFile? LoadFont(string key) =>
        FontFiles.TryGetValue(key, out var file)
            ? FontFile.TryLoad(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), file))
            : null;

    /// <summary>A frame of the video with the first line burned in as the export would, rendered by ffmpeg.</summary>
    public async Task RenderPreviewAsync()
    {
        previewCts?.Cancel();
        var cts = previewCts = new CancellationTokenSource();
        var style = Style;
        var line = lines.FirstOrDefault();
        // The frame sits half a second into the first line, clamped inside the video. For a 60 s
        // video: a line at 10 s gives 10.5; a line at 59.8 gives 59.9; no lines gives 30.
        var at = line is null ? video.DurationSeconds / 2 : Math.Min(line.Start + 0.5, Math.Max(0, video.DurationSeconds - 0.1));
        Directory.CreateDirectory(previewDir);
        // A fresh id per render keeps overlapping renders on separate files, and the finally block
        // deletes only this render's files.
        var id = Guid.NewGuid().ToString("N")[..8];
        var png = Path.Combine(previewDir, $"preview-{id}.png");
        var vf = new List<string>();
        var target = ExportVideoPlan.TargetSize(playResX, playResY, style.Resolution);
        // Scaling is added only when the target differs from the source, and it comes before the
        // subtitle filter.
        if (target != (playResX, playResY)) vf.Add(string.Create(CultureInfo.InvariantCulture, $"scale={target.Width}:{target.Height}"));
        try
        {
            if (style.Enabled && line is not null && Font is { } face)
            {
                var ass = Path.Combine(previewDir, $"preview-{id}.ass");
                // One cue from 0 to 3600 s shows the line on whatever frame is grabbed.
                await File.WriteAllTextAsync(ass, SubtitleAssBuilder.Build([new AssCue(0, 3600, line.Text)], playResX, playResY, style, face), cts.Token);
                // -ss before -i seeks the input. setpts resets the grabbed frame to time zero,
                // inside the cue.
                vf.Add("setpts=PTS-STARTPTS," + NarrationMixer.SubtitlesFilter(ass));
            }
            // One frame is written to the PNG; -vf is passed only when there is at least one
            // filter.
            string[] args =
            [
                "-hide_banner", "-v", "error", "-y", "-ss", at.ToString("0.###", CultureInfo.InvariantCulture), "-i", video.Path,
                "-frames:v", "1", .. vf.Count > 0 ? (string[])["-vf", string.Join(",", vf)] : [], png,
            ];
            var r = await ProcessRunner.RunAsync(ffmpeg.FfmpegExe, args, ct: cts.Token, timeout: TimeSpan.FromSeconds(30));
            // A render superseded while ffmpeg ran leaves Preview untouched.
            if (cts.IsCancellationRequested) return;
            if (r.ExitCode != 0 || !File.Exists(png))
            {
                AppLog.Warn("export", "preview failed: " + string.Join(" | ", r.StdErrLines.TakeLast(3)));
                return;
            }
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad; // read now, so the file is not held open
            image.UriSource = new Uri(png);
            image.EndInit();
            // A frozen image can be read from any thread.
            image.Freeze();
            Preview = image;
        }
        finally
        {
            foreach (var file in Directory.EnumerateFiles(previewDir, $"preview-{id}.*"))
                File.Delete(file); // the image is in memory; each render, shown or not, leaves nothing behind
        }
    }

    /// <summary>How big the export comes to: the source rate when the picture is copied, else a few
    /// sample encodes find the step (kept as <see cref="CurrentChoice"/>).</summary>
    private async Task EstimateAsync()
    {
        estimateCts?.Cancel();
        var cts = estimateCts = new CancellationTokenSource();
        var style = Style;
        // Cleared first, so a stale encoder step is not offered while this run is working or after
        // it fails.
        CurrentChoice = null;
        // When the picture is copied, no encoding happens, and the size comes from the source
        // bitrate and duration.
        if (ExportVideoPlan.CopiesVideo(style.Enabled, playResX, playResY, style.Resolution))
        {
            SizeEstimate = Loc.Lf("预计大小：约 {0}（画面直接复制）",
                ExportVideoPlan.FormatBytes(ExportVideoPlan.EstimateBytes(video.DurationSeconds, ExportVideoPlan.SourceVideoBitRate(video))));
            IsEstimating = false; // an estimate this one cancelled left it on
            return;
        }
        IsEstimating = true;
        SizeEstimate = Loc.L("正在估算大小…");
        try
        {
            // The encoder is picked, then ChooseAsync runs sample encodes to find the step and
            // bitrate for this quality and size.
            var encoder = await SubtitleBurn.PickEncoderAsync(ffmpeg, cts.Token);
            var target = ExportVideoPlan.TargetSize(playResX, playResY, style.Resolution);
            var choice = await ExportVideoPlan.ChooseAsync(ffmpeg, video, encoder, style.Quality, (playResX, playResY), target,
                previewDir, cts.Token);
            // A newer estimate took over; its own result will be shown.
            if (cts.IsCancellationRequested) return;
            CurrentChoice = choice;
            // A null bitrate means the samples gave no figure, and the export settles quality
            // itself.
            SizeEstimate = choice.BitRate is { } rate
                ? Loc.Lf("预计大小：约 {0}", ExportVideoPlan.FormatBytes(ExportVideoPlan.EstimateBytes(video.DurationSeconds, rate)))
                : Loc.L("估算不出大小，导出时再定画质。");
        }
        catch (OperationCanceledException) { }
        catch (NarrationException e)
        {
            // The exception's message becomes the estimate text.
            SizeEstimate = e.Message;
        }
        finally
        {
            // Only a run that was not superseded clears the flag; a cancelled run leaves it to the
            // run that replaced it.
            if (!cts.IsCancellationRequested) IsEstimating = false;
        }
    }

    /// <summary>Called when the dialog closes: stops the preview and the estimate.</summary>
    public void Stop()
    {
        // Cancelling marks any running preview or estimate as superseded, so neither updates the
        // view after the dialog closes.
        previewCts?.Cancel();
        estimateCts?.Cancel();
    }
}
