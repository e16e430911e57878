/*
 * Supplies the fixed option lists for the voice library filters: language, accent, gender, age,
 * use case, style, quality category and sort order. Each option is a Choice built from a key
 * string and a lambda that calls Loc.L with a Chinese text. Because the label is a lambda, Loc.L
 * runs each time the label is asked for, not once when the list is built. The lists are static
 * properties set up once, except accents, which are rebuilt from the chosen language key on each
 * call.
 */
using AutoVoiceover.App.Localization;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.App.ViewModels;

internal static class VoiceLibraryFilters
{
    /// <summary>
    /// The language keys double as the input to Accents, so a key added here has no specific
    /// accents until a matching switch arm is added; until then it falls to the single "standard"
    /// arm. The empty-key entry sits last here, while in the gender, age, use case, style and
    /// category lists it comes first.
    /// </summary>
    public static IReadOnlyList<Choice<string>> Languages { get; } =
    [
        new("zh", () => Loc.L("中文")),
        new("en", () => Loc.L("英文")),
        new("ja", () => Loc.L("日文")),
        new("ko", () => Loc.L("韩文")),
        new("es", () => Loc.L("西班牙文")),
        new("fr", () => Loc.L("法文")),
        new("de", () => Loc.L("德文")),
        new("pt", () => Loc.L("葡萄牙文")),
        new("it", () => Loc.L("意大利文")),
        new("ru", () => Loc.L("俄文")),
        new("ar", () => Loc.L("阿拉伯文")),
        new("hi", () => Loc.L("印地文")),
        new("id", () => Loc.L("印尼文")),
        new("ms", () => Loc.L("马来文")),
        new("vi", () => Loc.L("越南文")),
        new("fil", () => Loc.L("菲律宾文")),
        new("tr", () => Loc.L("土耳其文")),
        new("nl", () => Loc.L("荷兰文")),
        new("pl", () => Loc.L("波兰文")),
        new("uk", () => Loc.L("乌克兰文")),
        new("sv", () => Loc.L("瑞典文")),
        new("", () => Loc.L("全部语言"))
    ];

    /// <summary>
    /// Builds a new list on every call, so callers get their own copy and nothing is shared between
    /// calls. The result always starts with the empty-key accent entry.
    /// </summary>
    public static IReadOnlyList<Choice<string>> Accents(string language)
    {
        var accents = new List<Choice<string>> { new("", () => Loc.L("不限口音")) };
        // Matching is exact and case-sensitive: "EN" misses the "en" arm. A null language also
        // matches no constant pattern and takes the discard arm. Example: Accents("en") gives 1 +
        // 8 = 9 entries. Accents("") gives only the leading entry. Accents("hi"), "it", "pl" or
        // "fil" give 2 entries: the leading one plus "standard".
        IEnumerable<Choice<string>> specific = language switch
        {
            "zh" =>
            [
                new("taiwan mandarin", () => Loc.L("台湾国语")),
                new("beijing mandarin", () => Loc.L("北京普通话")),
                new("standard", () => Loc.L("标准口音")),
                new("hong kong cantonese", () => Loc.L("香港粤语")),
                new("singapore mandarin", () => Loc.L("新加坡华语"))
            ],
            "en" =>
            [
                new("american", () => Loc.L("美式")),
                new("british", () => Loc.L("英式")),
                new("australian", () => Loc.L("澳大利亚")),
                new("canadian", () => Loc.L("加拿大")),
                new("indian", () => Loc.L("印度")),
                new("irish", () => Loc.L("爱尔兰")),
                new("scottish", () => Loc.L("苏格兰")),
                new("south african", () => Loc.L("南非"))
            ],
            "ja" => [new("standard", () => Loc.L("标准口音")), new("kanto", () => Loc.L("关东")), new("kansai", () => Loc.L("关西"))],
            "ko" => [new("standard", () => Loc.L("标准口音")), new("seoul", () => Loc.L("首尔")), new("gyeongsang", () => Loc.L("庆尚道"))],
            "es" =>
            [
                new("latin american", () => Loc.L("拉丁美洲")),
                new("peninsular", () => Loc.L("西班牙本土")),
                new("mexican", () => Loc.L("墨西哥")),
                new("argentine", () => Loc.L("阿根廷")),
                new("colombian", () => Loc.L("哥伦比亚"))
            ],
            "fr" =>
            [
                new("standard", () => Loc.L("标准口音")),
                new("parisian", () => Loc.L("巴黎")),
                new("quebec", () => Loc.L("魁北克")),
                new("african", () => Loc.L("非洲"))
            ],
            "de" => [new("standard", () => Loc.L("标准口音")), new("bavarian", () => Loc.L("巴伐利亚"))],
            "pt" => [new("brazilian", () => Loc.L("巴西")), new("european", () => Loc.L("欧洲"))],
            "ru" => [new("standard", () => Loc.L("标准口音")), new("moscow", () => Loc.L("莫斯科")), new("saint petersburg", () => Loc.L("圣彼得堡"))],
            "ar" =>
            [
                new("modern standard", () => Loc.L("现代标准")),
                new("saudi", () => Loc.L("沙特")),
                new("egyptian", () => Loc.L("埃及")),
                new("gulf", () => Loc.L("海湾")),
                new("levantine", () => Loc.L("黎凡特")),
                new("moroccan", () => Loc.L("摩洛哥"))
            ],
            "id" => [new("standard", () => Loc.L("标准口音")), new("javanese", () => Loc.L("爪哇"))],
            "ms" => [new("standard", () => Loc.L("标准口音")), new("malaysian", () => Loc.L("马来西亚"))],
            "vi" => [new("northern", () => Loc.L("北部")), new("southern", () => Loc.L("南部")), new("central", () => Loc.L("中部"))],
            "tr" => [new("istanbul", () => Loc.L("伊斯坦布尔")), new("standard", () => Loc.L("标准口音"))],
            "nl" => [new("standard", () => Loc.L("标准口音")), new("flemish", () => Loc.L("佛兰芒"))],
            "uk" => [new("standard", () => Loc.L("标准口音")), new("kiev", () => Loc.L("基辅"))],
            "sv" => [new("standard", () => Loc.L("标准口音")), new("stockholm", () => Loc.L("斯德哥尔摩"))],
            "" => [],
            _ => [new("standard", () => Loc.L("标准口音"))]
        };
        // The language-specific entries are appended after the leading entry, so it stays at index
        // 0 for every language.
        accents.AddRange(specific);
        return accents;
    }

