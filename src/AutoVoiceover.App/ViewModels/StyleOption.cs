/*
 * Turns a preset or a custom narration style into one dropdown row, whose name comes from the
 * custom style when one is set.
 */
using AutoVoiceover.Core.Localization;
using AutoVoiceover.Core.Narration;

namespace AutoVoiceover.App.ViewModels;

/// <summary>
/// 下拉框里的一行「风格」——一种预设文风（<c>Custom == null</c>）或一份我的文风（<c>Custom != null</c>）。
/// </summary>
public sealed record StyleOption(NarrationStyle Preset, CustomStyle? Custom)
{
    public string Name => Custom?.Name ?? Preset.DisplayName;
    /// <summary>
    /// A custom style's summary names the preset whose rules it reuses.
    /// </summary>
    public string Summary => Custom is null ? Preset.DisplaySummary : Loc.Lf("我的文风 · 规则沿用「{0}」", Preset.DisplayName);
    public string Category => Custom is null ? Preset.DisplayCategory : Loc.L("我的文风");
    public override string ToString() => Name;
}
