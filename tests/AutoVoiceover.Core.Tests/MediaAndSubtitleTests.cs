/*
 * Tests the media probe, the SRT parser and serializer, the subtitle line breaker, the subtitle
 * file writer under concurrent writes, and the punctuation display modes. The probe tests run
 * against short clips that TestKit makes with ffmpeg in a fresh temp directory, so they need
 * ffmpeg installed. The text tests work only on inline strings. The line-breaker tests measure
 * every text element as 10 units, so a box width divided by 10 gives the number of characters that
 * fit on a line.
 */
using AutoVoiceover.Core.Media;
using AutoVoiceover.Core.Subtitles;

namespace AutoVoiceover.Core.Tests;

public class MediaAndSubtitleTests
{
    [Fact]
    public async Task Probe_reads_streams_and_duration_of_a_generated_video()
    {
        // MakeVideo renders a 320x240 test pattern at 10 frames per second with a sine tone, and
        // the asserts below check for those values; the duration check leaves a little slack
        // around the requested 2 s.
        var video = TestKit.MakeVideo(TestKit.TempDir(), seconds: 2);

        var info = await MediaProbe.ProbeAsync(TestKit.Ffmpeg, video);

        Assert.True(info.HasVideo && info.HasAudio);
        Assert.Equal((320, 240), (info.Width, info.Height));
        Assert.InRange(info.DurationSeconds, 1.9, 2.2);
        // A precision of 1 compares the two values after rounding them to one decimal place.
        Assert.Equal(10, info.PrimaryVideo!.FrameRate, 1);
    }

    [Fact]
    public async Task Probe_of_a_missing_or_unreadable_file_throws_a_reason()
    {
        var dir = TestKit.TempDir();
        // The expected text is Chinese because TestKit's module initializer switches the Core's
        // messages to simplified Chinese.
        var missing = await Assert.ThrowsAsync<MediaProbeException>(
            () => MediaProbe.ProbeAsync(TestKit.Ffmpeg, Path.Combine(dir, "none.mp4")));
        Assert.Contains("找不到", missing.Message);

        var junk = Path.Combine(dir, "junk.mp4");
        // Plain text saved under an .mp4 name must fail with a recognisable reason and a non-empty
        // detail.
        File.WriteAllText(junk, "not a video");
        var bad = await Assert.ThrowsAsync<MediaProbeException>(() => MediaProbe.ProbeAsync(TestKit.Ffmpeg, junk));
        Assert.Contains("无法识别", bad.Reason.ToString());
        Assert.False(string.IsNullOrEmpty(bad.Detail));
    }

    [Fact]
    public void Srt_round_trips_and_skips_a_malformed_block()
    {
        // The input has a BOM and CRLF line endings, a second block whose time line can't be
        // parsed, and a third block with no index, extra text after its times and two text lines.
        var text = "\uFEFF1\r\n00:00:01,000 --> 00:00:02,500\r\n第一句\r\n\r\n2\r\n坏的时间行\r\n文字\r\n\r\n00:00:03,000 --> 00:00:04,000 X1:0\r\n第二句\r\n第二行";

        var cues = SrtParser.Parse(text);

        // Only the two valid blocks come back, and the two-line text is joined with a bare \n.
        Assert.Equal([new SrtCue(1, 2.5, "第一句"), new SrtCue(3, 4, "第二句\n第二行")], cues);
        // The serialized output with the set {1} contains a line reading 200 (checked below), yet
        // parsing it back gives cues equal to the originals.
        var again = SrtParser.Parse(SrtParser.Serialize(cues, new HashSet<int> { 1 }));
        Assert.Equal(cues, again);
        Assert.Contains("\n200\n", SrtParser.Serialize(cues, new HashSet<int> { 1 }));
    }

    [Fact]
    public void Srt_without_any_cue_throws_with_the_skipped_blocks()
    {
        // The one block has no time line, so no cue survives; the exception's detail carries the
        // skipped block.
        var ex = Assert.Throws<SrtParseException>(() => SrtParser.Parse("1\nno time here\ntext"));
        Assert.Equal(SrtParser.EmptyMessage, ex.Message);
        Assert.Contains("no time here", ex.Detail);
        // Input that holds only whitespace also counts as having no cue.
        Assert.Throws<SrtParseException>(() => SrtParser.Parse("  \n "));
    }

