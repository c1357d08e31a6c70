/*
 * Validates realm names, encodes them as GBK and patches them into the client's server-list file,
 * whose records each start with a 39-byte header masked with Key. Group maps a realm id to its
 * number, DisplayName shortens the label, and NameBytes turns it into at most 32 bytes. Rewrite
 * replaces the name field of matching records in a copy of the file. SyncSelected chains these for
 * one realm and writes to disk only when bytes change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public static class GameRealmNames
{
    private static readonly byte[] Key = { 0x00, 0x00, 0x00 };
    private static readonly Encoding Chinese = CreateEncoding();

    private static Encoding CreateEncoding()
    {
        return Encoding.GetEncoding(
            936,
            EncoderFallback.ExceptionFallback,
            DecoderFallback.ExceptionFallback);
    }

    /// <summary>
    /// Only "local-1" and "area-2" to "area-12" map to groups 1 to 12; anything else gives 0.
    /// </summary>
    public static short Group(string id)
    {
        if (id == "local-1") return 1;
        for (short group = 2; group <= 12; group++)
            if (id == "area-" + group) return group;
        return 0;
    }

    public static byte[] NameBytes(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new InvalidDataException("区服名称不能为空。");
        foreach (char c in name)
            if (char.IsControl(c) || c == '"' || c == '\\')
                throw new InvalidDataException("区服名称不能包含控制字符、英文双引号或反斜杠。");

        byte[] bytes;
        try
        {
            // 使用确定的 GBK（Code Page 936）和异常回退进行转换，不允许静默改成“?”。
            bytes = Chinese.GetBytes(name);
        }
        catch (EncoderFallbackException)
        {
            // 英文、数字与GBK支持的简体中文都可安全保存；表情等不在GBK中的字符不能
            // 被写成替换符或乱码。
            throw new InvalidDataException("游戏选区名称只支持简体中文、英文、数字及 GBK 字符，不能使用表情等字符。");
        }
        // The limit leaves room for at least one zero byte in the 33-byte name field that Rewrite
        // fills.
        if (bytes.Length > 32)
            throw new InvalidDataException("游戏选区名称最多32字节（通常为16个汉字），请缩短区名或日期说明。");
        return bytes;
    }

    // 同步到客户端时，去掉括号后的服务器日期/维护说明，再截断成4个字符（最多8字节），不会写入部分汉字。
    public static string DisplayName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new InvalidDataException("区服名称不能为空。");

        // Only the first bracket of any of the four kinds counts. Example: "Alpha Realm (new)"
        // becomes "Alpha Realm" after trimming and "Alph" after the cut.
        int marker = name.IndexOfAny(new[] { '（', '(', '【', '[' });
        if (marker >= 0)
            name = name.Substring(0, marker);
        name = name.Trim();
        if (name.Length == 0)
            throw new InvalidDataException("区服名称不能只有日期或括号说明。");
        return name.Substring(0, Math.Min(4, name.Length));
    }

    public static byte[] Rewrite(byte[] source, IDictionary<short, string> names)
    {
        // Files over 1 MiB are refused before any parsing.
        if (source == null || source.Length == 0 || source.Length > 1048576)
            throw new InvalidDataException("游戏选区名称文件大小异常。");

        Dictionary<short, byte[]> bytesByGroup = new Dictionary<short, byte[]>();
        foreach (KeyValuePair<short, string> pair in names)
        {
            if (pair.Key < 1 || pair.Key > 12) throw new InvalidDataException("只允许同步1至12区名称。");
            bytesByGroup.Add(pair.Key, NameBytes(pair.Value));
        }

        byte[] updated = (byte[])source.Clone();
        HashSet<short> seen = new HashSet<short>();
        int offset = 0;
        // Record layout after unmasking: bytes 0–1 the group number, 2–34 the zero-padded name,
        // 37–38 the length of the trailing data, which follows the header and is copied unchanged.
        while (offset < source.Length)
        {
            if (source.Length - offset < 39)
                throw new InvalidDataException("游戏选区名称文件不完整。");

            byte[] plain = new byte[39];
            // Key is applied by position within the record, so each record restarts the key cycle
            // at its own offset.
            for (int i = 0; i < plain.Length; i++)
                plain[i] = (byte)(source[offset + i] ^ Key[i % Key.Length]);
            short group = BitConverter.ToInt16(plain, 0);
            int nextLength = BitConverter.ToUInt16(plain, 37);
            // Rejects a group below 1, a group seen earlier, an empty trailer, or a trailer longer
            // than the bytes left.
            if (group < 1 || !seen.Add(group) || nextLength < 1 || nextLength > source.Length - offset - 39)
                throw new InvalidDataException("游戏选区编号重复或文件格式异常。");

            if (bytesByGroup.ContainsKey(group))
            {
                byte[] replacement = bytesByGroup[group];
                // Writes all 33 name bytes, padding with zeros, with i + 2 keeping the key aligned
                // to the byte's place in the record; bytes 35–36 and the trailer keep their
                // original values.
                for (int i = 0; i < 33; i++)
                    updated[offset + 2 + i] = (byte)((i < replacement.Length ? replacement[i] : 0) ^ Key[(i + 2) % Key.Length]);
            }
            // Example: a trailer length of 100 moves the next record 139 bytes on.
            offset += 39 + nextLength;
        }
        // Checked after the whole file is parsed, so a missing group throws and no partial result
        // is returned.
        foreach (short group in bytesByGroup.Keys)
            if (!seen.Contains(group)) throw new InvalidDataException("客户端缺少对应区服编号：" + group);
        return updated;
    }

    // 首次修改前保存原始文件备份，再经临时文件替换写入新的选区名称。
    public static void SyncSelected(string client, string id, string name)
    {
        // Ids without a group are skipped silently.
        short group = Group(id);
        if (group == 0) return;
        name = DisplayName(name);
        string file = Path.Combine(client, "Data", "Local", "Eng", "serverlist.bmd");
        byte[] source = File.ReadAllBytes(file);
        byte[] updated = Rewrite(source, new Dictionary<short, string> { { group, name } });
        bool changed = false;
        // Rewrite returns a clone of the same length, so an index-by-index comparison is enough.
        for (int i = 0; i < source.Length; i++) if (source[i] != updated[i]) { changed = true; break; }
        if (!changed) return;

        string backup = file + ".before-gm-name-sync.bak";
        // An existing backup is never overwritten, so it keeps the file as it was before the first
        // change.
        if (!File.Exists(backup)) File.WriteAllBytes(backup, source);
        // A random temp name avoids clashing with leftovers from an earlier run.
        string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temp, updated);
            File.Replace(temp, file, null);
        }
        finally
        {
            // Also runs when writing or replacing failed, so the temp file is not left behind.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