    /// <summary>
    /// Keys are lower-case strings, and the empty key comes first. The same holds for the age, use
    /// case and category lists below.
    /// </summary>
    public static IReadOnlyList<Choice<string>> Genders { get; } =
    [
        new("", () => Loc.L("不限性别")),
        new("female", () => Loc.L("女声")),
        new("male", () => Loc.L("男声")),
        new("neutral", () => Loc.L("中性"))
    ];

    /// <summary>
    /// Multi-word keys use underscores, such as "middle_aged", while accent keys use spaces, such
    /// as "south african".
    /// </summary>
    public static IReadOnlyList<Choice<string>> Ages { get; } =
    [
        new("", () => Loc.L("不限年龄")),
        new("young", () => Loc.L("年轻")),
        new("middle_aged", () => Loc.L("中年")),
        new("old", () => Loc.L("老年"))
    ];

    /// <summary>
    /// The first entry has an empty key, followed by seven use-case keys.
    /// </summary>
    public static IReadOnlyList<Choice<string>> UseCases { get; } =
    [
        new("", () => Loc.L("不限类型")),
        new("narrative_story", () => Loc.L("叙述 / 故事")),
        new("conversational", () => Loc.L("对话")),
        new("informative_educational", () => Loc.L("资讯 / 教学")),
        new("advertisement", () => Loc.L("广告")),
        new("social_media", () => Loc.L("社交媒体")),
        new("entertainment_tv", () => Loc.L("娱乐 / 电视")),
        new("characters_animation", () => Loc.L("角色 / 动画"))
    ];

    /// <summary>
    /// Keys are single lower-case words. Several labels are near-synonyms, for example "soft" and
    /// "gentle", or "relaxed" and "chill", but each has its own key.
    /// </summary>
    public static IReadOnlyList<Choice<string>> Descriptives { get; } =
    [
        new("", () => Loc.L("不限风格")),
        new("calm", () => Loc.L("沉稳")),
        new("confident", () => Loc.L("自信")),
        new("professional", () => Loc.L("专业")),
        new("casual", () => Loc.L("随性")),
        new("pleasant", () => Loc.L("亲切")),
        new("deep", () => Loc.L("低沉")),
        new("upbeat", () => Loc.L("轻快")),
        new("gentle", () => Loc.L("温柔")),
        new("soft", () => Loc.L("轻柔")),
        new("cute", () => Loc.L("可爱")),
        new("classy", () => Loc.L("优雅")),
        new("crisp", () => Loc.L("清脆")),
        new("serious", () => Loc.L("严肃")),
        new("formal", () => Loc.L("正式")),
        new("wise", () => Loc.L("睿智")),
        new("mature", () => Loc.L("成熟")),
        new("excited", () => Loc.L("兴奋")),
        new("intense", () => Loc.L("激昂")),
        new("relaxed", () => Loc.L("放松")),
        new("chill", () => Loc.L("慵懒")),
        new("sassy", () => Loc.L("俏皮")),
        new("husky", () => Loc.L("烟嗓")),
        new("raspy", () => Loc.L("沙哑")),
        new("whispery", () => Loc.L("耳语")),
        new("meditative", () => Loc.L("冥想"))
    ];

    /// <summary>
    /// Only two choices exist: the empty key and "high_quality".
    /// </summary>
    public static IReadOnlyList<Choice<string>> Categories { get; } =
    [
        new("", () => Loc.L("不限质量")),
        new("high_quality", () => Loc.L("高质量"))
    ];

    /// <summary>
    /// Unlike the other lists, this one has no empty-key entry, so every choice names a specific
    /// order. Index 0, "trending", is the first entry a caller reading this list by position would
    /// get.
    /// </summary>
    public static IReadOnlyList<Choice<string>> Sorts { get; } =
    [
        new("trending", () => Loc.L("最热门")),
        new("usage_character_count_1y", () => Loc.L("用量最多")),
        new("cloned_by_count", () => Loc.L("添加最多")),
        new("created_date", () => Loc.L("最新"))
    ];
}
