/*
 * Builds Motorola S-record text for the tests. Record encodes an address and its data as S1 or S2
 * lines with count and checksum. Write frames the lines with fixed S0 and S9 records in a new
 * temporary .S19 file, and Load parses that file as a FlashFile. The other helpers make payloads:
 * filler bytes, little-endian information descriptors and USB string descriptors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WFlash;

namespace Melvilor.Tests
{
    /// <summary>
    /// Writes small S19 firmware images for the tests.
    /// </summary>
    static class Images
    {
        /// <summary>
        /// S1 or S2 lines of at most 32 data bytes each.
        /// </summary>
        public static string Record(uint address, params byte[] data)
        {
            // Longer data splits recursively: 40 bytes at 0x1000 become 32 bytes at 0x1000 and 8
            // at 0x1020, and each part picks S1 or S2 by its own address.
            if (data.Length > 32)
                return Record(address, data.Take(32).ToArray()) + "\n" + Record(address + 32, data.Skip(32).ToArray());

            List<byte> body = new List<byte>();
            string type = address > 0xFFFF ? "S2" : "S1";
            // The count byte covers address, data and checksum: two address bytes plus one for S1,
            // three plus one for S2.
            body.Add((byte)(data.Length + (address > 0xFFFF ? 4 : 3)));
            if (address > 0xFFFF)
                body.Add((byte)(address >> 16));
            body.Add((byte)(address >> 8));
            body.Add((byte)address);
            body.AddRange(data);
            // One's complement of the sum's low byte. Record(0x1000, 0xAA) sums 04+10+00+AA =
            // 0xBE, which gives the line "S1041000AA41".
            byte checksum = (byte)~body.Sum(b => b);
            return type + BitConverter.ToString(body.ToArray()).Replace("-", "") + checksum.ToString("X2");
        }

        public static string Write(params string[] lines)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".S19");
            // Each call writes a new file named by a fresh GUID, so no two images share a path.
            File.WriteAllLines(path, new[] { "S0030000FC" }.Concat(lines).Concat(new[] { "S9030000FC" }));
            return path;
        }

        internal static FlashFile Load(params string[] lines)
        {
            return new FlashFile(Write(lines));
        }

        public static byte[] Bytes(int count, int seed)
        {
            // Values wrap modulo 256: seed 250 gives 250, 1, 8, ...
            return Enumerable.Range(0, count).Select(i => (byte)(seed + i * 7)).ToArray();
        }

        /// <summary>
        /// A first-layout firmware information descriptor: BCD version, BCD date, start address
        /// 0xC000 and product id.
        /// </summary>
        public static byte[] V1Information(ushort bcdVersion, uint bcdDate, ushort productId)
        {
            return new byte[] { 14, 4, (byte)bcdVersion, (byte)(bcdVersion >> 8), (byte)bcdDate, (byte)(bcdDate >> 8),
                (byte)(bcdDate >> 16), (byte)(bcdDate >> 24), 0x00, 0xC0, 0x00, 0xFE, (byte)productId, (byte)(productId >> 8) };
        }

        /// <summary>
        /// A second-layout descriptor with vectors at 0xEF80-0xEFFF, for the given hardware.
        /// </summary>
        public static byte[] V2Information(ushort bcdVersion, int year, int month, int day, ushort productId, ushort bcdHardware)
        {
            return new byte[] { 18, 16, (byte)bcdVersion, (byte)(bcdVersion >> 8), (byte)year, (byte)(year >> 8), (byte)month, (byte)day,
                0x00, 0xC0, 0x80, 0xEF, 0xFF, 0xEF, (byte)productId, (byte)(productId >> 8), (byte)bcdHardware, (byte)(bcdHardware >> 8) };
        }

        public static byte[] StringDescriptor(string text)
        {
            byte[] unicode = System.Text.Encoding.Unicode.GetBytes(text);
            // Length is the UTF-16 byte count plus 2, and the type is 3, so "AB" gives a 6-byte
            // descriptor.
            return new byte[] { (byte)(unicode.Length + 2), 3 }.Concat(unicode).ToArray();
        }
    }
}