    /// <summary>
    /// Every text element counts 10 units, so a width of 40 holds four characters.
    /// </summary>
    private static double Measure(string s) => CueText.Elements(s).Count * 10;

    [Fact]
    public void Line_breaker_wraps_by_width_and_keeps_punctuation_off_a_line_start()
    {
        // Seven characters in a four-character box split 4 + 3.
        Assert.Equal(["今天我们", "去看海"], SubtitleLineBreaker.Wrap("今天我们去看海", 40, Measure));
        // "，" may not start a line: the last character comes down with it.
        Assert.Equal(["今天我", "们，去看", "海"], SubtitleLineBreaker.Wrap("今天我们，去看海", 40, Measure));
        // An opening bracket may not end a line.
        Assert.Equal(["一二", "（三", "四）"], SubtitleLineBreaker.Wrap("一二（三四）", 30, Measure));
        // Latin words stay whole; a word wider than the box is split.
        Assert.Equal(["hello", "world"], SubtitleLineBreaker.Wrap("hello world", 60, Measure));
        // A single word of six characters is wider than the box, so it is split 4 + 2.
        Assert.Equal(["abcd", "ef"], SubtitleLineBreaker.Wrap("abcdef", 40, Measure));
        // The long word starts a new line rather than continuing after "ab", and is then split.
        Assert.Equal(["ab", "abcd", "ef"], SubtitleLineBreaker.Wrap("ab abcdef", 40, Measure));
        // WrapAll keeps the existing \n as a hard break and wraps each line on its own.
        Assert.Equal(["甲", "乙"], SubtitleLineBreaker.WrapAll("甲\n乙", 100, Measure));
    }

    [Fact]
    public void Subtitle_files_written_at_once_to_one_path_each_get_their_own_name()
    {
        // Every writer asks for the same path.
        var requested = Path.Combine(TestKit.TempDir(), "a.srt");
        // Eight strings of 1 MiB, each a different repeated letter, so every file's content shows
        // which writer made it.
        var texts = Enumerable.Range(0, 8).Select(i => new string((char)('a' + i), 1 << 20)).ToArray();
        // The barrier releases all eight writers together. LongRunning gives each task its own
        // thread, so all eight can wait in the barrier at once without waiting for pool threads.
        using var start = new Barrier(texts.Length);
        var written = Task.WhenAll(texts.Select(text => Task.Factory.StartNew(() =>
        {
            start.SignalAndWait();
            return SubtitleFileWriter.Write(requested, text);
        }, TaskCreationOptions.LongRunning))).GetAwaiter().GetResult();

        // Each writer must get back a path that no other writer got.
        Assert.Equal(texts.Length, written.Distinct().Count());
        // WhenAll keeps task order, so each returned file must hold exactly the text of the writer
        // that returned it.
        Assert.Equal(texts, written.Select(File.ReadAllText));
    }

    [Fact]
    public void Punctuation_display_spaces_or_strips()
    {
        var cue = new SubtitleCue(0, 1, "你好，世界！", "Hello, world!");
        // Each mark becomes a space, and the trailing "！" leaves no trailing space.
        Assert.Equal("你好 世界", SubtitleExportModes.DisplayText(cue, SubtitleExportMode.OriginalOnly, PunctuationDisplay.SpacesInstead));
        // HideAll drops the marks in both languages; Bilingual puts the original line above the
        // translation.
        Assert.Equal("你好世界\nHello world", SubtitleExportModes.DisplayText(cue, SubtitleExportMode.Bilingual, PunctuationDisplay.HideAll));
        // With no punctuation argument, the marks are kept, and the translation comes first.
        Assert.Equal("Hello, world!\n你好，世界！", SubtitleExportModes.DisplayText(cue, SubtitleExportMode.BilingualTranslatedFirst));
    }
}
