/*
 * Turns registry text into real hive files for the fixtures. Write merges .reg text into a freshly
 * built empty hive by running hivexregedit; Run launches that tool and fails the test on a nonzero
 * exit. BigData then patches a written hive's bytes so one value is stored as Windows stores large
 * data. Hex and Utf16Hex render bytes and strings in the .reg hex form the fixture texts embed,
 * and Folder and Partition give each fixture an empty directory and a Partition over it. Test
 * parallelization is turned off for the whole assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using DORREVEX.DF.Domain;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DORREVEX.DF.RegistryService.Tests
{
    /// <summary>
    /// Builds hive files from registry text: a minimal empty hive, then hivexregedit --merge.
    /// </summary>
    public static class Hives
    {
        /// <summary>
        /// Writes the hive at path. Keys are given from the hive's root ("[Microsoft\Windows]"),
        /// their parents are added, and "[-key]" deletes a key written before.
        /// </summary>
        public static void Write(string path, string regText)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Each call starts from an empty hive, so it replaces any hive already at path.
            File.WriteAllBytes(path, EmptyHive());
            var reg = new StringBuilder("Windows Registry Editor Version 5.00\n\n");
            // Case-insensitive, like registry key names; a parent is written once, however many
            // children name it.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in regText.Replace("\r", "").Split('\n').Select(l => l.Trim()))
            {
                // Every key, deleted or not, gets a leading backslash so its path is taken from
                // the hive's root.
                if (line.StartsWith("[-"))
                    reg.Append("\n[-\\" + line.Substring(2) + "\n");
                else if (line.StartsWith("["))
                {
                    var parts = line.Trim('[', ']').Split('\\');
                    for (var i = 1; i <= parts.Length; i++)
                    {
                        var key = string.Join("\\", parts.Take(i));
                        // The key itself is always written, even if already seen, so the value
                        // lines after it attach to it: "[A\B]" after "[A\B\C]" writes only [\A\B]
                        // again.
                        if (seen.Add(key) || i == parts.Length)
                            reg.Append("\n[\\" + key + "]\n");
                    }
                }
                else if (line.Length > 0)
                    reg.Append(line + "\n");
            }
            var regFile = path + "_reg";
            File.WriteAllText(regFile, reg.ToString());
            // Run fails the test with hivexregedit's error text if the merge fails.
            Run("hivexregedit", $"--merge \"{path}\" \"{regFile}\"");
            File.Delete(regFile);
        }

        public static void Run(string exe, string args)
        {
            var info = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardError = true };
            using (var process = Process.Start(info))
            {
                // stderr is read to the end before waiting, so a child that fills the pipe cannot
                // block while this waits for its exit.
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, exe + ": " + error);
            }
        }

        /// <summary>
        /// A hive holding only its root key (with its security record).
        /// </summary>
        private static byte[] EmptyHive()
        {
            // 0x2000 bytes: the 4096-byte base block, then one 4096-byte hbin.
            var b = new byte[0x2000];
            // Writes the values as consecutive little-endian dwords, starting at offset at.
            void Put(int at, params uint[] values)
            {
                for (var i = 0; i < values.Length; i++)
                    BitConverter.GetBytes(values[i]).CopyTo(b, at + i * 4);
            }
            Encoding.ASCII.GetBytes("regf").CopyTo(b, 0);
            Put(4, 1, 1, 0, 0, 1, 3, 0, 1, 0x20, 0x1000, 1);
            // The checksum is the XOR of the dwords before 0x1FC, so it is taken after every other
            // base block write.
            uint sum = 0;
            for (var i = 0; i < 0x1FC; i += 4)
                sum ^= BitConverter.ToUInt32(b, i);
            Put(0x1FC, sum);
            Encoding.ASCII.GetBytes("hbin").CopyTo(b, 0x1000);
            Put(0x1004, 0, 0x1000);
            // A negative cell size marks a cell in use; this cell is the root key, named ROOT
            // below.
            Put(0x1020, unchecked((uint)-88), 0x2C6B6E);
            Put(0x1020 + 20, 0, 0, 0, 0xFFFFFFFF, 0xFFFFFFFF, 0, 0xFFFFFFFF, 0x78, 0xFFFFFFFF);
            Put(0x1020 + 76, 4);
            Encoding.ASCII.GetBytes("ROOT").CopyTo(b, 0x1020 + 80);
            // The security cell the root key refers to.
            Put(0x1078, unchecked((uint)-48), 0x6B73, 0x78, 0x78, 1, 20, 0x80040001);
            // The rest of the bin is one free cell, so its size is positive.
            Put(0x10A8, 0x2000 - 0x10A8);
            return b;
        }

        /// <summary>
        /// Moves the data of the value named name into a big-data record (db) in a new hbin, one
        /// cell a 16344-byte segment, as Windows keeps data over 16344 bytes; hivex keeps it in one cell.
        /// </summary>
        public static void BigData(string path, string name)
        {
            var hive = File.ReadAllBytes(path);
            // Finds the vk cell by its signature, the name's length and the ASCII name at +20; the
            // first match wins.
            var vk = Enumerable.Range(0x1000, hive.Length - 0x1100).First(i => hive[i] == 'v' && hive[i + 1] == 'k'
                && BitConverter.ToUInt16(hive, i + 2) == name.Length && Encoding.ASCII.GetString(hive, i + 20, name.Length) == name);
            // Hive offsets count from the first hbin at 0x1000, and +4 skips the cell's size
            // field; the data length is read from vk+4.
            var data = hive.Skip(0x1000 + 4 + BitConverter.ToInt32(hive, vk + 8)).Take(BitConverter.ToInt32(hive, vk + 4)).ToArray();
            // For example, 20000 bytes give (20000 + 16343) / 16344 = 2 segments, of 16344 and
            // 3656 bytes.
            var segments = Enumerable.Range(0, (data.Length + 16343) / 16344).Select(i => data.Skip(i * 16344).Take(16344).ToArray()).ToList();
            // A cell's size is its content plus the 4-byte size field, rounded up to 8: 12 gives
            // 16, and 3656 gives 3664.
            int Size(int length) => (length + 11) & ~7;
            // The new bin starts at the file's old end, expressed as an offset from the first
            // hbin.
            var bin = hive.Length - 0x1000;
            var offsets = new List<int>();
            // Segments follow the 0x20-byte bin header, the db cell and the offset-list cell.
            var at = bin + 0x20 + Size(12) + Size(segments.Count * 4);
            foreach (var segment in segments)
            {
                offsets.Add(at);
                at += Size(segment.Length);
            }
            // Rounded up to 4096, keeping at least 8 bytes for the closing free cell; for 20000
            // bytes, 64 + 16352 + 3664 + 8 = 20088 gives 20480.
            var binSize = (at - bin + 8 + 0xFFF) & ~0xFFF;
            var cells = new List<byte>(Encoding.ASCII.GetBytes("hbin"));
            cells.AddRange(BitConverter.GetBytes(bin).Concat(BitConverter.GetBytes(binSize)).Concat(new byte[20]));
            void Cell(IEnumerable<byte> content)
            {
                var bytes = content.ToArray();
                // The negative size marks the cell as used, and the content is zero-padded to that
                // size.
                cells.AddRange(BitConverter.GetBytes(-Size(bytes.Length)).Concat(bytes).Concat(new byte[Size(bytes.Length) - 4 - bytes.Length]));
            }
            // The db cell: its signature, the segment count, the offset of the list cell, then 4
            // zero bytes, for 12 bytes in all.
            Cell(Encoding.ASCII.GetBytes("db").Concat(BitConverter.GetBytes((ushort)segments.Count)).Concat(BitConverter.GetBytes(bin + 0x20 + Size(12))).Concat(new byte[4]));
            Cell(offsets.SelectMany(BitConverter.GetBytes));
            segments.ForEach(Cell);
            // Whatever remains of the bin becomes one free cell.
            cells.AddRange(BitConverter.GetBytes(binSize - cells.Count).Concat(new byte[binSize - cells.Count - 4]));
            // The vk now points at the db cell, while its length stays the full data length.
            BitConverter.GetBytes(bin + 0x20).CopyTo(hive, vk + 8);
            // Updates the base block's total size of hbins.
            BitConverter.GetBytes(bin + binSize).CopyTo(hive, 0x28);
            File.WriteAllBytes(path, hive.Concat(cells).ToArray());
        }

        public static string Hex(IEnumerable<byte> bytes)
        {
            return string.Join(",", bytes.Select(x => x.ToString("x2")));
        }

        public static string Utf16Hex(params string[] strings)
        {
            // One string gives its UTF-16 with one NUL, as for REG_SZ. More than one gives each
            // string NUL-ended plus a final NUL, as for REG_MULTI_SZ.
            return Hex(Encoding.Unicode.GetBytes(string.Concat(strings.Select(s => s + "\0")) + (strings.Length > 1 ? "\0" : "")));
        }

        /// <summary>
        /// A fresh folder for a partition.
        /// </summary>
        public static string Folder(string name)
        {
            // The last folder is named E, matching the Name that Partition gives.
            var folder = Path.Combine(Path.GetTempPath(), "RegistryServiceTests", name, "E");
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static Partition Partition(string folder, EnumOSType osType, bool isCurrentOS = false)
        {
            return new Partition(folder)
            {
                Name = "E",
                NameDesc = "E:",
                ID = "E",
                OSType = osType,
                OSVersion = osType.ToString(),
                SystemName = osType.ToString(),
                IsCurrentOS = isCurrentOS
            };
        }
    }
}
