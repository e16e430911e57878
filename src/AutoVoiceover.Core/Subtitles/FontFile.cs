/*
 * Reads the metrics of a TrueType font, or of one face in a TrueType collection, so that subtitle
 * text can be measured and checked for missing glyphs without rendering it. Parse finds the face's
 * table directory, maps table tags to byte ranges, then reads head for unitsPerEm, hhea and OS/2
 * for the vertical extent, hmtx for advance widths, cmap for the codepoint-to-glyph map and name
 * for the names. The instance keeps only that map and the advance array, and all later queries
 * read from them. Pixel widths are scaled against ascent plus descent, not against unitsPerEm.
 */
using System.Buffers.Binary;
using System.Text;
using AutoVoiceover.Core.Localization;

namespace AutoVoiceover.Core.Subtitles;

/// <summary>
/// TTF / TTC 字体的度量读取：字形映射、步宽、行高和名称。
/// 字体文件解析一次，之后的查询只查内存里的表。
/// </summary>
public sealed class FontFile
{
    /// <summary>
    /// Codepoint to glyph index. Format 4 stores only nonzero glyphs, but format 12 can store glyph
    /// 0, so every lookup also treats index 0 as missing.
    /// </summary>
    readonly Dictionary<int, int> cmap;
    /// <summary>
    /// Advance widths for the first numberOfHMetrics glyphs. There is always at least one element,
    /// so the clamp in AdvanceUnits stays in range.
    /// </summary>
    readonly ushort[] advances;

    FontFile(string path, int faceIndex, int unitsPerEm, int winAscent, int winDescent,
             string family, string full, Dictionary<int, int> cmap, ushort[] advances)
    {
        Path = path;
        FaceIndex = faceIndex;
        UnitsPerEm = unitsPerEm;
        WinAscent = winAscent;
        WinDescent = winDescent;
        FamilyName = family;
        FullName = full;
        this.cmap = cmap;
        this.advances = advances;
    }

    /// <summary>字体文件的路径；集合文件里由 <see cref="FaceIndex"/> 指出第几个字体。</summary>
    public string Path { get; }
    public int FaceIndex { get; }

    /// <summary>设计空间的格数，<c>head.unitsPerEm</c>。</summary>
    public int UnitsPerEm { get; }
    /// <summary>
    /// 行高计算用的上沿和下沿。OS/2 的 usWinAscent / usWinDescent 有值时取它们，
    /// 否则退回 hhea 的 ascender/descender。都是正数。
    /// </summary>
    public int WinAscent { get; }
    public int WinDescent { get; }

    /// <summary>字体家族名，name 表 ID 1。</summary>
    public string FamilyName { get; }
    /// <summary>全名，name 表 ID 4。</summary>
    public string FullName { get; }

    /// <summary>
    /// Counts hmtx advance entries (at least 1), which can be fewer than the glyphs the font holds.
    /// </summary>
    public int GlyphCount => advances.Length;

    /// <summary>ASS 字号对应的设计单位高度：上沿加下沿。要让一个 em 恰好是 emPx 像素时用 <see cref="AssFontSizeForEm"/> 换算字号。</summary>
    public int AssHeightUnits => WinAscent + WinDescent;
    /// <summary>
    /// Example: emPx 40 with ascent 900, descent 300 and unitsPerEm 1000 gives 40 * 1200 / 1000 =
    /// 48.
    /// </summary>
    public double AssFontSizeForEm(double emPx) => emPx * AssHeightUnits / UnitsPerEm;

    /// <summary>
    /// Glyph 0 is .notdef, so a codepoint mapped to it counts as missing.
    /// </summary>
    public bool HasGlyph(int codepoint)
        => cmap.TryGetValue(codepoint, out int idx) && idx != 0;

