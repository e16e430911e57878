/*
 * Persists named secrets as DPAPI-encrypted, Base64-encoded strings under a secrets object in a
 * small JSON file, next to a version field. Load and Save both start from ReadRoot. Load turns its
 * handled failures into an empty string, and Save turns its handled failures into a false return.
 * In both cases the reason is recorded in LastError instead of being thrown, so callers check
 * LastError when they need to know why.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AutoVoiceover.Core.Security;

/// <summary>
/// 把敏感值（API key 等）DPAPI 加密后存在一个小 JSON 文件里——
/// 替代把 key 明文写进 config.json。DPAPI 绑定当前 Windows 用户；“记住 key”时才落盘，
/// 不记就只活在那次的内存里。返回字符串，或“没有”（空串）。
/// </summary>
public sealed class DpapiCredentialStore
{
    private readonly string _filePath;

    public DpapiCredentialStore(string filePath) => _filePath = filePath;

    /// <summary>文件格式版本（字段名 <c>version</c>）。读取时不检查这个字段。</summary>
    public const int CurrentVersion = 1;

    private const string Entropy = "AutoVoiceover.Credentials.v1";

    /// <summary>返回原因而不是抛出。
    /// 几类失败别混同：<c>load: </c>= 文件里有这条密钥但解不开（跨用户/跨机器/文件损坏）；
    /// <c>read: </c>= 文件本身读/解析失败（损坏、被占用）；<c>save: </c>= 写入失败。</summary>
    public string? LastError { get; private set; }

    /// <summary>
    /// Returns "" both when the name is absent and when Base64 decoding or decryption fails. Only a
    /// decode or decrypt failure sets LastError; a missing name leaves it unchanged, and a
    /// successful load does not clear it.
    /// </summary>
    public string Load(string name)
    {
        if (ReadRoot()?["secrets"]?[name] is JsonValue value && value.TryGetValue<string>(out var encoded))
        {
            try { return Encoding.UTF8.GetString(Dpapi.Unprotect(Convert.FromBase64String(encoded), Entropy)); }
            catch (Exception ex) when (ex is FormatException or CryptographicUnavailableException)
            {
                LastError = $"load {name}: {ex.Message}";
            }
        }
        return "";
    }

    /// <summary>空串 = 删掉已存的。失败不抛（只是存不上而已），返回是否成功。</summary>
    public bool Save(string name, string value)
    {
        try
        {
            // 文件在、此刻却读不了（被占用）就不存：只含这一条的新根会冲掉其余所有密钥。
            var root = ReadRoot(keepUnreadable: true) ?? new JsonObject();
            root["version"] = CurrentVersion;
            if (root["secrets"] is not JsonObject secrets) root["secrets"] = secrets = new JsonObject();
            // Removing a name that is not stored changes nothing in secrets, but the file is still
            // rewritten with the version stamped.
            if (string.IsNullOrEmpty(value)) secrets.Remove(name);
            else secrets[name] = Convert.ToBase64String(Dpapi.Protect(Encoding.UTF8.GetBytes(value), Entropy));

            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            var tmp = _filePath + ".tmp";
            File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            // Writing to the .tmp file first means a failure during the write leaves the existing
            // file untouched. The move then replaces the file only once the full content exists.
            File.Move(tmp, _filePath, overwrite: true);
            LastError = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicUnavailableException)
        {
            LastError = $"save: {ex.Message}";
            return false;
        }
    }

    /// <summary>给 UI 回显用的屏蔽版（≤ 8 字符整体打码）。</summary>
    public static string Mask(string secret) =>
        secret.Length > 8 ? secret[..4] + "…" + secret[^4..] : new string('•', secret.Length);

    private JsonObject? ReadRoot(bool keepUnreadable = false)
    {
        try
        {
            // Read errors are swallowed here only when keepUnreadable is false. With true, I/O and
            // access errors propagate to Save's catch, while malformed JSON still returns null, so
            // Save starts a fresh root. A file whose top level is not a JSON object also yields
            // null, without setting LastError.
            return File.Exists(_filePath)
                ? JsonNode.Parse(File.ReadAllText(_filePath)) as JsonObject
                : null;
        }
        catch (Exception ex) when (ex is JsonException || (!keepUnreadable && ex is IOException or UnauthorizedAccessException))
        {
            LastError = $"read: {ex.Message}";
            return null;                                       // 坏文件当成没有，等下次存覆盖
        }
    }
}
