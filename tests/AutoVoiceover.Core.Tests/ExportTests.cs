/*
 * Runs the export path against a real ffmpeg and checks the results with MediaProbe or ffprobe.
 * NarrationMixer.ExportAsync mixes voiced lines over a generated test video, and it can also
 * re-encode the picture with ASS subtitles burned in. SubtitleAssBuilder builds that ASS text from
 * a SubtitleStyle and a loaded font. Each test creates its inputs in a fresh temp folder through
 * TestKit. The remaining tests cover ASS wrapping and escaping, rotation-aware display size, and
 * SubtitleStyleStore's normalize-and-fall-back behaviour.
 */
using AutoVoiceover.Core.Ffmpeg;
using AutoVoiceover.Core.Media;
using AutoVoiceover.Core.Narration;
using AutoVoiceover.Core.Subtitles;

namespace AutoVoiceover.Core.Tests;

public class ExportTests
{
    private const string FontPath = "/usr/share/fonts/opentype/noto/NotoSansCJK-Regular.ttc";
    /// <summary>
    /// Lazy, so the font is parsed once, by the first test that measures text, and tests that never
    /// build ASS don't need the file.
    /// </summary>
    private static readonly Lazy<FontFile> Font = new(() => FontFile.Load(FontPath));

    /// <summary>
    /// Writes one 0.8 s MP3 and returns two lines that both use it, starting at 0.5 s and 2.0 s and
    /// differing in their last argument.
    /// </summary>
    private static List<VoicedLine> Voiced(string dir)
    {
        var clip = Path.Combine(dir, "line.mp3");
        File.WriteAllBytes(clip, TestKit.MakeMp3(0.8));
        return [new VoicedLine(1, 0.5, clip, 0.8, 1.0), new VoicedLine(2, 2.0, clip, 0.8, 1.15)];
    }

    [Fact]
    public async Task Export_mixes_the_lines_over_the_original_and_copies_the_picture()
    {
        var dir = TestKit.TempDir();
        var video = TestKit.MakeVideo(dir, seconds: 3);
        // The target name comes from the video; the assertions below show clip.mp4 maps to
        // clip_旁白.mp4 in the same folder.
        var output = NarrationMixer.DefaultOutputPath(video);
        var reports = new List<double>();

        await NarrationMixer.ExportAsync(TestKit.Ffmpeg, new NarrationMixer.Request(video, 3, true, Voiced(dir), output),
            Path.Combine(dir, "work"), new SyncProgress<double>(reports.Add), CancellationToken.None);

        Assert.Equal(Path.Combine(dir, "clip_旁白.mp4"), output);
        // After a finished export, the partial-output path that OutputNaming derives for this
        // target must not exist.
        Assert.False(File.Exists(OutputNaming.PartialPathFor(output)));
        var info = await MediaProbe.ProbeAsync(TestKit.Ffmpeg, output);
        // One video and one audio stream, in that order; the picture keeps MakeVideo's default
        // 320x240 and the mixed audio is AAC.
        Assert.Equal(["video", "audio"], info.Streams.Select(s => s.CodecType));
        Assert.Equal((320, 240, "aac"), (info.Width, info.Height, info.AudioStreams.Single().CodecName));
        Assert.InRange(info.DurationSeconds, 2.9, 3.2);
        Assert.Equal(1.0, reports[^1]);
        // Now that clip_旁白.mp4 exists, the default name moves on to the -2 suffix instead of
        // reusing it.
        Assert.Equal(Path.Combine(dir, "clip_旁白-2.mp4"), NarrationMixer.DefaultOutputPath(video));
    }

