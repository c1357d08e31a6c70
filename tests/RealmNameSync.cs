/*
 * Tests the serverlist.bmd name rewriter on byte files built in memory, and the sync that writes a
 * selected realm's name into a client folder. Record and File build the expected bytes as well, so
 * results are compared whole, byte for byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SyroVel.Specs
{
    public class RealmNameSync
    {
        /// <summary>
        /// One serverlist.bmd record: a 39-byte header (group, 33-byte name, two other bytes, the
        /// length of what follows) and that many bytes.
        /// </summary>
        static byte[] Record(short group, string name, int tail)
        {
            // Every byte starts as 0xAB, so the two unnamed header bytes and the tail hold a known
            // filler that a rewrite must leave intact.
            byte[] record = Enumerable.Repeat((byte)0xAB, 39 + tail).ToArray();
            BitConverter.GetBytes(group).CopyTo(record, 0);
            // Names are encoded in code page 936, then cut or zero-padded to the 33-byte field.
            byte[] text = Encoding.GetEncoding(936).GetBytes(name);
            for (int i = 0; i < 33; i++) record[2 + i] = i < text.Length ? text[i] : (byte)0;
            // The tail length goes at offset 37, after the 2-byte group and the 33-byte name.
            BitConverter.GetBytes((ushort)tail).CopyTo(record, 37);
            return record;
        }

        static byte[] File(params byte[][] records) { return records.SelectMany(r => r).ToArray(); }

        [Fact]
        public void RewriteChangesOnlyTheNamedGroupAndRefusesBadFilesAndNames()
        {
            byte[] source = File(Record(1, "一区原来的名字", 4), Record(2, "二区", 3));
            // Only group 2's name changes; group 1's bytes come back identical.
            Assert.Equal(File(Record(1, "一区原来的名字", 4), Record(2, "新区", 3)), GameRealmNames.Rewrite(source, new Dictionary<short, string> { { 2, "新区" } }));

            var two = new Dictionary<short, string> { { 2, "新区" } };
            // Refused in turn: a group appearing twice, a file one byte short, a group absent from
            // the file, 17 × '区' (34 bytes, over the 33-byte field), and a character code page 936
            // cannot encode.
            Assert.Throws<InvalidDataException>(() => GameRealmNames.Rewrite(File(Record(2, "二区", 3), Record(2, "又二区", 3)), two));
            Assert.Throws<InvalidDataException>(() => GameRealmNames.Rewrite(source.Take(source.Length - 1).ToArray(), two));
            Assert.Throws<InvalidDataException>(() => GameRealmNames.Rewrite(source, new Dictionary<short, string> { { 3, "三区" } }));
            Assert.Throws<InvalidDataException>(() => GameRealmNames.Rewrite(source, new Dictionary<short, string> { { 2, new string('区', 17) } }));
            Assert.Throws<InvalidDataException>(() => GameRealmNames.Rewrite(source, new Dictionary<short, string> { { 2, "区\U0001F600" } }));
        }

        [Fact]
        public void SyncSelectedBacksUpOnceAndLeavesAnUnchangedFileAlone()
        {
            string client = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Client");
            string list = Path.Combine(client, "Data", "Local", "Eng", "serverlist.bmd");
            string backup = list + ".before-gm-name-sync.bak";
            Directory.CreateDirectory(Path.GetDirectoryName(list));
            byte[] original = File(Record(1, "一区", 2), Record(2, "二区", 2));
            System.IO.File.WriteAllBytes(list, original);
            try
            {
                Assert.Equal("第一大区", GameRealmNames.DisplayName("第一大区服（维护）"));
                // The bracketed note after the name is dropped, so only 新区 reaches the file.
                GameRealmNames.SyncSelected(client, "area-2", "新区（12月13日开放）");
                Assert.Equal(File(Record(1, "一区", 2), Record(2, "新区", 2)), System.IO.File.ReadAllBytes(list));
                GameRealmNames.SyncSelected(client, "area-2", "再开区");
                // The first sync made the backup; the second leaves it holding the original bytes.
                Assert.Equal(original, System.IO.File.ReadAllBytes(backup));
                Assert.Equal(File(Record(1, "一区", 2), Record(2, "再开区", 2)), System.IO.File.ReadAllBytes(list));

                System.IO.File.Delete(backup);
                // Writing the same name again would not change the file, so no backup is made.
                GameRealmNames.SyncSelected(client, "area-2", "再开区");
                Assert.False(System.IO.File.Exists(backup));
            }
            finally { Directory.Delete(Path.GetDirectoryName(client), true); }
        }
    }
}
