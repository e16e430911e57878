using System.Globalization;
using AutoVoiceover.Core.Narration;

namespace AutoVoiceover.Core.Ffmpeg;

/// <summary>
/// An H.264 encoder with a quality ladder: step 0 is the coarsest quantizer, each step up one
/// quantizer finer, so a higher step gives a higher bit rate.
/// </summary>
public sealed record VideoEncoder(string FfmpegName)
{
    /// <summary>Quantizer at step 0; the top step reaches <see cref="FinestQuantizer"/>.</summary>
    public const int CoarsestQuantizer = 40, FinestQuantizer = 18;

    public const int TopStep = CoarsestQuantizer - FinestQuantizer;

    /// <summary>Preference order: hardware first, then the software encoders ffmpeg builds carry.</summary>
    public static IReadOnlyList<VideoEncoder> Known { get; } =
        [new("h264_nvenc"), new("h264_qsv"), new("h264_amf"), new("libx264"), new("libopenh264")];

    public IReadOnlyList<string> Args(int step)
    {
        var q = (CoarsestQuantizer - Math.Clamp(step, 0, TopStep)).ToString(CultureInfo.InvariantCulture);
        return FfmpegName switch
        {
            "h264_nvenc" => ["-c:v", FfmpegName, "-rc", "vbr", "-cq", q, "-b:v", "0"],
            "h264_qsv" => ["-c:v", FfmpegName, "-global_quality", q],
            "h264_amf" => ["-c:v", FfmpegName, "-rc", "cqp", "-qp_i", q, "-qp_p", q],
            "libopenh264" => ["-c:v", FfmpegName, "-rc_mode", "quality", "-qmin", q, "-qmax", q],
            _ => ["-c:v", FfmpegName, "-preset", "medium", "-crf", q],
        };
    }

    /// <summary>The highest step a quality may use; the export lowers from there only to meet a cap.</summary>
    public int Ceiling(ExportQuality quality) => quality switch
    {
        ExportQuality.Balanced => TopStep - 3,
        ExportQuality.Small => TopStep - 6,
        _ => TopStep,
    };
}

/// <summary>How the export encodes the picture: the encoder and step, plus optional subtitles and scale.</summary>
public sealed record VideoEncodeSpec(VideoEncoder Encoder, int Step)
{
    /// <summary>An .ass file burned into the picture; null for none.</summary>
    public string? AssPath { get; init; }

    /// <summary>The output frame size; null keeps the source size.</summary>
    public (int Width, int Height)? Scale { get; init; }
}
