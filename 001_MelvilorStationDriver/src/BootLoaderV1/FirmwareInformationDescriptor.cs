/*
 * Parses, rebuilds and validates the 14-byte firmware information block used by the version 1 boot
 * loader. The constructor reads the fields in order from a byte buffer, ToArray writes the same
 * fields back in that order, and IsInvalid screens a raw buffer before parsing. FirmwareVersion
 * and FlashDate convert between .NET values and the packed BCD fields wBCDFlashVersion and
 * wFlashDate, so setting either property changes what ToArray emits.
 */
using System;
using System.IO;


namespace Melvilor.Station.Driver.BootLoaderV1
{
    /// <summary>
    /// Encapsulates the Firmware Information Descriptor portion of the descriptor set for BSLv1
    /// </summary>
    public class FirmwareInformationDescriptor
    {

        /// <summary>
        /// Size is the full length including the trailing ProductID; MinimumSize leaves out that
        /// last ushort, so 12-byte blocks still parse.
        /// </summary>
        public const byte Size = 14;
        public const byte MinimumSize = 12;

        #region Data

        public byte bLength;

        public byte bVersion;

        public ushort wBCDFlashVersion;

        public uint wFlashDate;

        public ushort StartAddress;

        public ushort pFirmwareProductNameDescriptorString;

        public ushort ProductID;

        #endregion

        public FirmwareInformationDescriptor() { }
        public FirmwareInformationDescriptor(byte[] data, int offset)
        {
            // Only MinimumSize is required here, while IsInvalid demands the full Size, so a
            // 12-byte block parses but is reported invalid.
            if (data.Length - offset < FirmwareInformationDescriptor.MinimumSize)
                throw new ArgumentException("Data buffer is too small to instantiate FirmwareInformationDescriptor.");

            bLength = data[offset];
            offset++;
            bVersion = data[offset];
            offset++;

            // Fields sit at fixed offsets from the start: version at 2, date at 4, start address
            // at 8, name pointer at 10 and ProductID at 12.
            wBCDFlashVersion = BitConverter.ToUInt16(data, offset);
            offset += 2;

            wFlashDate = BitConverter.ToUInt32(data, offset);
            offset += 4;

            StartAddress = BitConverter.ToUInt16(data, offset);
            offset += 2;

            pFirmwareProductNameDescriptorString = BitConverter.ToUInt16(data, offset);
            offset += 2;
            // offset is now 12 past the start. When fewer than two bytes remain, ProductID becomes
            // 0xFFFF instead of being read.
            if (data.Length >= offset + 2)
                ProductID = BitConverter.ToUInt16(data, offset);
            else
                ProductID = 0xFFFF;
        }

        public byte[] ToArray()
        {

            // Always emits 14 bytes, including ProductID even when it was defaulted to 0xFFFF.
            // BinaryWriter writes the multi-byte fields little-endian.
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    bw.Write(bLength);
                    bw.Write(bVersion);
                    bw.Write(wBCDFlashVersion);
                    bw.Write(wFlashDate);
                    bw.Write(StartAddress);
                    bw.Write(pFirmwareProductNameDescriptorString);
                    bw.Write(ProductID);
                    return ms.ToArray();
                }
            }

        }

        #region Other

        /// <summary>
        /// Expects the descriptor at index 0 of data. Bytes 8 and 9 are StartAddress, so a start
        /// address of 0xFFFF marks the block invalid, as do a length byte below 14 and a version
        /// byte above 4.
        /// </summary>
        public static bool IsInvalid(byte[] data)
        {
            if (data.Length < FirmwareInformationDescriptor.Size ||
                data[0] < FirmwareInformationDescriptor.Size ||
                data[0] == 255 ||
                data[1] > 4 ||
                data[1] == 255 ||
                (data[8] == 0xFF && data[9] == 0xFF)) //if the firmware start address is 0xFFFF, this is a bad product id descriptor
                return true;
            return false;
        }
        #endregion

        public Version FirmwareVersion
        {
            set
            {
                // Build is split into two decimal digits, so it is expected to be 0–99. Example:
                // 1.2.34 gives low byte 0x12 and high byte 0x34, so wBCDFlashVersion is 0x3412.
                // Revision is not stored.
                int min = value.Build / 10;
                int max = value.Build % 10;

                wBCDFlashVersion = (ushort)((value.Major & 0xF) << 4);
                wBCDFlashVersion += (ushort)(value.Minor & 0xF);
                wBCDFlashVersion += (ushort)(((min & 0xF) << 0xC) + ((max & 0xF) << 0x8));
            }
            get
            {
                // A raw value of 0xFFFF yields null instead of a version.
                if (wBCDFlashVersion == 0xFFFF)
                {
                    return null;
                }
                else
                {
                    int lowerByte = wBCDFlashVersion & 0xFF;
                    int version = (lowerByte >> 4) & 0xF;
                    int subVersion = (lowerByte & 0xF);
                    // The high byte holds Build as two BCD digits, with the tens in its upper
                    // nibble, so 0x3412 reads back as 1.2.34.0.
                    int build = (wBCDFlashVersion >> 8) & 0xFF;
                    int build2 = (build >> 4) & 0xF;
                    build2 *= 10;
                    build2 += (build & 0xF);
                    return new Version(version, subVersion, build2, 0);
                }
            }
        }

        public DateTime FlashDate
        {
            get
            {
                // The low byte is the day and the next byte is the month, each as two BCD digits.
                // The year digits are split: bits 20–23 hold thousands, 16–19 hundreds, 28–31 tens
                // and 24–27 units. Example: 0x24200315 decodes to 2024-03-15.
                UInt32 day = wFlashDate;
                day = ((day & 0xF0) >> 4) * 10 + (day & 0xf);

                UInt32 month = wFlashDate >> 8;
                month = ((month & 0xF0) >> 4) * 10 + (month & 0xf);

                UInt32 year = (wFlashDate >> 16) & 0xFFFF;
                UInt32 year1 = (year & 0xF0) >> 4;
                year1 = year1 * 10 + (year & 0xF);
                year1 = year1 * 10 + ((year & 0xF000) >> 12);
                year1 = year1 * 10 + ((year & 0xF00) >> 8);

                // Zero components give MinValue. Other impossible dates, such as day 0x99 (99) or
                // month 13, make the DateTime constructor throw, and the catch also turns those
                // into MinValue.
                if (year1 == 0 || month == 0 || day == 0 || year1 == 0xFF)
                    return DateTime.MinValue;

                try
                {
                    return new DateTime((int)year1, (int)month, (int)day, 0, 0, 0, DateTimeKind.Local);
                }
                catch (Exception) //potentially garbage dates in firmware from weird cards
                {
                    return DateTime.MinValue;
                }
            }
            set
            {
                // Uses the same digit placement as the getter, so 2024-03-15 encodes back to
                // 0x24200315. Time of day and Kind are dropped.
                int year = value.Year;
                wFlashDate = (UInt32)(
                    ((year / 1000 % 10) << 20) +
                    ((year / 100 % 10) << 16) +
                    ((year / 10 % 10) << 28) +
                    ((year) % 10 << 24)
                );

                int month = value.Month;
                wFlashDate += (UInt32)(
                    ((month / 10 % 10) << 12) +
                    ((month) % 10 << 8)
                );

                int day = value.Day;
                wFlashDate += (UInt32)(
                    (day / 10 % 10 << 4) +
                    ((day) % 10)
                );
            }
        }
    }
}