    /// <summary>文本里缺字的码点，去重，跳过空白和控制字符。</summary>
    public IReadOnlyList<string> MissingGlyphs(string text)
    {
        var missing = new List<string>();
        var seen = new HashSet<int>();
        foreach (var rune in text.EnumerateRunes())
        {
            if (Rune.IsWhiteSpace(rune) || Rune.IsControl(rune)) continue;
            // HasGlyph is checked first, so only missing codepoints enter seen. A failed seen.Add
            // drops repeats, so each missing codepoint appears once, in order of first occurrence.
            if (HasGlyph(rune.Value) || !seen.Add(rune.Value)) continue;
            missing.Add(rune.ToString());
        }
        return missing;
    }

    /// <summary>
    /// Whitespace and control characters never count against coverage.
    /// </summary>
    public bool Covers(string text) => MissingGlyphs(text).Count == 0;

    /// <summary>
    /// 码点的水平步宽；缺字按一个 em 算。
    /// </summary>
    public int AdvanceUnits(int codepoint)
    {
        // A missing glyph costs UnitsPerEm design units; AdvancePx then scales that by
        // AssHeightUnits, not by UnitsPerEm.
        if (!cmap.TryGetValue(codepoint, out int idx) || idx == 0) return UnitsPerEm;
        // Glyph indices past the last hmtx entry reuse its advance, as hmtx does for trailing
        // glyphs.
        return advances[Math.Min(idx, advances.Length - 1)];
    }

    /// <summary>按 <paramref name="assFontSize"/> 缩放后的像素步宽。</summary>
    public double AdvancePx(int codepoint, double assFontSize)
        => AdvanceUnits(codepoint) * assFontSize / AssHeightUnits;

    /// <summary>
    /// 一段文本的像素宽度，逐个码点累加步宽。
    /// </summary>
    public double MeasurePx(string text, double assFontSize)
    {
        double width = 0;
        // Advances are summed with no kerning. Example: advance 600, font size 48 and
        // AssHeightUnits 1200 give 600 * 48 / 1200 = 24 px per rune.
        foreach (var rune in text.EnumerateRunes())
            width += AdvancePx(rune.Value, assFontSize);
        return width;
    }

