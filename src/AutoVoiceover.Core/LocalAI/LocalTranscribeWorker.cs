/*
 * Runs one transcription job as a subprocess and reports back as one JSON line per message. It
 * reads the job description from a JSON file and the audio as raw float32 samples, then hands both
 * to the engine picked by name. Every message goes through one locked channel, ending with "done"
 * and exit code 0, or with "error" and exit code 2.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AutoVoiceover.Core.LocalAI;

/// <summary>Line protocol between the app and the --localai-worker subprocess: one JSON
/// object per stdout line.</summary>
public sealed record WorkerMessage
{
    /// <summary>
    /// These camelCase options are also used to read the job file, so the job JSON uses the same
    /// property naming.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public required string Type { get; init; }
    /// <summary>
    /// Null fields are left out when writing, so each message type carries only the fields it sets.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Runtime { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? Value { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? Start { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double? End { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Text { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Language { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Message { get; init; }

    public string Serialize() => JsonSerializer.Serialize(this, Json);

    /// <summary>null for a line that is not protocol JSON.</summary>
    public static WorkerMessage? Parse(string line)
    {
        // Malformed input returns null instead of throwing, so a stray non-protocol line can be
        // told apart from a message.
        try
        {
            return JsonSerializer.Deserialize<WorkerMessage>(line, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>The --localai-worker body. The audio is handed over as raw float32 samples;
/// the engine stages non-ASCII model paths through <see cref="AsciiPath"/>.</summary>
public static class LocalTranscribeWorker
{
    public const string Argument = "--localai-worker";

    public static int Run(string jobFile, TextWriter output, TextWriter diagnostics)
    {
        var channel = new LineChannel(output);
        try
        {
            var job = JsonSerializer.Deserialize<TranscribeJob>(File.ReadAllText(jobFile), WorkerMessage.Json)
                      ?? throw new InvalidDataException("empty job");
            var samples = ReadSamples(job.AudioPath);
            // The duration assumes 16000 samples per second, so 480000 samples print as 30.0s.
            diagnostics.WriteLine($"job: engine={job.Engine} model={Path.GetFileName(job.ModelPath)} " +
                                  $"lang={job.Language} audio={samples.Length / 16000.0:0.0}s");

            var total = System.Diagnostics.Stopwatch.StartNew();
            string? detected;
            switch (job.Engine)
            {
                case SenseVoiceEngine.Name:
                    detected = SenseVoiceEngine.Run(job, samples, channel.Send, diagnostics);
                    break;
                default:
                    throw new InvalidDataException("unknown engine " + job.Engine);
            }
            diagnostics.WriteLine($"done in {total.Elapsed.TotalSeconds:0.0}s, language={detected}");
            // The detected language may be null, for example after an auto-detect run where no
            // segment named one.
            channel.Send(new WorkerMessage { Type = "done", Language = detected });
            return 0;
        }
        catch (Exception error)
        {
            diagnostics.WriteLine("worker failed: " + error);
            channel.Send(new WorkerMessage { Type = "error", Message = error.GetType().Name + ": " + error.Message });
            return 2;
        }
    }

    private static float[] ReadSamples(string path)
    {
        var bytes = File.ReadAllBytes(path);
        // The bytes are reinterpreted as float32 in machine byte order, and a trailing partial
        // sample is dropped, so 10 bytes give 2 samples.
        var samples = new float[bytes.Length / 4];
        Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 4);
        return samples;
    }

    private sealed class LineChannel(TextWriter output)
    {
        public void Send(WorkerMessage message)
        {
            // The lock keeps concurrent sends from interleaving lines, and the flush makes each
            // line visible to the reader at once.
            lock (output)
            {
                output.WriteLine(message.Serialize());
                output.Flush();
            }
        }
    }
}
