/*
 * Loads narration styles once from a JSON resource embedded in the assembly and turns a chosen
 * style into the prompt sent to the model. Each NarrationStyle carries prompt text, rules, a tone
 * remapping and display text for each UI language. ComposePrompt joins the style or custom prompt,
 * the numbered rules from EffectiveRules and one fact line per window, then asks for a JSON array.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.Narration;

/// <summary>一种解说文风。Prompt 与规则是发给模型的中文要求，界面显示的是 I18n 里
/// 按界面语言取的本地化文本，两者分开，换界面语言不影响模型收到的提示词。</summary>
public sealed record NarrationStyle
{
    public string Id { get; init; } = "";
    public string Category { get; init; } = "";
    public string Name { get; init; } = "";
    public string Summary { get; init; } = "";
    public string Prompt { get; init; } = "";
    /// <summary>这种文风的专属约束，接在公共规则后面发出去。</summary>
    public IReadOnlyList<string> Rules { get; init; } = [];
    /// <summary>这种文风不许用画面上的文字。</summary>
    public bool ForbidVisibleText { get; init; }
    /// <summary>要求每段都有一个信息点，而不是无信息填充（"流水账制"）。</summary>
    public bool RequireInfoPoint { get; init; }
    /// <summary>这种文风把给定的语气改派成什么。</summary>
    public IReadOnlyDictionary<string, string> ToneMap { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Looks up the tone's string id in ToneMap; a hit is parsed back into a tone, and a miss
    /// returns the tone unchanged.
    /// </summary>
    public NarrationTone MapTone(NarrationTone t)
        => ToneMap.TryGetValue(NarrationTones.Id(t), out var v) ? NarrationTones.Parse(v) : t;

    public IReadOnlyDictionary<string, StyleText> I18n { get; init; } = new Dictionary<string, StyleText>();
    /// <summary>
    /// Picks the translation for the current UI language code; with no entry, the Display
    /// properties fall back to the untranslated Name, Summary and Category.
    /// </summary>
    private StyleText? Current => I18n.TryGetValue(Loc.Code, out var t) ? t : null;
    public string DisplayName => Current?.Name ?? Name;
    public string DisplaySummary => Current?.Summary ?? Summary;
    public string DisplayCategory => Current?.Category ?? Category;
}

public sealed record StyleText(string Name, string Summary, string Category);

/// <summary>用户自己写的文风：名字和「怎么写」由用户填。</summary>
public sealed record CustomStyle(string Name, string Prompt, string BaseStyleId);

/// <summary>按分类组织文风的展示形式，供界面做选择器。</summary>
public sealed record StyleCategory(string Name, IReadOnlyList<NarrationStyle> Styles);

public static class NarrationStyles
{
    /// <summary>
    /// Get falls back to this id, so the loaded list needs a style with it, or First throws.
    /// </summary>
    public const string DefaultStyleId = "travel-companion";
    /// <summary>只在要求开场时附加，不是每种文风都背这一条。</summary>
    public const string OpeningHookRule =
        "第一句是开场：要让人一听就明白这期视频要干什么、去哪里，或者抛出一个让人想看下去的悬念；不要用「今天带大家」这种空话开头。";

    /// <summary>
    /// Load runs on the first read of All and its result is reused; a thrown exception is cached by
    /// Lazy as well.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<NarrationStyle>> all = new(Load);

    public static IReadOnlyList<NarrationStyle> All => all.Value;

    /// <summary>
    /// Rebuilt on every read; GroupBy keeps categories in the order each first appears in the file,
    /// and styles keep file order within them.
    /// </summary>
    public static IReadOnlyList<StyleCategory> Categories => All
        .GroupBy(s => s.Category)
        .Select(g => new StyleCategory(g.Key, g.ToList()))
        .ToList();

    /// <summary>找不到 id 时按默认文风。</summary>
    public static NarrationStyle Get(string id)
        => All.FirstOrDefault(s => s.Id == id) ?? All.First(s => s.Id == DefaultStyleId);

    private static IReadOnlyList<NarrationStyle> Load()
    {
        using var stream = Assembly.GetExecutingAssembly()
                                   .GetManifestResourceStream("AutoVoiceover.Core.Narration.NarrationStyles.json")
                           ?? throw new InvalidOperationException("NarrationStyles.json resource missing");
        // Camel-case naming maps JSON keys like forbidVisibleText onto the properties, and
        // comments in the JSON are skipped rather than rejected.
        var file = JsonSerializer.Deserialize<StyleFile>(stream,
                       new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, ReadCommentHandling = JsonCommentHandling.Skip })
                   ?? throw new InvalidOperationException("NarrationStyles.json empty");
        return file.Styles;
    }

    /// <summary>每段解说的约束 = 所选文风的规则 + 公共规则 + 开场要求。</summary>
    public static IReadOnlyList<string> EffectiveRules(NarrationStyle baseStyle, bool openingHook)
    {
        string[] hook = openingHook ? [OpeningHookRule] : [];
        // ComposePrompt numbers rules in this order: with two style rules and the hook, the style
        // gives rules one and two, AlwaysRules three to nine, and the hook ten.
        return [.. baseStyle.Rules, .. AlwaysRules, .. hook];
    }

    /// <summary>发给模型的完整提示词。</summary>
    public static string ComposePrompt(NarrationStyle baseStyle, string customPrompt, bool openingHook,
        IReadOnlyList<NarrationWindow> windows, double videoSeconds)
    {
        var sb = new StringBuilder();
        sb.AppendLine("【文风】");
        // A nonblank custom prompt replaces only the style text; rules and tone mapping still come
        // from baseStyle.
        sb.AppendLine(string.IsNullOrWhiteSpace(customPrompt) ? baseStyle.Prompt.Trim() : customPrompt.Trim());
        sb.AppendLine();
        sb.AppendLine("【必须遵守的规则】");
        int n = 1;
        foreach (var r in EffectiveRules(baseStyle, openingHook)) sb.AppendLine($"{n++}. {r}");
        sb.AppendLine();
        // Invariant formatting rounds the length to whole seconds, so 93.6 is written as 94.
        sb.AppendLine(FormattableString.Invariant($"【任务】给一段约 {videoSeconds:0} 秒的视频写解说旁白。只在下面列出的时间窗里说话，其余时间留给原声。每个时间窗写一句（id 一一对应），按给出的语气去写。"));
        sb.AppendLine("每个时间窗的场景事实：");
        foreach (var w in windows)
        {
            var b = w.Block;
            // The tone passes through the style's ToneMap before its display name is written;
            // times show one decimal.
            sb.Append(FormattableString.Invariant($"id{w.Id}｜{w.Start:0.0}s 开说，最晚 {w.Limit:0.0}s 说完｜最多 {w.MaxChars} 字｜语气：{NarrationTones.DisplayName(baseStyle.MapTone(b.Tone))}｜画面：{b.Scene}"));
            if (b.VisibleText.Count > 0) sb.Append("｜画面上的文字：" + string.Join("、", b.VisibleText));
            if (b.Entities.Count > 0) sb.Append("｜出现的东西：" + string.Join("、", b.Entities));
            if (b.Background.Length > 0) sb.Append("｜背景：" + b.Background);
            sb.AppendLine();
        }
        sb.AppendLine();
        sb.AppendLine($"只输出 JSON 数组，每项 {{\"id\":序号,\"text\":\"……\"}}，共 {windows.Count} 项，不要其他文字。");
        return sb.ToString();
    }

    /// <summary>每种文风都附加的公共规则。</summary>
    public static IReadOnlyList<string> AlwaysRules { get; } =
    [
        "每句只讲本时间窗内已经出现的东西，禁止提到后面才出现的地点、物品、事件（不剧透）。",
        "只能使用给出的场景事实表里的事实（画面描述、可见文字、实体、背景），不得编造事实表里没有的地名、店名、人名、物品和事件。",
        "不编造画面证明不了的气味、温度、味道、身体感受、具体时长和年份。",
        "每句不超过给定的字数上限；宁可短，不要写满。",
        "数字一律用汉字读法（一千零五十日元）；不写阿拉伯数字、英文字母和日文假名，外文名字换成中文说法。",
        "不写「画面」「画面转入」「可以看到」「镜头」这类报幕套话。",
        "每句能单独听懂，不用「这里」「它」去指上一句的内容。"
    ];

    private sealed record StyleFile([property: JsonPropertyName("styles")] List<NarrationStyle> Styles);
}