    [Fact]
    public async Task Export_burns_subtitles_with_the_picked_encoder_and_scales()
    {
        var dir = TestKit.TempDir();
        var video = TestKit.MakeVideo(dir, seconds: 2, size: "640x360");
        // A second call must return the very same instance, so the pick is kept after the first
        // probe.
        var encoder = await SubtitleBurn.PickEncoderAsync(TestKit.Ffmpeg, CancellationToken.None);
        Assert.Same(encoder, await SubtitleBurn.PickEncoderAsync(TestKit.Ffmpeg, CancellationToken.None));
        // Projects live under the user's profile, whose name may hold a quote.
        var ass = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "O'Brien")).FullName, "subtitles.ass");
        File.WriteAllText(ass, SubtitleAssBuilder.Build([new AssCue(0.2, 1.5, "京都站到了")], 640, 360, new SubtitleStyle(), Font.Value));
        var output = Path.Combine(dir, "out.mp4");

        // Setting Video makes the export re-encode with the picked encoder, burn in the ASS file
        // and scale 640x360 down to 320x180.
        await NarrationMixer.ExportAsync(TestKit.Ffmpeg,
            new NarrationMixer.Request(video, 2, true, Voiced(dir), output)
            {
                Video = new VideoEncodeSpec(encoder, encoder.Ceiling(ExportQuality.Small)) { AssPath = ass, Scale = (320, 180) },
            },
            dir, null, CancellationToken.None);

        var info = await MediaProbe.ProbeAsync(TestKit.Ffmpeg, output);
        Assert.Equal((320, 180), (info.Width, info.Height));
        Assert.Equal("h264", info.PrimaryVideo!.CodecName);
        Assert.InRange(info.DurationSeconds, 1.9, 2.2);
        // The mixed audio runs as long as the re-encoded picture.
        var probe = await ProcessRunner.RunAsync("ffprobe", ["-v", "error", "-show_entries", "stream=duration", "-of", "csv=p=0", output]);
        // Parsed with the invariant culture so the decimal point reads the same under any locale;
        // one duration per stream is expected.
        var durations = probe.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(d => double.Parse(d, System.Globalization.CultureInfo.InvariantCulture)).ToList();
        Assert.Equal(2, durations.Count);
        Assert.InRange(durations[1], durations[0] - 0.1, durations[0] + 0.1);
    }

    [Fact]
    public async Task A_failing_ffmpeg_run_throws_its_last_lines_and_leaves_no_file()
    {
        var dir = TestKit.TempDir();
        var video = TestKit.MakeVideo(dir, seconds: 1);
        var output = Path.Combine(dir, "out.mp4");
        // The only line points at a clip that was never written, so the ffmpeg run fails when it
        // opens it.
        var lines = new List<VoicedLine> { new(1, 0, Path.Combine(dir, "missing.mp3"), 1, 1) };

        var ex = await Assert.ThrowsAsync<NarrationException>(() => NarrationMixer.ExportAsync(TestKit.Ffmpeg,
            new NarrationMixer.Request(video, 1, true, lines, output), dir, null, CancellationToken.None));

        Assert.Contains("missing.mp3", ex.Detail);
        Assert.False(File.Exists(output) || File.Exists(OutputNaming.PartialPathFor(output)));
    }

    [Fact]
    public void Ass_wraps_a_long_line_inside_the_box_and_escapes_override_characters()
    {
        var style = new SubtitleStyle { Color = "#FFB000", Outline = false, VerticalPosition = 0.1 };
        var text = "我们沿着鸭川一路往北走，两岸的柳树刚刚发芽，河边坐满了晒太阳聊天的当地人";
        var ass = SubtitleAssBuilder.Build([new AssCue(61.5, 64.25, text), new AssCue(65, 66, @"{\b1}a\Nb")], 1280, 720, style, Font.Value);

        Assert.Contains("PlayResX: 1280\nPlayResY: 720", ass);
        var styleLine = ass.Split('\n').Single(l => l.StartsWith("Style: Default,"));
        var fields = styleLine.Split(',');
        Assert.Equal(Font.Value.FamilyName, fields[1]);
        // ASS colours are &HAABBGGRR, so #FFB000 (red FF, green B0, blue 00) becomes &H0000B0FF
        // with alpha 00.
        Assert.Equal("&H0000B0FF", fields[3]);
        // In the V4+ style order, field 16 is the outline width, 0 because Outline is false. Field
        // 21 is MarginV, 72, which is 0.1 of the 720 play height.
        Assert.Equal(("0", "72"), (fields[16], fields[21]));
        var size = double.Parse(fields[2], System.Globalization.CultureInfo.InvariantCulture);
        // The written size is not the style's number: the default size becomes a rendered size for
        // a 720 px height, then the ASS size giving that em.
        Assert.Equal(Font.Value.AssFontSizeForEm(SubtitleFontMetrics.RenderedFontSize(SubtitleStyle.FontSizeDefault, 720)), size, 2);

        var dialogue = ass.Split('\n').Where(l => l.StartsWith("Dialogue:")).ToList();
        // Times are h:mm:ss.cc, so 61.5 s is written 0:01:01.50 and 64.25 s is written 0:01:04.25.
        Assert.StartsWith("Dialogue: 0,0:01:01.50,0:01:04.25,Default,", dialogue[0]);
        var wrapped = dialogue[0].Split(",,")[^1].Split("\\N");
        Assert.True(wrapped.Length >= 2);
        // Wrapping only inserts breaks: the rows joined back equal the original text.
        Assert.Equal(text, string.Concat(wrapped));
        Assert.All(wrapped, l => Assert.True(Font.Value.MeasurePx(l, size) <= 1280 * SubtitleStyle.BoxWidthFraction));
        // Braces get a backslash in front, and each backslash gets a word joiner (U+2060) after
        // it. So {\b1}a\Nb stays visible text instead of a bold tag and a line break.
        Assert.EndsWith("\\{\\\u2060b1\\}a\\\u2060Nb", dialogue[1]);
    }

    [Fact]
    public async Task Display_size_applies_rotation_and_falls_back_to_the_coded_size()
    {
        var dir = TestKit.TempDir();
        var rotated = Path.Combine(dir, "rotated.mp4");
        TestKit.Run("ffmpeg", ["-v", "error", "-i", TestKit.MakeVideo(dir, seconds: 1, audio: false), "-c", "copy",
            "-metadata:s:v:0", "rotate=90", rotated]);

        // A 90° rotation tag swaps the coded 320x240 into a 240x320 display size; a file that
        // can't be probed keeps the coded size.
        Assert.Equal((240, 320), await SubtitleBurn.DisplaySizeAsync(TestKit.Ffmpeg, rotated, 320, 240, CancellationToken.None));
        Assert.Equal((320, 240), await SubtitleBurn.DisplaySizeAsync(TestKit.Ffmpeg, Path.Combine(dir, "none.mp4"), 320, 240, CancellationToken.None));
    }

    [Fact]
    public void Subtitle_style_is_kept_normalized_and_a_broken_file_loads_the_default()
    {
        var path = Path.Combine(TestKit.TempDir(), "style.json");
        var store = new SubtitleStyleStore(path);
        // Size 500 is above the maximum and the colour is lower case, so normalizing changes both
        // while the resolution stays.
        store.Save(new SubtitleStyle { FontSize = 500, Color = "#abcdef", Resolution = ExportResolution.P720 });

        Assert.Equal(new SubtitleStyle { FontSize = SubtitleStyle.FontSizeMax, Color = "#ABCDEF", Resolution = ExportResolution.P720 }, store.Load());
        // Unparsable JSON makes Load return the default style instead of throwing.
        File.WriteAllText(path, "{ broken");
        Assert.Equal(new SubtitleStyle(), store.Load());
    }
}
