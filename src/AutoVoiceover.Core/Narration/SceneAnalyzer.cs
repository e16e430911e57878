/*
 * Turns a video into a scene fact sheet by cutting its timeline into chunks and asking the vision
 * provider about each chunk. For each chunk, AnalyzeAsync builds a prompt and a hash key, then
 * reuses a chunk cache file whose key and model match. Otherwise it cuts a downscaled clip with
 * ffmpeg, sends it with the prompt, parses the JSON reply into scene blocks and kept speech ids,
 * and saves that chunk's cache. At most two chunks call the provider at once, and the first hard
 * failure makes the queued ones skip, ending in a partial exception. On full success, the blocks
 * are stitched on the video clock, speech keep flags are set, and the sheet is written to a
 * per-provider file that LoadCache reads back.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using AutoVoiceover.Core.Diagnostics;
using AutoVoiceover.Core.Ffmpeg;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.Narration;

/// <summary>
/// The "eye" of the pipeline: cheap low-fps downscaled segments of the video go to
/// the active <see cref="ISceneVision"/>, which answers in a structured fact sheet (scene blocks
/// with importance, speech keep/skip verdicts).
/// Long videos are cut into fixed chunks analysed concurrently; each chunk's sheet is cached so a
/// stop midway (quota, network) resumes where it left off.
/// </summary>
public sealed partial class SceneAnalyzer
{
    /// <summary>
    /// The provider's Id chooses the cache file names and goes into every chunk key.
    /// </summary>
    private readonly ISceneVision vision;
    private readonly FfmpegPaths ffmpeg;
    /// <summary>
    /// With 60 s chunks and a 15 s minimum tail, a 130 s video plans (0,60),(60,130) instead of
    /// leaving a 10 s third chunk.
    /// </summary>
    public const double ChunkSeconds = 60;
    public const double MinTailSeconds = 15;
    /// <summary>
    /// Sent to the provider and written into each prompt, chunk key and sheet, so changing it
    /// invalidates every cache.
    /// </summary>
    public const double FramesPerSecond = 0.5;
    /// <summary>
    /// Bounds concurrent provider calls through a semaphore; cache hits never take the gate.
    /// </summary>
    public const int MaxParallel = 2;
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(300);

    public SceneAnalyzer(ISceneVision vision, FfmpegPaths ffmpeg)
    {
        this.vision = vision;
        this.ffmpeg = ffmpeg;
        // Defaults to the provider's model; an init value overrides it, and both cache checks
        // compare it.
        Model = vision.DefaultModel;
    }

    /// <summary>Qwen-VL over DashScope, for callers that hold only a client.</summary>
    public SceneAnalyzer(DashScopeClient client, FfmpegPaths ffmpeg) : this(new QwenVision(client), ffmpeg) { }

    public string Model { get; init; }

    public static string CachePath(string workDir) => Path.Combine(workDir, "scenes.json");

    /// <summary>Per-provider cache file — a validation run must not clobber the working provider's cache.</summary>
    private string SheetPath(string workDir) => vision.Id == "qwen" ? CachePath(workDir) : Path.Combine(workDir, "scenes-" + vision.Id + ".json");

    /// <summary>Chunk caches are per-provider too (other providers' returned labels key differently).</summary>
    private string ChunkDir(string workDir) => vision.Id == "qwen" ? ChunkCacheDir(workDir) : ChunkCacheDir(workDir) + "-" + vision.Id;

    /// <summary>
    /// Returns null, meaning re-analyze, unless the stored sheet is version 1 and matches the
    /// fingerprint, model and frame rate; an unreadable file is logged and also yields null.
    /// </summary>
    public SceneSheet? LoadCache(string workDir, string fingerprint)
    {
        try
        {
            var path = SheetPath(workDir);
            if (!File.Exists(path)) return null;
            var sheet = JsonSerializer.Deserialize<SceneSheet>(File.ReadAllText(path), NarrationJson.Options);
            // The frame rate is a double, so it is compared within a tolerance rather than
            // exactly.
            return sheet is { Version: 1 } && sheet.Fingerprint == fingerprint && sheet.Model == Model && Math.Abs(sheet.FramesPerSecond - FramesPerSecond) < 1e-6 ? sheet : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Diag.Warn("scenes", "cache unreadable: " + ex.Message);
            return null;
        }
    }

    /// <summary>Split [0,duration) into 60 s chunks, folding a tiny tail into the previous one.</summary>
    public static IReadOnlyList<(double Start, double End)> PlanChunks(double duration)
    {
        var chunks = new List<(double Start, double End)>();
        // The 0.05 s slack keeps a hair-thin final chunk from being planned: 120.03 s gives
        // (0,60),(60,120). A duration of 0.05 s or less gives no chunks.
        for (double t = 0; t < duration - 0.05; t += ChunkSeconds)
            chunks.Add((t, Math.Min(t + ChunkSeconds, duration)));
        // A lone chunk is kept however short, so 10 s gives (0,10).
        if (chunks.Count >= 2 && chunks[^1].End - chunks[^1].Start < MinTailSeconds)
        {
            var tail = chunks[^1];
            chunks.RemoveAt(chunks.Count - 1);
            chunks[^1] = (chunks[^1].Start, tail.End);
        }
        return chunks;
    }

    public static string ChunkCacheDir(string workDir) => Path.Combine(workDir, "scene-chunks");

    public async Task<SceneSheet> AnalyzeAsync(
        string videoPath, double duration, string fingerprint,
        IReadOnlyList<SpeechSegment> speech, string workDir,
        IProgress<Progress>? progress, CancellationToken ct)
    {
        var chunks = PlanChunks(duration);
        var tmpDir = Path.Combine(workDir, "chunks");
        Directory.CreateDirectory(tmpDir);
        Directory.CreateDirectory(ChunkDir(workDir));
        // done counts finished chunks, cached ones included; stopped is an int so Interlocked and
        // Volatile can use it.
        int done = 0; int stopped = 0;
        Exception? failure = null;
        progress?.Report(new Progress(0, chunks.Count));

        // Chunk boundaries and prompts are canonical so a resumed run builds
        // byte-identical prompts and can reuse per-chunk caches.
        using var gate = new SemaphoreSlim(MaxParallel);
        // Task.WhenAll returns results in chunk order, so results[i] belongs to chunk i.
        var results = await Task.WhenAll(chunks.Select(async (c, i) =>
        {
            var job = PrepareChunk(vision.Id, i, chunks.Count, c.Start, c.End, fingerprint, speech);
            var cachePath = Path.Combine(ChunkDir(workDir), $"chunk_{i:000}.json");
            // A cache hit returns before the gate, so resumed chunks cost no provider call and do
            // not wait on slots.
            var cached = LoadChunk(cachePath, job.Key);
            if (cached is not null)
            {
                progress?.Report(new Progress(Interlocked.Increment(ref done), chunks.Count));
                return (ChunkResult?)cached;
            }
            // Cancellation while waiting throws out of the lambda and through WhenAll; it is not
            // counted as a chunk failure.
            await gate.WaitAsync(ct);
            try
            {
                // After one chunk fails hard, the rest stop (no more quota burn, no minutes of waiting).
                if (Volatile.Read(ref stopped) != 0) return null;
                ChunkResult r;
                try { r = await AnalyzeChunkWithRetryAsync(videoPath, job, tmpDir, ct); }
                catch (Exception ex) when (ex is DashScopeException or NarrationException or JsonException)
                {
                    Interlocked.Exchange(ref stopped, 1);
                    // Only the first failure is kept as the inner exception.
                    Interlocked.CompareExchange(ref failure, ex, null);
                    return null;
                }
                // Saved before progress is reported, so a later stop or crash still keeps this
                // chunk.
                SaveChunk(cachePath, job.Key, r);
                progress?.Report(new Progress(Interlocked.Increment(ref done), chunks.Count));
                return r;
            }
            finally { gate.Release(); }
        }));

        // Nulls come only from the stopped path, which always sets failure, so past this check
        // every result is non-null.
        if (failure is not null)
        {
            var kept = results.Count(r => r is not null);
            Diag.Warn("scenes", $"stopped: {kept}/{chunks.Count} chunks kept in {ChunkDir(workDir)}");
            // kept counts chunks with results in this run, cache hits included.
            throw new NarrationPartialException(kept, chunks.Count, failure);
        }
        var parsed = results.Select(r => r!).ToList();
        var blocks = Stitch(parsed.Select(p => p.Blocks).ToList(), duration);
        // Keep ids are indices into the full speech list, because the prompts number speech by
        // that index.
        var keepIds = parsed.SelectMany(p => p.KeepSpeech).ToHashSet();
        var anyVerdict = parsed.Any(p => p.HadVerdict);
        // If no chunk produced a verdict, all speech is kept. Otherwise, only ids some chunk
        // listed are kept.
        var speechOut = speech.Select((s, i) => s with { Keep = !anyVerdict || keepIds.Contains(i) }).ToList();

        var sheet = new SceneSheet
        {
            Fingerprint = fingerprint,
            DurationSeconds = duration,
            Blocks = blocks,
            Speech = speechOut,
            Model = Model,
            FramesPerSecond = FramesPerSecond,
        };
        // The sheet is written only after every chunk succeeded; the chunk caches stay, and temp
        // clip cleanup errors are ignored.
        File.WriteAllText(SheetPath(workDir), JsonSerializer.Serialize(sheet, NarrationJson.Options));
        try { Directory.Delete(tmpDir, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        Diag.Info("scenes", $"analyzed {Path.GetFileName(videoPath)}: {blocks.Count} blocks, {chunks.Count} chunks, speech keep {speechOut.Count(s => s.Keep)}/{speechOut.Count}");
        return sheet;
    }

    /// <summary>The chunk's speech plus its content-addressed cache key. The key covers
    /// the vision provider, the exact video bytes (<paramref name="fingerprint"/>), the frame rate,
    /// the chunk boundaries and the prompt text — anything else that stays unchanged is safe to reuse.</summary>
    private static ChunkJob PrepareChunk(string visionId, int index, int total, double start, double end,
        string fingerprint, IReadOnlyList<SpeechSegment> speech)
    {
        // Qwen keys carry no provider prefix; other providers prefix their id, so their keys never
        // collide with Qwen's.
        var providerTag = visionId == "qwen" ? "" : visionId + "\n";
        var len = end - start;
        // Speech overlapping [start,end) is kept with its global index; times become chunk-local
        // and clipped, e.g. segment 55–63 s in chunk 60–120 becomes 0–3.
        var overlap = speech.Select((s, i) => (i, s)).Where(x => x.s.End > start && x.s.Start < end).ToList();
        var prompt = BuildPrompt(index, total, len,
            overlap.Select(x => (x.i, Math.Max(0, x.s.Start - start), Math.Min(len, x.s.End - start), x.s.Text)).ToList());
        // Formatting is culture-invariant so the same inputs hash identically on any machine; the
        // key is the first 24 hex characters of SHA-256, lowercased.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                string.Create(CultureInfo.InvariantCulture, $"{providerTag}1\n{fingerprint}\n{start:0.###}-{end:0.###}\n{FramesPerSecond}\n{prompt}"))))
            [..24].ToLowerInvariant();
        // SpeechIds later filters the model's keep list down to this chunk's own speech.
        return new ChunkJob(index, total, start, end, prompt, overlap.Select(x => x.i).ToHashSet(), key);
    }

    /// <summary>The chunk's verdicts, or null when there is no current cache (missing, corrupt, a stale key, or another model's).</summary>
    private ChunkResult? LoadChunk(string path, string key)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var c = JsonSerializer.Deserialize<ChunkCache>(File.ReadAllText(path), NarrationJson.Options);
            // A matching key with a different Model still misses, so switching models re-analyzes.
            return c is not null && c.Key == key && c.Model == Model ? new ChunkResult(c.Blocks, c.KeepSpeech, c.HadVerdict) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Diag.Warn("scenes", "chunk cache unreadable " + Path.GetFileName(path) + ": " + ex.Message);
            return null;
        }
    }

    private void SaveChunk(string path, string key, ChunkResult r)
    {
        // Writing to a temp file and then moving it means an interrupted write never leaves a
        // truncated file under the cache name.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(new ChunkCache(key, Model, r.Blocks, r.KeepSpeech, r.HadVerdict), NarrationJson.Options));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>One chunk: cut → describe → parse.</summary>
    private async Task<ChunkResult> AnalyzeChunkAsync(string videoPath, ChunkJob job, string tmpDir, CancellationToken ct)
    {
        var len = job.End - job.Start;
        var clip = Path.Combine(tmpDir, $"chunk_{job.Index:000}.mp4");
        await CutChunkAsync(videoPath, job.Start, len, clip, ct);
        // The provider sees chunk-local times; the blocks are shifted by the chunk start
        // afterwards.
        var (blocksLocal, keep, hadVerdict) = Parse(
            await vision.DescribeAsync(Model, clip, len, FramesPerSecond, job.Prompt, CallTimeout, ct), len);
        var blocks = blocksLocal.Select(b => b with { Start = b.Start + job.Start, End = b.End + job.Start }).ToList();
        // A chunk with no overlapping speech counts as having a verdict even if the reply lacks
        // keep_speech.
        return new ChunkResult(blocks, keep.Where(job.SpeechIds.Contains).ToList(), hadVerdict || job.SpeechIds.Count == 0);
    }

    private async Task CutChunkAsync(string videoPath, double start, double len, string output, CancellationToken ct)
    {
        // Seeking before -i starts the cut at start; audio, subtitle and data streams are dropped.
        // Frames are resampled to 1 fps, and the long side is scaled to 480 with an even
        // auto-sized short side. The result is encoded at 400k.
        string[] args =
        [
            "-hide_banner", "-loglevel", "error", "-y",
            "-ss", start.ToString("0.###", CultureInfo.InvariantCulture),
            "-t", len.ToString("0.###", CultureInfo.InvariantCulture),
            "-i", videoPath,
            "-an", "-sn", "-dn",
            "-vf", "fps=1,scale='if(gt(iw,ih),480,-2)':'if(gt(iw,ih),-2,480)'",
            "-c:v", "libopenh264", "-b:v", "400k", "-pix_fmt", "yuv420p",
            output,
        ];
        var result = await ProcessRunner.RunAsync(ffmpeg.FfmpegExe, args, ct: ct, timeout: TimeSpan.FromMinutes(5));
        // Checked after the run so that a cancelled ffmpeg surfaces as cancellation rather than as
        // the failure below.
        ct.ThrowIfCancellationRequested();
        if (result.ExitCode != 0 || !File.Exists(output))
            throw new NarrationException(Loc.L("准备视频片段失败（ffmpeg）。"), string.Join("\n", result.StdErrLines.TakeLast(20)));
    }

    /// <summary>
    /// Output depends only on the arguments, with fixed number formats, so a resumed run rebuilds a
    /// byte-identical prompt and the same chunk key. At 0.5 fps the prompt states one frame every 2
    /// s.
    /// </summary>
    internal static string BuildPrompt(int index, int total, double len, IReadOnlyList<(int Id, double S, double E, string Text)> speech)
    {
        var sb = new StringBuilder();
        sb.AppendLine(CultureInfo.InvariantCulture, $"你在为一段视频整理「画面事实表」，之后会有人只根据这份表来写解说旁白，所以表里的事实必须准确。这是整段视频的第 {index + 1}/{total} 段，时长 {len:0.#} 秒，时间从 0 秒算起（按每 {1 / FramesPerSecond:0.#} 秒一帧采样）。");
        sb.AppendLine("要求：");
        sb.AppendLine("1. 按画面内容切成连续的场景块，块与块首尾相接、覆盖整段，每块 3～12 秒；同一个画面信息点放在同一块里。");
        sb.AppendLine("2. 每块给出：");
        sb.AppendLine("   start / end：秒，保留一位小数，递增不重叠；");
        sb.AppendLine("   scene：客观描述这一块的画面（有什么、谁在做什么、什么环境），不写感受；");
        sb.AppendLine("   visible_text：画面上能看清的文字原文（招牌、路牌、站名、价格、屏幕字幕、门票等），看不清就不写，没有就给空数组；");
        sb.AppendLine("   entities：这一块里出现的具体地名、店名、物品名（用中文写）；");
        sb.AppendLine("   importance：0～100 整数。90～100：地名 / 站名 / 景点首次出现、价格或门票、关键动作转折（到达、进门、换乘、开始、结束）；70～89：有辨识度的具体事物（特色食物、招牌、代表性建筑、规则提示）；40～69：一般场景、过渡；0～39：纯气氛、空镜、重复画面；");
        sb.AppendLine("   tags：从 [\"地名\",\"价格\",\"动作转折\",\"食物\",\"建筑\",\"规则\",\"人物\",\"过渡\",\"气氛\"] 里选 1～3 个；");
        sb.AppendLine("   background：与画面相符、但画面本身讲不出的常识或背景（这是什么地方、有什么讲究），不确定就给空字符串；禁止编造人名和具体数字；");
        sb.AppendLine("   tone：如果给这一块配解说，最合适的语气，只能是 neutral / calm / happy / excited / curious / sighs / laughs / whisper 之一。例：终于到达目的地 = calm 或 sighs；发现意外的好东西 = excited；轻快赶路、换乘 = happy；看到奇怪有趣的东西 = curious；安静的室内或寺院 = whisper；有点狼狈好笑的场面 = laughs；一般叙述 = neutral。");
        sb.AppendLine("3. 原片人声（语音识别结果，时间同样从本段 0 秒算起，识别可能有错字）：");
        if (speech.Count == 0) sb.AppendLine("   （本段没有识别到人声）");
        // Each speech line shows its global id and chunk-local times to one decimal, matching the
        // ids expected back in keep_speech.
        foreach (var (id, s, e, t) in speech)
            sb.AppendLine(CultureInfo.InvariantCulture, $"   #{id} [{s:0.0}-{e:0.0}] {t}");
        sb.AppendLine("   判断哪些是有意义、应该保留给观众听的原声（拍摄者或人物说话、感叹、对白、讲解），把编号放进 keep_speech；背景广播、路人杂音、识别出来的乱码不要放。");
        sb.AppendLine("4. 只输出一个 JSON 对象，不要任何其他文字，格式：");
        sb.AppendLine("{\"blocks\":[{\"start\":0.0,\"end\":6.0,\"scene\":\"……\",\"visible_text\":[],\"entities\":[],\"importance\":60,\"tags\":[\"过渡\"],\"background\":\"\",\"tone\":\"neutral\"}],\"keep_speech\":[]}");
        return sb.ToString();
    }

    /// <summary>
    /// Times are clamped to [0,len], and blocks under 0.5 s are dropped. The rest are sorted, each
    /// one is cut at the next one's start, and slivers are dropped again. For example, (0,6),(5,10)
    /// becomes (0,5),(5,10). A missing blocks array throws JsonException, which AnalyzeAsync treats
    /// as a hard failure.
    /// </summary>
    internal static (List<SceneBlock> Blocks, List<int> KeepSpeech, bool HadVerdict) Parse(string content, double len)
    {
        var node = DashScopeClient.ExtractJson(content);
        if (node["blocks"] is not JsonArray arr) throw new JsonException("no blocks");
        var blocks = new List<SceneBlock>();
        foreach (var item in arr)
        {
            if (item is not JsonObject o) continue;
            var start = Math.Clamp(Num(o["start"]), 0, len);
            var end = Math.Clamp(Num(o["end"]), 0, len);
            if (end - start < 0.5) continue;
            blocks.Add(new SceneBlock
            {
                Start = start,
                End = end,
                Scene = Str(o["scene"]),
                VisibleText = Strs(o["visible_text"]),
                Entities = Strs(o["entities"]),
                Importance = (int)Math.Clamp(Num(o["importance"]), 0, 100),
                Tags = Strs(o["tags"]),
                Background = Str(o["background"]),
                Tone = NarrationTones.Parse(Str(o["tone"])),
            });
        }
        blocks.Sort((a, b) => a.Start.CompareTo(b.Start));
        for (var i = 0; i + 1 < blocks.Count; i++) // resolve overlaps left by the model
            if (blocks[i].End > blocks[i + 1].Start) blocks[i] = blocks[i] with { End = blocks[i + 1].Start };
        blocks.RemoveAll(b => b.End - b.Start < 0.5);

        var keepArr = node["keep_speech"] as JsonArray;
        // Ids are rounded numbers or numeric strings; a non-numeric entry becomes 0.
        var keep = keepArr?.Select(n => (int)Math.Round(Num(n))).ToList() ?? [];
        // An empty keep_speech array still counts as a verdict: none kept.
        return (blocks, keep, keepArr is not null);
    }

    /// <summary>Chunk blocks (already on the video clock) are merged; any overlap gets the earlier block shortened.</summary>
    internal static List<SceneBlock> Stitch(IReadOnlyList<List<SceneBlock>> parts, double duration)
    {
        // Same trimming as Parse, now across chunk borders; a block spilling into the next chunk's
        // first block is cut at that block's start.
        var all = parts.SelectMany(p => p).OrderBy(b => b.Start).ToList();
        for (var i = 0; i + 1 < all.Count; i++)
            if (all[i].End > all[i + 1].Start) all[i] = all[i] with { End = all[i + 1].Start };
        // Last guard: clip to the video duration and drop slivers.
        return all.Select(b => b with { End = Math.Min(b.End, duration) }).Where(b => b.End - b.Start >= 0.5).ToList();
    }

    private static double Num(JsonNode? n)
    {
        // Accepts JSON numbers and invariant-culture numeric strings; anything else reads as 0.
        if (n is not JsonValue v) return 0;
        if (v.TryGetValue<double>(out var d)) return d;
        return v.TryGetValue<string>(out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
    }

    /// <summary>
    /// Non-string values read as an empty string; strings are trimmed.
    /// </summary>
    private static string Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s.Trim() : "";

    /// <summary>
    /// An array yields its trimmed, non-empty, distinct strings; a lone non-empty string becomes a
    /// one-item list.
    /// </summary>
    private static IReadOnlyList<string> Strs(JsonNode? n) => n is JsonArray a
        ? a.Select(Str).Where(s => s.Length > 0).Distinct().ToList()
        : (Str(n) is { Length: > 0 } single ? [single] : []);

    /// <summary>Done of Total chunk analyses (0/Total at the first report).</summary>
    public sealed record Progress(int Done, int Total);

    /// <summary>What one chunk contributed. HadVerdict = the chunk response had a keep_speech array.</summary>
    internal sealed record ChunkResult(List<SceneBlock> Blocks, List<int> KeepSpeech, bool HadVerdict);

    /// <summary>One chunk's canonical analysis inputs: where it sits, the exact prompt, the speech it
    /// covers, and the content-addressed key that says whether a cached answer is still about
    /// <i>this</i> video (provider + file bytes + fps + boundaries + prompt).</summary>
    private sealed record ChunkJob(int Index, int Total, double Start, double End, string Prompt, HashSet<int> SpeechIds, string Key);

    /// <summary>One chunk's cache file: durable completion plus the exact verdict parsed from
    /// the provider's response.</summary>
    internal sealed record ChunkCache(string Key, string Model, List<SceneBlock> Blocks, List<int> KeepSpeech, bool HadVerdict);
}
