namespace AutoVoiceover.Core.Narration;

/// <summary>Output frame size of an export: the source's, or a standard short side.</summary>
public enum ExportResolution
{
    Original,
    P1080,
    P720,
}

/// <summary>How far the export may spend bits relative to the source.</summary>
public enum ExportQuality
{
    /// <summary>
    /// No bit-rate cap: CapFactor returns null for this quality.
    /// </summary>
    Normal,
    Balanced,
    Small,
}
