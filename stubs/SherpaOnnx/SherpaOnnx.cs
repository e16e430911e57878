// Stand-in for sherpa-onnx's C# API: only what LocalAI/SenseVoiceEngine.cs and SherpaLang.cs call.
// Recognition itself can't be had here (no package, no models): the recognizer returns no text and
// the voice activity detector finds no speech, so the engine runs through to an empty result.
using System.Runtime.InteropServices;

namespace SherpaOnnx;

public class FeatureConfig
{
    public int SampleRate = 16000;
    public int FeatureDim = 80;
}

public class OfflineSenseVoiceModelConfig
{
    public string Model = "";
    public string Language = "";
    public int UseInverseTextNormalization;
}

public class OfflineModelConfig
{
    public OfflineSenseVoiceModelConfig SenseVoice = new();
    public string Tokens = "";
    public string Provider = "cpu";
    public int NumThreads = 1;
    public int Debug;
}

public class OfflineRecognizerConfig
{
    public FeatureConfig FeatConfig = new();
    public OfflineModelConfig ModelConfig = new();
    public string DecodingMethod = "greedy_search";
}

public class SileroVadModelConfig
{
    public string Model = "";
    public float Threshold = 0.5f;
    public float MinSilenceDuration = 0.5f;
    public float MinSpeechDuration = 0.25f;
    public int WindowSize = 512;
    public float MaxSpeechDuration = 20f;
}

public class VadModelConfig
{
    public SileroVadModelConfig SileroVad = new();
    public int SampleRate = 16000;
    public int NumThreads = 1;
    public string Provider = "cpu";
    public int Debug;
}

public class OfflineRecognitionResult
{
    public string Text = "";
}

/// <summary>Its handle is what the C API calls receive.</summary>
public sealed class OfflineStream : IDisposable
{
    public nint Handle { get; } = Marshal.AllocHGlobal(1);

    public OfflineRecognitionResult Result { get; } = new();

    public void AcceptWaveform(int sampleRate, float[] waveform) { }

    public void Dispose() => Marshal.FreeHGlobal(Handle);
}

public sealed class OfflineRecognizer : IDisposable
{
    public OfflineRecognizer(OfflineRecognizerConfig config) { }

    public OfflineStream CreateStream() => new();

    /// <summary>No model can be loaded here: the stream's result stays empty.</summary>
    public void Decode(OfflineStream stream) { }

    public void Dispose() { }
}

public sealed class SpeechSegment
{
    public int Start;
    public float[] Samples = [];
}

/// <summary>Finds no speech: its queue of segments stays empty.</summary>
public sealed class VoiceActivityDetector : IDisposable
{
    private readonly Queue<SpeechSegment> segments = new();

    public VoiceActivityDetector(VadModelConfig config, float bufferSizeInSeconds) { }

    public void AcceptWaveform(float[] samples) { }

    public bool IsEmpty() => segments.Count == 0;

    public bool IsSpeechDetected() => false;

    public SpeechSegment Front() => segments.Peek();

    public void Pop() => segments.Dequeue();

    public void Clear() => segments.Clear();

    public void Reset() => segments.Clear();

    public void Flush() { }

    public void Dispose() { }
}
