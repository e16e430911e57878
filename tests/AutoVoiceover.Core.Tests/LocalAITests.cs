/*
 * Tests local recognition at two levels. LocalTranscribeWorker runs in process on a job file and
 * writes one JSON message per line. LocalSpeechRecognizer drives a worker process that the test
 * replaces with a shell script. The recognizer checks cover three cases. A worker reporting done
 * with nothing found gives an empty result. A failing worker becomes a NarrationException with its
 * exit code and message. A token cancelled up front stops the call.
 */
using System.Diagnostics;
using System.Text.Json;
using AutoVoiceover.Core.LocalAI;
using AutoVoiceover.Core.Narration;

namespace AutoVoiceover.Core.Tests;

public class LocalAITests
{
    private static string Job(string dir, string engine = SenseVoiceEngine.Name)
    {
        // Two seconds of a tone at 16 kHz, float32 little-endian, as the app extracts it.
        var samples = Enumerable.Range(0, 32000).Select(i => (float)(0.3 * Math.Sin(i * 2 * Math.PI * 220 / 16000))).ToArray();
        var audio = Path.Combine(dir, "audio.f32");
        // Four bytes per float, so 32000 samples make 128000 bytes, copied in the machine's byte
        // order.
        var bytes = new byte[samples.Length * 4];
        Buffer.BlockCopy(samples, 0, bytes, 0, bytes.Length);
        File.WriteAllBytes(audio, bytes);
        var job = new TranscribeJob
        {
            Engine = engine, ModelPath = Path.Combine(dir, "model.onnx"), TokensPath = Path.Combine(dir, "tokens.txt"),
            VadPath = Path.Combine(dir, "vad.onnx"), AudioPath = audio, Language = "zh",
        };
        var path = Path.Combine(dir, "job.json");
        // Serialized with WorkerMessage's JSON options, the same ones the worker reads with.
        File.WriteAllText(path, JsonSerializer.Serialize(job, WorkerMessage.Json));
        return path;
    }

    [Fact]
    public void Worker_runs_a_job_to_done_with_progress()
    {
        var output = new StringWriter();
        var diagnostics = new StringWriter();

        // Messages go to output and diagnostics to a separate writer; exit code 0 means the job
        // ran through.
        var exit = LocalTranscribeWorker.Run(Job(TestKit.TempDir()), output, diagnostics);

        Assert.Equal(0, exit);
        // One message per line; Parse gives null for a line that isn't JSON.
        var messages = output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(WorkerMessage.Parse).ToList();
        Assert.Equal("loaded", messages[0]!.Type);
        Assert.Equal(1.0, messages.Last(m => m!.Type == "progress")!.Value);
        Assert.Equal("done", messages[^1]!.Type);
        Assert.Equal("zh", messages[^1]!.Language);
        // 32000 samples at 16 kHz are logged as audio=2.0s.
        Assert.Contains("audio=2.0s", diagnostics.ToString());
    }

    [Fact]
    public void Worker_reports_a_bad_job_as_an_error_line()
    {
        var output = new StringWriter();
        // An unknown engine makes Run return 2 and write one error line naming it.
        Assert.Equal(2, LocalTranscribeWorker.Run(Job(TestKit.TempDir(), "whisper"), output, TextWriter.Null));
        var message = WorkerMessage.Parse(output.ToString().Trim())!;
        Assert.Equal("error", message.Type);
        Assert.Contains("unknown engine whisper", message.Message);
        Assert.Null(WorkerMessage.Parse("not json"));
    }

    [Fact]
    public async Task Recognizer_gives_no_speech_as_empty_and_turns_a_failed_worker_into_a_narration_error()
    {
        // The models the store names, present as files; the worker is a script.
        foreach (var path in new[] { LocalModelStore.ModelPath, LocalModelStore.TokensPath, LocalModelStore.VadPath })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Empty files are enough for UnavailableReason to report nothing missing.
            File.WriteAllText(path, "");
        }
        Assert.Null(LocalModelStore.UnavailableReason());
        // Each call below replaces the launch with /bin/sh -c and the given script, ignoring the
        // arguments the recognizer passes.
        static void Worker(string script) => LocalTranscriber.WorkerStartInfo = args =>
        {
            var start = new ProcessStartInfo("/bin/sh");
            foreach (var a in (string[])["-c", script])
                start.ArgumentList.Add(a);
            return start;
        };
        var video = TestKit.MakeVideo(TestKit.TempDir(), seconds: 1);
        var fractions = new List<double>();

        // A worker that reports done straight away yields no segments, so the result is empty.
        Worker("echo '{\"type\":\"done\",\"language\":\"zh\"}'");
        Assert.Empty(await new LocalSpeechRecognizer(TestKit.Ffmpeg).RecognizeAsync(video, new Progress<double>(), CancellationToken.None));

        Worker("echo '{\"type\":\"error\",\"message\":\"model broken\"}'; exit 3");
        var ex = await Assert.ThrowsAsync<NarrationException>(() =>
            new LocalSpeechRecognizer(TestKit.Ffmpeg).RecognizeAsync(video, new Progress<double>(fractions.Add), CancellationToken.None));

        // The user sees the generic retry message, while Detail joins the exit code with the
        // worker's own message.
        Assert.Equal("识别没能完成，请再试一次。", ex.Message);
        Assert.Contains("exit code 3: model broken", ex.Detail);

        using var cancelled = new CancellationTokenSource();
        // Cancelled before the call starts, so an OperationCanceledException or a subclass must
        // come out.
        cancelled.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new LocalSpeechRecognizer(TestKit.Ffmpeg).RecognizeAsync(video, new Progress<double>(), cancelled.Token));
    }
}