    /// <summary>解析失败返回 null。TTC 集合和 TTF 都支持。</summary>
    public static FontFile? TryLoad(string path, int faceIndex = 0)
    {
        // Any failure becomes null, including file errors and out-of-range slices from truncated
        // data.
        try { return Load(path, faceIndex); }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Reads the whole file into memory before parsing.
    /// </summary>
    public static FontFile Load(string path, int faceIndex = 0)
        => Parse(File.ReadAllBytes(path), path, faceIndex);

    // ===== 解析 =====

    /// <summary>读取字宽、字号和行距用到的表；全程只做结构读取，不触碰字形轮廓。</summary>
    public static FontFile Parse(ReadOnlySpan<byte> data, string path = "", int faceIndex = 0)
    {
        // TTC 集合：按 faceIndex 取该字体的表目录偏移
        int offsetTableStart = 0;
        // A collection starts with "ttcf"; the face count is at byte 8 and the per-face offset
        // array starts at byte 12.
        if (data.Length >= 12 && data[..4].SequenceEqual("ttcf"u8))
        {
            int faces = (int)BinaryPrimitives.ReadUInt32BigEndian(data[8..]);
            if (faceIndex < 0 || faceIndex >= faces)
                throw new InvalidDataException(Loc.Lf("字体集合里只有 {0} 个字体，没有第 {1} 个", faces, faceIndex));
            // In a collection, table offsets are counted from the start of the file, so ReadTables
            // keeps using the whole buffer.
            offsetTableStart = (int)BinaryPrimitives.ReadUInt32BigEndian(data[(12 + 4 * faceIndex)..]);
        }

        var tables = ReadTables(data, offsetTableStart);

        var head = Table(data, tables, "head");
        // unitsPerEm is at byte 18 of head. Zero is rejected because AssFontSizeForEm divides by
        // it.
        ushort unitsPerEm = BinaryPrimitives.ReadUInt16BigEndian(head[18..]);
        if (unitsPerEm == 0) throw new InvalidDataException(Loc.L("unitsPerEm 为 0"));

        var hhea = Table(data, tables, "hhea");
        // Ascender, descender and numberOfHMetrics sit at bytes 4, 6 and 34 of hhea; the descender
        // is normally negative.
        int hheaAscent = BinaryPrimitives.ReadInt16BigEndian(hhea[4..]);
        int hheaDescent = BinaryPrimitives.ReadInt16BigEndian(hhea[6..]);
        ushort numberOfHMetrics = BinaryPrimitives.ReadUInt16BigEndian(hhea[34..]);

        // The descender is negated so that both extents are positive.
        int ascent = hheaAscent, descent = -hheaDescent;
        // The length check of at least 78 bytes guarantees that the reads at 74 and 76 fit.
        if (tables.TryGetValue("OS/2", out var os2) && os2.Length >= 78)
        {
            var span = data.Slice(os2.Offset, os2.Length);
            int winAscent = BinaryPrimitives.ReadUInt16BigEndian(span[74..]);
            int winDescent = BinaryPrimitives.ReadUInt16BigEndian(span[76..]);
            // usWinAscent / usWinDescent 都是零时沿用 hhea
            if (winAscent + winDescent != 0)
            {
                ascent = winAscent;
                descent = winDescent;
            }
        }
        // The sum must be positive because AdvancePx divides by it.
        if (ascent + descent <= 0)
            throw new InvalidDataException(Loc.L("字体没有可用的高度度量"));

        var hmtx = Table(data, tables, "hmtx");
        // Each hmtx record is 4 bytes, an advance followed by a side bearing. If hmtx is shorter
        // than numberOfHMetrics, the remaining advances stay 0.
        var advances = new ushort[Math.Max(1, (int)numberOfHMetrics)];
        for (int i = 0; i < numberOfHMetrics && 4 * i + 2 <= hmtx.Length; i++)
            advances[i] = BinaryPrimitives.ReadUInt16BigEndian(hmtx[(4 * i)..]);

        // cmap is required; a font without a Unicode subtable in a supported format fails to load.
        var map = ReadCmap(Table(data, tables, "cmap"));

        string family, full;
        // The name table is optional; without it both names are empty.
        if (tables.ContainsKey("name"))
            (family, full) = ReadNames(Table(data, tables, "name"));
        else
            family = full = "";

        return new FontFile(path, faceIndex, unitsPerEm, ascent, descent,
                            family, full, map, advances);
    }

    /// <summary>
    /// The directory holds numTables at offset+4, then 16-byte records from offset+12: tag,
    /// checksum, offset, length. A truncated directory ends the loop early. Entries that point past
    /// the data are dropped, so Table later reports them as missing. With a duplicate tag, the last
    /// entry wins.
    /// </summary>
    static Dictionary<string, (int Offset, int Length)> ReadTables(ReadOnlySpan<byte> data, int offset)
    {
        if (data.Length < offset + 12)
            throw new InvalidDataException(Loc.L("不是有效的字体文件"));
        ushort count = BinaryPrimitives.ReadUInt16BigEndian(data[(offset + 4)..]);
        var result = new Dictionary<string, (int, int)>(StringComparer.Ordinal);
        for (int i = 0; i < count; i++)
        {
            int entry = offset + 12 + 16 * i;
            if (entry + 16 > data.Length) break;
            var tag = System.Text.Encoding.ASCII.GetString(data.Slice(entry, 4));
            int tableOffset = (int)BinaryPrimitives.ReadUInt32BigEndian(data[(entry + 8)..]);
            int tableLength = (int)BinaryPrimitives.ReadUInt32BigEndian(data[(entry + 12)..]);
            // 越界的条目直接丢弃，读的地方再抛错
            if (tableOffset >= 0 && tableLength >= 0 && tableOffset + tableLength <= data.Length)
                result[tag] = (tableOffset, tableLength);
        }
        return result;
    }

    /// <summary>
    /// Throws InvalidDataException when the tag is absent, so callers never get an empty span for a
    /// missing table.
    /// </summary>
    static ReadOnlySpan<byte> Table(ReadOnlySpan<byte> data,
                                    Dictionary<string, (int Offset, int Length)> tables, string tag)
    {
        if (!tables.TryGetValue(tag, out var span))
            throw new InvalidDataException(Loc.Lf("字体缺少 {0} 表", tag));
        return data.Slice(span.Offset, span.Length);
    }

    // ===== cmap =====

    /// <summary>
    /// 只取码点到字形下标的映射，格式 4 和格式 12 都处理。
    /// 在 Unicode 条目里优先格式 12，其次格式 4。
    /// </summary>
    static Dictionary<int, int> ReadCmap(ReadOnlySpan<byte> cmap)
    {
        // Encoding records are 8 bytes starting at byte 4: platform, encoding, and the subtable
        // offset within cmap.
        ushort recordCount = BinaryPrimitives.ReadUInt16BigEndian(cmap[2..]);
        int subtable = -1, bestRank = -1;
        for (int i = 0; i < recordCount; i++)
        {
            int r = 4 + 8 * i;
            if (r + 8 > cmap.Length) break;
            ushort platform = BinaryPrimitives.ReadUInt16BigEndian(cmap[r..]);
            ushort encoding = BinaryPrimitives.ReadUInt16BigEndian(cmap[(r + 2)..]);
            int offset = (int)BinaryPrimitives.ReadUInt32BigEndian(cmap[(r + 4)..]);
            if (offset < 0 || offset + 4 > cmap.Length) continue;
            ushort format = BinaryPrimitives.ReadUInt16BigEndian(cmap[offset..]);
            // Unicode 平台，或 Windows 平台的 Unicode BMP / Full
            bool utf = platform == 0 || (platform == 3 && (encoding == 1 || encoding == 10));
            if (!utf) continue;
            // Format 12 ranks 2 and format 4 ranks 1. Any other format ranks -1, and it can never
            // win because the comparison is strict and bestRank starts at -1. On a tie, the first
            // record is kept.
            int rank = format == 12 ? 2 : format == 4 ? 1 : -1;
            if (rank > bestRank) { bestRank = rank; subtable = offset; }
        }
        if (subtable < 0) throw new InvalidDataException(Loc.L("字体没有 Unicode 的 cmap 子表"));

        var map = new Dictionary<int, int>();
        if (BinaryPrimitives.ReadUInt16BigEndian(cmap[subtable..]) == 12)
            ReadFormat12(cmap[subtable..], map);
        else
            ReadFormat4(cmap[subtable..], map);
        return map;
    }

    static void ReadFormat4(ReadOnlySpan<byte> t, Dictionary<int, int> map)
    {
        // 2 format, 2 length, 4 language, 6 segCountX2
        ushort segCountX2 = BinaryPrimitives.ReadUInt16BigEndian(t[6..]);
        int segCount = segCountX2 / 2;
        // After the 14-byte header come the endCode array, a 2-byte pad, then the startCode,
        // idDelta and idRangeOffset arrays, each segCountX2 bytes long.
        int ends = 14, starts = ends + segCountX2 + 2, deltas = starts + segCountX2, ranges = deltas + segCountX2;
        for (int i = 0; i < segCount; i++)
        {
            int end = BinaryPrimitives.ReadUInt16BigEndian(t[(ends + 2 * i)..]);
            int start = BinaryPrimitives.ReadUInt16BigEndian(t[(starts + 2 * i)..]);
            int delta = BinaryPrimitives.ReadInt16BigEndian(t[(deltas + 2 * i)..]);
            int rangeOffset = BinaryPrimitives.ReadUInt16BigEndian(t[(ranges + 2 * i)..]);
            if (end < start) continue;
            // The loop stops at 0xFFFF so the closing sentinel segment maps nothing.
            for (int c = start; c <= end && c != 0xFFFF; c++)
            {
                int glyph;
                if (rangeOffset == 0)
                {
                    // Example: for 'A' (65) with delta -29, the glyph is (65 - 29) & 0xFFFF = 36.
                    // The mask makes the sum wrap modulo 65536.
                    glyph = (c + delta) & 0xFFFF;
                }
                else
                {
                    // idRangeOffset is counted from the position of its own entry, so the glyph id
                    // sits rangeOffset bytes past it, plus 2 bytes for each codepoint after start.
                    int at = ranges + 2 * i + rangeOffset + 2 * (c - start);
                    if (at + 2 > t.Length) continue;
                    glyph = BinaryPrimitives.ReadUInt16BigEndian(t[at..]);
                    if (glyph != 0) glyph = (glyph + delta) & 0xFFFF;
                }
                if (glyph != 0) map[c] = glyph;
            }
        }
    }

    static void ReadFormat12(ReadOnlySpan<byte> t, Dictionary<int, int> map)
    {
        // numGroups is at byte 12. Each 12-byte group from byte 16 maps a run of codepoints to
        // consecutive glyphs starting at startGlyphID.
        int groups = (int)BinaryPrimitives.ReadUInt32BigEndian(t[12..]);
        for (int i = 0; i < groups; i++)
        {
            int entry = 16 + 12 * i;
            if (entry + 12 > t.Length) break;
            int start = (int)BinaryPrimitives.ReadUInt32BigEndian(t[entry..]);
            int end = (int)BinaryPrimitives.ReadUInt32BigEndian(t[(entry + 4)..]);
            int glyph = (int)BinaryPrimitives.ReadUInt32BigEndian(t[(entry + 8)..]);
            // Skips groups whose start became negative in the cast from uint, groups that run
            // backwards, and groups spanning more than 0x110000 codepoints. Later groups overwrite
            // earlier mappings.
            if (start < 0 || end < start || end - start > 0x110000) continue;
            for (int j = start; j <= end; j++) map[j] = glyph + (j - start);
        }
    }

    // ===== name =====

    /// <summary>
    /// 只取 Windows 平台的家族名（ID 1）和全名（ID 4），优先英文（0x0409）；
    /// 没有英文条目就退到第一条。
    /// </summary>
    static (string Family, string Full) ReadNames(ReadOnlySpan<byte> name)
    {
        // The name header has the record count at byte 2 and the string storage offset at byte 4.
        // Records are 12 bytes from byte 6: platform, encoding, language, nameID, length, offset.
        ushort count = BinaryPrimitives.ReadUInt16BigEndian(name[2..]);
        int storage = BinaryPrimitives.ReadUInt16BigEndian(name[4..]);
        string family = "", full = "", fallbackFamily = "", fallbackFull = "";
        for (int i = 0; i < count; i++)
        {
            int r = 6 + 12 * i;
            if (r + 12 > name.Length) break;
            ushort platform = BinaryPrimitives.ReadUInt16BigEndian(name[r..]);
            ushort language = BinaryPrimitives.ReadUInt16BigEndian(name[(r + 4)..]);
            ushort id = BinaryPrimitives.ReadUInt16BigEndian(name[(r + 6)..]);
            ushort length = BinaryPrimitives.ReadUInt16BigEndian(name[(r + 8)..]);
            ushort offset = BinaryPrimitives.ReadUInt16BigEndian(name[(r + 10)..]);
            if (id != 1 && id != 4) continue;
            // 只读 Windows 平台（3）的条目，按 UTF-16BE 解码
            if (platform != 3) continue;
            int at = storage + offset;
            if (at + length > name.Length) continue;
            string text = System.Text.Encoding.BigEndianUnicode.GetString(name.Slice(at, length));
            // A later English entry overwrites an earlier one, while each fallback keeps the first
            // non-English Windows entry. An empty English string counts as absent when the result
            // is chosen.
            if (language == 0x0409)
            {
                if (id == 1) family = text; else full = text;
            }
            else
            {
                if (id == 1 && fallbackFamily.Length == 0) fallbackFamily = text;
                if (id == 4 && fallbackFull.Length == 0) fallbackFull = text;
            }
        }
        return (family.Length > 0 ? family : fallbackFamily,
                full.Length > 0 ? full : fallbackFull);
    }
}
