/*
 * Checks firmware image handling and the logger. FlashFile loads S-records, merges records that
 * touch, and reads the BootLoaderV1 and BootLoaderV2 descriptor layouts through per-MCU address
 * aliases. It also decides compatibility with given hardware, extracts the vector table and splits
 * data into transfer-sized records. Images builds the inputs from addressed records, byte runs and
 * descriptor blocks. A descriptor lookup takes a nominal address such as 0xEE00 plus an MCU
 * family, so the same image can be found under one family and missed under another. The last
 * classes pin the HardwareInformation equality rules and the Logger's roll-over to a backup file.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Melvilor.Station.Driver;
using WFlash;
using Xunit;

namespace Melvilor.Tests
{
    public class FlashFileTests
    {
        [Fact]
        public void AdjacentRecordsAreMergedAndGapsKept()
        {
            // 0xC000 + 16 = 0xC010, so the two 16-byte records touch and merge into one record at
            // 0xC000 even though they are given out of order. The record at 0x3C8000 stays
            // separate because of the gap.
            FlashFile file = Images.Load(
                Images.Record(0xC010, Images.Bytes(16, 2)),
                Images.Record(0xC000, Images.Bytes(16, 1)),
                Images.Record(0x3C8000, Images.Bytes(8, 3)));

            SRecord[] records = file.FetchData().ToArray();

            Assert.Equal(new uint[] { 0xC000, 0x3C8000 }, records.Select(r => r.Address));
            Assert.Equal(Images.Bytes(16, 1).Concat(Images.Bytes(16, 2)), records[0].Data);
        }

        /// <summary>
        /// The three cases are an S1 line with a bad checksum, a line shorter than its 0x13 count
        /// byte requires, and a file whose only record is an S5 count record, which carries no
        /// data.
        /// </summary>
        [Theory]
        [InlineData("S1130000FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF00", "Checksum error in Firmware file line 2")]
        [InlineData("S1130000FFFF", "Invalid line length in S1 record at line 2.")]
        [InlineData("S5030001FB", "Invalid Firmware file.  No recognized S records.")]
        public void BrokenFilesAreRejected(string line, string message)
        {
            // ThrowsAny accepts any exception type, but the message text, including its spacing
            // and line number, must match exactly.
            Exception error = Assert.ThrowsAny<Exception>(() => Images.Load(line));
            Assert.Equal(message, error.Message);
        }

        [Fact]
        public void FirstLayoutGivesVersionDateAndPartNumber()
        {
            FlashFile file = Images.Load(
                Images.Record(0xEE00, Images.V1Information(0x2513, 0x12200315, 0xFFFF)),
                Images.Record(0xFE00, Images.StringDescriptor("BPT0300")));

            // The version word 0x2513 reads as 1.3 from the low byte and build 25 from the high
            // byte, and 0x12200315 reads as 2012-03-15. The part number comes from the string
            // descriptor placed at 0xFE00.
            FirmwareInformation firmware = file.GetFirmwareInformation(MCU.HCS12, 0xEE00);
            HardwareInformation hardware = file.GetHardwareInformation(MCU.HCS12, 0xEE00);

            Assert.Equal(new Version(1, 3, 25, 0), firmware.Version);
            Assert.Equal(new DateTime(2012, 3, 15), firmware.FlashDate);
            Assert.Equal(0xC000u, firmware.ResetAddress);
            Assert.Equal(0xFFFF, hardware.ProductId);
            Assert.Equal("BPT0300", hardware.PartNumber);
        }

        [Fact]
        public void FirstLayoutCompatibilityNeedsPartNumberAndMatchesProductIdOrPart()
        {
            FlashFile product = Images.Load(Images.Record(0xEE00, Images.V1Information(0x0512, 0x24200315, 0x0002)));
            FlashFile part = Images.Load(
                Images.Record(0xFFAE00, Images.V1Information(0x0120, 0x25200812, 0xFFFF)),
                Images.Record(0xFFBE00, Images.StringDescriptor("BPT0300")));

            // With ProductId 0x0002, a matching product id passes even though the part numbers
            // differ, but hardware with no part number fails. With ProductId 0xFFFF, the part
            // number must match instead. The same part file fails under HCS12, so the family
            // decides whether the descriptor at 0xFFAE00 is found.
            Assert.True(product.IsCompatible(MCU.HCS12, 0xEE00, new HardwareInformation(0x0002, null, "BPT0099")));
            Assert.False(product.IsCompatible(MCU.HCS12, 0xEE00, new HardwareInformation(0x0002, null)));
            Assert.False(product.IsCompatible(MCU.HCS12, 0xEE00, new HardwareInformation(0x0003, null, "BPT0099")));
            Assert.True(part.IsCompatible(MCU.HCS12X, 0xEE00, new HardwareInformation(0xFFFF, null, "BPT0300")));
            Assert.False(part.IsCompatible(MCU.HCS12X, 0xEE00, new HardwareInformation(0xFFFF, null, "BPT0400")));
            Assert.False(part.IsCompatible(MCU.HCS12, 0xEE00, new HardwareInformation(0xFFFF, null, "BPT0300")));
        }

        [Fact]
        public void SecondLayoutGivesVersionDateAndCompatibleHardware()
        {
            FlashFile file = Images.Load(Images.Record(0xEE00, Images.V2Information(0x1300, 2025, 7, 4, 0x000E, 0x0100)));

            FirmwareInformation firmware = file.GetFirmwareInformation(MCU.Unknown, 0xEE00);

            Assert.Equal(new Version(1, 3, 0, 0), firmware.Version);
            Assert.Equal(new DateTime(2025, 7, 4), firmware.FlashDate);
            Assert.Equal(new HardwareInformation(0x000E, new Version(0, 1, 0, 0)), file.GetHardwareInformation(MCU.Unknown, 0xEE00));
            Assert.True(file.IsCompatible(MCU.Unknown, 0xEE00, new HardwareInformation(0x000E, new Version(0, 1, 0, 0))));
            Assert.False(file.IsCompatible(MCU.Unknown, 0xEE00, new HardwareInformation(0x000E, new Version(0, 2, 0, 0))));
        }

        [Fact]
        public void WithoutInformationThereIsNothingToReadOrFlash()
        {
            FlashFile file = Images.Load(Images.Record(0xC000, Images.Bytes(32, 1)));

            // With no descriptor at any alias of 0xEE00, each lookup returns null and IsCompatible
            // returns false rather than throwing.
            Assert.Null(file.GetFirmwareInformation(MCU.HCS12, 0xEE00));
            Assert.Null(file.GetHardwareInformation(MCU.HCS12, 0xEE00));
            Assert.False(file.IsCompatible(MCU.HCS12, 0xEE00, new HardwareInformation(2, null, "BPT0099")));
            Assert.Null(file.ExtractVectors(MCU.HCS12, 0xEE00));
        }

        [Fact]
        public void VectorsComeFromTheFixedTableOrTheDescriptorsRange()
        {
            FlashFile first = Images.Load(
                Images.Record(0xEE00, Images.V1Information(0x0512, 0x24200315, 0x0002)),
                Images.Record(0xFFAF80, Images.Bytes(16, 4)));
            FlashFile second = Images.Load(
                Images.Record(0xEE00, Images.V2Information(0x1300, 2025, 7, 4, 0x000E, 0x0100)),
                Images.Record(0xEF81, Images.Bytes(15, 5)));

            // The first layout on HCS12X takes a fixed table of 0x80 bytes at 0xFFAF80, even
            // though only 16 bytes were written. The second takes VectorStart 0xEF80 from its
            // descriptor, so byte 0 sits before the record at 0xEF81 and reads 0xFF.
            SRecord firstVectors = first.ExtractVectors(MCU.HCS12X, 0xEE00);
            SRecord secondVectors = second.ExtractVectors(MCU.Unknown, 0xEE00);

            Assert.Equal(0xFFAF80u, firstVectors.Address);
            Assert.Equal(0x80, firstVectors.Data.Length);
            Assert.Equal(0xEF80u, secondVectors.Address);
            Assert.Equal(0xFF, secondVectors.Data[0]);
            Assert.Equal(Images.Bytes(15, 5), secondVectors.Data.Skip(1).Take(15));
        }

        [Fact]
        public void RecordsAreSplitAtPageBoundariesAndToTheTransferSize()
        {
            // The two records touch (0x3C81F0 + 32 = 0x3C8210), and the range end 0x3C821F is
            // inclusive.
            FlashFile file = Images.Load(Images.Record(0x3C81F0, Images.Bytes(32, 1)), Images.Record(0x3C8210, Images.Bytes(32, 2)));

            SRecord[] records = file.ExtractRecords(0x3C8000, 0x3C821F, 12).ToArray();

            Assert.Equal(new uint[] { 0x3C81F0, 0x3C81FC, 0x3C8200, 0x3C820C, 0x3C8218 }, records.Select(r => r.Address));
            // Chunks of 12 start at 0x3C81F0, the next holds only 4 bytes because it stops at the
            // 0x3C8200 boundary, then come 12 and 12, and the last 8 bytes end at 0x3C821F.
            Assert.Equal(new[] { 12, 4, 12, 12, 8 }, records.Select(r => r.Data.Length));
            // Align splits a 0x200-byte record that starts at 0x10000100 where it crosses
            // 0x10000200.
            Assert.Equal(new uint[] { 0x10000100, 0x10000200 }, new SRecord(0x10000100, new byte[0x200]).Align().Select(r => r.Address));
            // The S1 checksum follows the Motorola format. The count is 0x13 (2 address, 16 data
            // and 1 checksum byte), and 0x13 + 0xFF + 0xF0 = 0x202, whose low byte 0x02
            // complements to 0xFD.
            Assert.Contains("S113FFF000000000000000000000000000000000FD", new SRecord(0xFFF0, new byte[16]).ToString(SRecord.RecordType.S1));
        }
    }

    public class InformationTests
    {
        [Fact]
        public void AliasesFollowEachFamilysPaging()
        {
            // Each alias list starts with the address as given. HCS12 and HCS12X each add one
            // other form, Unknown yields three candidates, and Default yields only the address
            // itself.
            Assert.Equal(new uint[] { 0x4123, 0x3E8123 }, MCU.HCS12.EnumerateAliases(0x4123));
            Assert.Equal(new uint[] { 0x3F8010, 0xC010 }, MCU.HCS12.EnumerateAliases(0x3F8010));
            Assert.Equal(new uint[] { 0xC010, 0xFF8010 }, MCU.HCS12X.EnumerateAliases(0xC010));
            Assert.Equal(new uint[] { 0xFD8123, 0x4123 }, MCU.HCS12X.EnumerateAliases(0xFD8123));
            Assert.Equal(new uint[] { 0xEE00, 0x3FAE00, 0xFFAE00 }, MCU.Unknown.EnumerateAliases(0xEE00));
            Assert.Equal(new uint[] { 0x2000 }, MCU.Default.EnumerateAliases(0x2000));
        }

        [Fact]
        public void HardwareMatchesOnProductPartAndAnyVersionWhenOneIsMissing()
        {
            // A null version matches any version, but a missing part number does not match a given
            // one. The hash code must ignore the version so that equal objects hash alike.
            HardwareInformation hardware = new HardwareInformation(6, new Version(0, 1, 0, 0), "BPT0400");

            Assert.Equal(hardware, new HardwareInformation(6, null, "BPT0400"));
            Assert.Equal(hardware.GetHashCode(), new HardwareInformation(6, null, "BPT0400").GetHashCode());
            Assert.NotEqual(hardware, new HardwareInformation(6, new Version(0, 2, 0, 0), "BPT0400"));
            Assert.NotEqual(hardware, new HardwareInformation(6, new Version(0, 1, 0, 0)));
            Assert.NotEqual(hardware, new HardwareInformation(7, new Version(0, 1, 0, 0), "BPT0400"));
            // Bytes 6, 0 give product 6, and 34 12 give the little-endian word 0x1234, read as one
            // BCD digit per version part. GetBcdVersion packs the same way and uses 0 for missing
            // parts, so 1.2 becomes 0x1200.
            Assert.Equal(new HardwareInformation(new byte[] { 6, 0, 0x34, 0x12 }, 0), new HardwareInformation(6, new Version(1, 2, 3, 4)));
            Assert.Equal(0x1234, HardwareInformation.GetBcdVersion(new Version(1, 2, 3, 4)));
            Assert.Equal(0x1200, HardwareInformation.GetBcdVersion(new Version(1, 2)));
        }

        [Fact]
        public void FirstLayoutDescriptorDecodesAndEncodesBcd()
        {
            Melvilor.Station.Driver.BootLoaderV1.FirmwareInformationDescriptor descriptor =
                new Melvilor.Station.Driver.BootLoaderV1.FirmwareInformationDescriptor(Images.V1Information(0x2513, 0x12200315, 2), 0);
            Assert.Equal(new Version(1, 3, 25, 0), descriptor.FirmwareVersion);
            Assert.Equal(new DateTime(2012, 3, 15), descriptor.FlashDate);

            // Setting 2.0.7 puts build 7 in the high byte and 2.0 in the low byte, giving 0x0720,
            // the same order that turned 0x2513 into 1.3.25.
            descriptor.FirmwareVersion = new Version(2, 0, 7);
            descriptor.FlashDate = new DateTime(2025, 12, 31);
            Assert.Equal(0x0720, descriptor.wBCDFlashVersion);
            Assert.Equal(new DateTime(2025, 12, 31), new Melvilor.Station.Driver.BootLoaderV1.FirmwareInformationDescriptor(descriptor.ToArray(), 0).FlashDate);

            // An erased 14-byte block of 0xFF gives a null version and counts as invalid. An
            // impossible date such as February 31 reads as DateTime.MinValue instead of throwing.
            Assert.Null(new Melvilor.Station.Driver.BootLoaderV1.FirmwareInformationDescriptor(Enumerable.Repeat((byte)0xFF, 14).ToArray(), 0).FirmwareVersion);
            Assert.Equal(DateTime.MinValue, new Melvilor.Station.Driver.BootLoaderV1.FirmwareInformationDescriptor(Images.V1Information(0x2513, 0x12200231, 2), 0).FlashDate);
            Assert.True(Melvilor.Station.Driver.BootLoaderV1.FirmwareInformationDescriptor.IsInvalid(Enumerable.Repeat((byte)0xFF, 14).ToArray()));
        }

        [Fact]
        public void SecondLayoutDescriptorDecodesAndRoundTrips()
        {
            byte[] data = Images.V2Information(0x1203, 2024, 5, 20, 0x000E, 0x0100);
            Melvilor.Station.Driver.BootLoaderV2.FirmwareInformationDescriptor descriptor =
                new Melvilor.Station.Driver.BootLoaderV2.FirmwareInformationDescriptor(data, 0);

            Assert.Equal(new Version(1, 2, 0, 3), descriptor.Version);
            Assert.Equal(new DateTime(2024, 5, 20), descriptor.FlashDate);
            // VectorStart is derived from the descriptor bytes, and ToArray must reproduce the
            // input exactly.
            Assert.Equal(0xEF80u, descriptor.VectorStart);
            Assert.Equal(data, descriptor.ToArray());

            Assert.Equal(DateTime.MinValue, new Melvilor.Station.Driver.BootLoaderV2.FirmwareInformationDescriptor(
                Images.V2Information(0x1203, 2024, 2, 31, 0x000E, 0x0100), 0).FlashDate);
            Assert.Null(new Melvilor.Station.Driver.BootLoaderV2.FirmwareInformationDescriptor(Enumerable.Repeat((byte)0xFF, 18).ToArray(), 0).Version);
            // Two bytes are too short for the 18-byte layout and throw a plain Exception, the
            // exact type that Assert.Throws requires.
            Assert.Throws<Exception>(() => new Melvilor.Station.Driver.BootLoaderV2.FirmwareInformationDescriptor(new byte[] { 18, 17 }, 0));
        }
    }

    public class LoggerTests
    {
        [Fact]
        public void MessagesAndReportsGoToTheFileWhichRollsOverPastItsLimit()
        {
            // A unique temp path keeps runs apart, and 0x19001 characters put the file over the
            // size limit before logging starts.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + " Log.txt");
            File.WriteAllText(path, new string('x', 0x19001));

            Logger.Initialize(path);
            Logger.WriteMessage("first message");
            // The report is written while a run-only dynamic assembly is loaded in the current
            // domain.
            AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("Dynamic"), AssemblyBuilderAccess.Run);
            Logger.WriteReport(new InvalidOperationException("broken flash"));

            // The pre-filled content ends up whole in the backup file, while the new log holds
            // both the message and the report text.
            Assert.Equal(0x19001, File.ReadAllText(Logger.ReportBackupFilename).Length);
            string log = File.ReadAllText(path);
            Assert.Contains("first message", log);
            Assert.Contains("broken flash", log);

            // This write pushes the log past the limit again, so the next message starts a fresh
            // file that holds only that line and CRLF, and the previous log, with the report in
            // it, becomes the backup.
            Logger.WriteMessage(new string('y', 0x19001));
            Logger.WriteMessage("after the roll-over");
            Assert.Equal("after the roll-over\r\n", File.ReadAllText(path));
            Assert.Contains("broken flash", File.ReadAllText(Logger.ReportBackupFilename));
        }
    }
}
