/*
 * Keeps app-wide preferences (theme, UI language, automatic update checks and the last check time)
 * in memory and mirrors them to one JSON file. The constructor loads the file once, and each
 * setter changes a property and then rewrites the whole file through Save. Read and write failures
 * never throw out of the store; they only leave a message in LastError, and the properties keep
 * their current values.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.Appearance;

// 应用级设置。当前持久化字段：主题 + 界面语言 + 更新检查相关偏好。
//
// 与其它设置模块遵循相同的访问模式：
//   - 纯 JSON，高性能，不用数据库；同步阻塞 IO。
//   - 读取：文件不存在 / 读取失败 / JSON 损坏都退回默认值，不弹窗
//     （属于可忽略本地设置，不是本地数据损坏）。未知枚举键同样退回默认值。
//   - 写入：临时文件写成功后 rename 到正式路径，失败只记 LastError，绝不当作业失败。
public sealed class AppSettingsStore
{
    public const int CurrentVersion = 1;

    private readonly string filePath;

    public ThemeKind Theme { get; private set; } = ThemeKind.Dark; // 首启（无文件 / 损坏）默认深色
    public AppLanguage Language { get; private set; } // 首启跟随系统 UI 语言

    // 更新相关偏好与状态（新增字段，旧 settings.json 缺键时走默认值，version 不变）。
    public bool AutoCheckUpdates { get; private set; } = true; // 启动后自动检查更新
    public DateTimeOffset? LastUpdateCheckUtc { get; private set; } // 上一次检查的时间（自动检查用）

    public void SetLanguage(AppLanguage language)
    {
        if (Language == language)
        {
            return;
        }

        Language = language;
        Save();
    }

    public void SetAutoCheckUpdates(bool value)
    {
        if (AutoCheckUpdates == value)
        {
            return;
        }

        AutoCheckUpdates = value;
        Save();
    }

    public void SetLastUpdateCheckUtc(DateTimeOffset value)
    {
        // Unlike the other setters, this one saves even when the value is unchanged.
        LastUpdateCheckUtc = value;
        Save();
    }

    // 只是给 Log 用，不是面向用户的 UI。
    public string? LastError { get; private set; }

    public AppSettingsStore(string filePath)
    {
        this.filePath = filePath;
        Load();
    }

    public void SetTheme(ThemeKind kind)
    {
        if (Theme == kind)
        {
            return;
        }

        Theme = kind;
        Save();
    }

    private void Load()
    {
        JsonObject? root;
        try
        {
            if (!File.Exists(filePath))
            {
                return; // 首次启动，用默认主题
            }

            // 逐字段用宽类型节点手动解码，而不是把整个文件再反序列化成一个带 ThemeKind
            // 枚举属性的类：遇到未知枚举键会触发反序列化异常，把整份设置
            // （含已经叠加的"自动检查更新"等其它偏好）一起丢掉。
            // 这样单个未知键只回退该字段自身的默认值，并发出可快速定位的 LastError。
            root = JsonNode.Parse(File.ReadAllText(filePath)) as JsonObject;
        }
        catch (Exception ex)
        {
            LastError = $"read: {ex.Message}";
            return;
        }

        // The cast to JsonObject yields null for valid JSON that is not an object, such as an
        // array or the literal null.
        if (root is null)
        {
            LastError = "read: not a JSON object";
            return;
        }

        // Each key is decoded on its own. A missing key or a value of the wrong JSON type (say
        // "autoCheckUpdates": "yes") fails TryGetValue and leaves that property at its default
        // without setting LastError.
        if (root["language"] is JsonValue languageValue &&
            languageValue.TryGetValue<string>(out var languageKey))
        {
            if (AppLanguages.Parse(languageKey) is { } parsedLanguage)
            {
                Language = parsedLanguage;
            }
            else
            {
                LastError = $"read: unknown language key '{languageKey}', using {AppLanguages.Key(AppLanguage.System)}";
            }
        }

        if (root["autoCheckUpdates"] is JsonValue autoCheckValue &&
            autoCheckValue.TryGetValue<bool>(out var autoCheck))
        {
            AutoCheckUpdates = autoCheck;
        }

        // The text is parsed with RoundtripKind, the counterpart of the "O" format that Save
        // writes; unparsable text is ignored.
        if (root["lastUpdateCheckUtc"] is JsonValue lastCheckValue &&
            lastCheckValue.TryGetValue<string>(out var lastCheckText) &&
            DateTimeOffset.TryParse(lastCheckText, null,
                DateTimeStyles.RoundtripKind, out var parsedLastCheck))
        {
            LastUpdateCheckUtc = parsedLastCheck;
        }

        // Theme is handled last because a missing theme key returns early and would skip anything
        // after it.
        var themeKey = root["theme"] is JsonValue themeValue && themeValue.TryGetValue<string>(out var tk) ? tk : null;
        if (themeKey is null)
        {
            return;
        }

        if (ThemeKinds.Parse(themeKey) is { } parsedTheme)
        {
            Theme = parsedTheme;
        }
        else
        {
            LastError = $"read: unknown theme key '{themeKey}', using {ThemeKinds.Key(ThemeKind.Dark)}";
        }
    }

    private void Save()
    {
        var root = new JsonObject
        {
            ["version"] = CurrentVersion,
            ["theme"] = ThemeKinds.Key(Theme),
            ["language"] = AppLanguages.Key(Language),
            ["autoCheckUpdates"] = AutoCheckUpdates,
        };
        // The key is left out until a check has been recorded, so Load then leaves the property
        // null.
        if (LastUpdateCheckUtc is { } lastCheck)
        {
            // A value at +08:00 is shifted to +00:00 before formatting, so the stored text is in
            // UTC.
            root["lastUpdateCheckUtc"] = lastCheck.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);

            // Writing to a sibling .tmp file and then moving it over the target means a failed
            // write leaves the previous settings file as it was.
            var tempPath = filePath + ".tmp";
            File.WriteAllText(tempPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tempPath, filePath, overwrite: true);
            // A successful save also clears any earlier read error.
            LastError = null;
        }
        catch (Exception ex)
        {
            // 只记可见告警，绝不当作业失败。
            LastError = $"write: {ex.Message}";
        }
    }
}
