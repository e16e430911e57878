/*
 * Defines the selectable themes and maps each one to a fixed string key for the settings file and
 * to a localized display name.
 */
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.Appearance;

// 新增主题流程：
//   1) 这里加成员（末尾）
//   2) 在应用外壳里填一份对应的色表
//   3) 在 ThemeKinds.All / Key / DisplayName 里加对应项（显示名走 Loc.L）
public enum ThemeKind
{
    Light,
    Dark,
    SoftGray,
}

// 枚举的稳定序列化键，以及文本/截图回归共用的显式全集。
// 使用显式集合，而不是反射 .NET 枚举值顺序，这样重新排序枚举也是刻意的运维 /
// 测试操作，不会静默改变来意不明的全集断言。
public static class ThemeKinds
{
    public static IReadOnlyList<ThemeKind> All { get; } = new[]
    {
        ThemeKind.Light,
        ThemeKind.Dark,
        ThemeKind.SoftGray,
    };

    public const ThemeKind Fallback = ThemeKind.Dark;

    /// <summary>
    /// Key throws for values outside the listed members. Parse, below, compares against these keys
    /// case-sensitively, and its cast to nullable makes an unmatched key yield null rather than
    /// Light.
    /// </summary>
    public static string Key(ThemeKind kind) => kind switch
    {
        ThemeKind.Light => "light",
        ThemeKind.Dark => "dark",
        ThemeKind.SoftGray => "softGray",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    // 设置文件里陈旧 / 未知键返回 null（由调用方回退到 Fallback）。
    public static ThemeKind? Parse(string key) => All.Cast<ThemeKind?>().FirstOrDefault(k => Key(k!.Value) == key);

    // 面向用户的本地化显示名；未知成员退回枚举名。
    public static string DisplayName(ThemeKind kind) => kind switch
    {
        ThemeKind.Light => Loc.L("浅色"),
        ThemeKind.Dark => Loc.L("深色"),
        ThemeKind.SoftGray => Loc.L("柔和灰"),
        _ => kind.ToString(),
    };
}
