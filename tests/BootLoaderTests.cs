/*
 * Exercises WFlash's flashing steps through BootLoaderInterface. Row, Compatible and Flash each
 * open an interface from a WindowsDevice, make the calls the flash form makes, and dispose it
 * before returning. Writes reduces the StandIn log to short request strings for comparison. The
 * four images in Files are matched against each device's processor, information address and
 * hardware information. The Flash facts check both the order of requests and what Row reads back
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melvilor.Station.Driver;
using WFlash;
using Xunit;

namespace Melvilor.Tests
{
    /// <summary>
    /// WFlash's jobs, through the calls FlashForm makes on the boot loader interfaces.
    /// </summary>
    public class BootLoaderTests
    {
        /// <summary>
        /// Each image is built from records at fixed addresses. The 0x3C8000 record lies above 16
        /// bits, so its writes show the high word 003C in the first-loader trace. In that trace the
        /// 0xEF80 record is written after the blocks, and 14 bytes at 0xEE00 come last.
        /// </summary>
        static readonly FlashFile BiasFlow = Images.Load(
            Images.Record(0xC000, Images.Bytes(100, 1)), Images.Record(0x3C8000, Images.Bytes(200, 2)),
            Images.Record(0xEE00, Images.V1Information(0x0612, 0x25200601, 0x0002)), Images.Record(0xEF80, Images.Bytes(128, 4)));
        /// <summary>
        /// Carries its information in the V2 layout, which the second loader sends through request
        /// 0007 rather than as 40B1 writes.
        /// </summary>
        static readonly FlashFile AdvancedBiasFlow = Images.Load(
            Images.Record(0xC000, Images.Bytes(300, 5)),
            Images.Record(0xEE00, Images.V2Information(0x1300, 2025, 7, 4, 0x000E, 0x0100)), Images.Record(0xEF80, Images.Bytes(128, 7)));
        /// <summary>
        /// The 0xFFBE00 string is the part number that
        /// AnUnprogrammedDeviceOfUnknownTypeTakesThePartNumberChosen assigns before Rc becomes
        /// compatible.
        /// </summary>
        static readonly FlashFile Rc = Images.Load(
            Images.Record(0xFF8000, Images.Bytes(150, 8)), Images.Record(0xFFAE00, Images.V1Information(0x0120, 0x25200812, 0xFFFF)),
            Images.Record(0xFFAF80, Images.Bytes(128, 10)), Images.Record(0xFFBE00, Images.StringDescriptor("BPT0300")));
        static readonly FlashFile Nam4 = Images.Load(
            Images.Record(0xFF8000, Images.Bytes(120, 11)), Images.Record(0xFFAE00, Images.V1Information(0x0310, 0x25200930, 0x0006)),
            Images.Record(0xFFAF80, Images.Bytes(128, 13)));
        /// <summary>
        /// Compatible keeps this order, so each expected array lists images in the order given
        /// here.
        /// </summary>
        static readonly FlashFile[] Files = { BiasFlow, AdvancedBiasFlow, Rc, Nam4 };

        public BootLoaderTests()
        {
            // xUnit creates a new instance for each test, so every test starts with StandIn set to
            // bootloaders.txt.
            StandIn.Use("bootloaders.txt");
        }

        /// <summary>
        /// What FlashForm.LoadDeviceList shows for each device, or the line it adds on an error.
        /// </summary>
        static string Row(WindowsDevice device)
        {
            // The catch lies outside the using, so the interface is disposed before the error line
            // is built. A failure in any of the reads gives that single error row, as for SM000001
            // in the device-list fact.
            try
            {
                using (BootLoaderInterface boot = device.CreateBootLoaderInterface())
                {
                    FirmwareInformation fi = boot.GetFirmwareInformation();
                    return string.Join(" ", boot.ReadSerialNumber(), boot.DeviceType.Description, boot.GetHardwareInformation().Version,
                        fi == null ? "None" : fi.Version + " " + fi.FlashDate.ToString("yyyy-MM-dd"));
                }
            }
            catch (Exception ex)
            {
                return string.Format("Error reading device '{0}'.  {1}", device.InstanceId, ex.Message);
            }
        }

        /// <summary>
        /// The images FlashForm lists when the device is selected.
        /// </summary>
        static FlashFile[] Compatible(WindowsDevice device)
        {
            using (BootLoaderInterface boot = device.CreateBootLoaderInterface())
            {
                HardwareInformation hi = boot.GetHardwareInformation();
                // Hardware information is read once and reused for every image, and Where keeps
                // the Files order.
                return Files.Where(f => f.IsCompatible(boot.Processor, boot.FirmwareInformationAddress, hi)).ToArray();
            }
        }

        /// <summary>
        /// FlashForm's flash worker: false where it reports the image incompatible.
        /// </summary>
        static bool Flash(WindowsDevice device, FlashFile file)
        {
            using (BootLoaderInterface boot = device.CreateBootLoaderInterface())
            {
                // Checked before any request, so an incompatible image returns false with nothing
                // written, which AnImageForOtherHardwareStartsNoFlash relies on.
                if (!file.IsCompatible(boot.Processor, boot.FirmwareInformationAddress, boot.GetHardwareInformation()))
                    return false;

                // Information, vectors and all chunked records are extracted before Begin, so an
                // extraction failure throws before the device sees any flash request.
                byte[] firmwareInformation = file.GetFirmwareInformationData(boot.Processor, boot.FirmwareInformationAddress);
                SRecord vectors = file.ExtractVectors(boot.Processor, boot.FirmwareInformationAddress);
                List<SRecord> blocks = new List<SRecord>();
                // Each flash block is split into HCS12 address ranges, and ExtractRecords cuts
                // each range into records no longer than TransferSize. With 64 bytes, the 100-byte
                // record at 0xC000 becomes writes of 64 at C000 and 36 at C040.
                foreach (BootLoaderInterface.Block block in boot.Flash)
                    foreach (BootLoaderInterface.Range range in block.EnumerateHCS12AddressRanges())
                        blocks.AddRange(file.ExtractRecords(range.StartAddress, range.EndAddress, (int)boot.TransferSize));

                // Order checked by the traces: Begin, the block writes, the vectors, then End
                // carrying the information bytes.
                boot.Begin();
                foreach (SRecord item in blocks)
                    boot.Write(item.Address, item.Data);
                boot.WriteVectors(vectors.Address, vectors.Data);
                boot.End(firmwareInformation);
                return true;
            }
        }

        /// <summary>
        /// Drops log lines for requests 8006 and C0B1. For each remaining line it keeps the three
        /// words after the first field and appends ":" plus the number of fields past the fourth. A
        /// write of 64 bytes at 0xC000 reads "40B1 C000 0000:64", and a line with no data gets no
        /// suffix.
        /// </summary>
        static string Writes()
        {
            return string.Join(", ", StandIn.Log().Where(l => !l.StartsWith("control 8006") && !l.StartsWith("control C0B1"))
                .Select(l => l.Split(' ')).Select(f => string.Join(" ", f.Skip(1).Take(3)) + (f.Length > 4 ? ":" + (f.Length - 4) : "")));
        }

        [Fact]
        public void TheDeviceListShowsEachDeviceButMaxIIAndReportsOnesThatFail()
        {
            // Devices with ProductId 0001 are left out before Row is applied. The remaining rows
            // keep GetConnectedDevices order, and SM000001's failed read becomes an error row
            // without stopping the list.
            string[] rows = WindowsDevice.GetConnectedDevices().Where(d => d.ProductId != "0001").Select(Row).ToArray();

            Assert.Equal(new[] {
                "BF000123 Bias Flow 0.1.0.0 1.2.5.0 2024-03-15",
                "AB000456 Advanced Bias Flow 0.1.0.0 1.2.0.3 2024-05-20",
                "TC000001 Time Constant Measurement Apparatus 0.1.0.0 None",
                @"Error reading device 'USB\VID_0ABC&PID_000F\SM000001'.  Device 'USB\VID_0ABC&PID_000F\SM000001' did not return its target information.",
                "NM000789 FinePointe Series NAM (4-Site) 0.1.0.0 None",
                "NM000790 FinePointe Series NAM (4-Site) 0.2.0.0 None",
                "UP000001 Unprogrammed device 0.1.0.0 None",
                "UP000002 Unprogrammed device 0.1.0.0 None" }, rows);
        }

        [Fact]
        public void ASelectedDeviceListsOnlyItsImagesInEitherLayout()
        {
            Assert.Equal(new[] { BiasFlow }, Compatible(StandIn.Device<BiasFlowDriver>("BF000123")));
            Assert.Equal(new[] { AdvancedBiasFlow }, Compatible(StandIn.Device<BiasFlow2Driver>("AB000456")));
            Assert.Equal(new[] { Nam4 }, Compatible(StandIn.Device<FinePointeNAM4Driver>("NM000789")));
            Assert.Equal(new[] { Rc }, Compatible(StandIn.Device<BootstrapDriver>("UP000001")));
            Assert.Empty(Compatible(StandIn.Device<FinePointeNAM4Driver>("NM000790")));
        }

        [Fact]
        public void AnUnprogrammedDeviceOfUnknownTypeTakesThePartNumberChosen()
        {
            BootstrapDriver known = StandIn.Device<BootstrapDriver>("UP000001");
            BootstrapDriver unknown = StandIn.Device<BootstrapDriver>("UP000002");

            Assert.True(known.IsTypeKnown);
            Assert.False(unknown.IsTypeKnown);
            Assert.Empty(Compatible(unknown));

            // Setting the part number to the string held in Rc at 0xFFBE00 makes the type known
            // and Rc compatible.
            unknown.UserDefinedHardwarePartNumber = "BPT0300";

            Assert.True(unknown.IsTypeKnown);
            Assert.Equal(new[] { Rc }, Compatible(unknown));
        }

        [Fact]
        public void AFirstLoaderFlashWritesTheBlocksVectorsAndInformation()
        {
            Assert.True(Flash(StandIn.Device<BiasFlowDriver>("BF000123"), BiasFlow));

            // With a 64-byte transfer, the 100 bytes at 0xC000 split 64+36 and the 200 bytes at
            // 0x3C8000 split 64+64+64+8 with high word 003C. The 128 bytes at 0xEF80 go as two
            // writes of 64, and the 14 information bytes at 0xEE00 precede 40B2.
            Assert.Equal("40B0 0000 0000, 40B1 C000 0000:64, 40B1 C040 0000:36, 40B1 8000 003C:64, 40B1 8040 003C:64, 40B1 8080 003C:64, "
                + "40B1 80C0 003C:8, 40B1 EF80 0000:64, 40B1 EFC0 0000:64, 40B1 EE00 0000:14, 40B2 0000 0000", Writes());
            Assert.Equal("BF000123 Bias Flow 0.1.0.0 1.2.6.0 2025-06-01", Row(StandIn.Device<BiasFlowDriver>("BF000123")));
        }

        [Fact]
        public void ASecondLoaderFlashSendsTheVectorAndInformationDescriptors()
        {
            Assert.True(Flash(StandIn.Device<BiasFlow2Driver>("AB000456"), AdvancedBiasFlow));

            // This loader moves 256 bytes per transfer, so the 300 bytes at 0xC000 go as 256+44.
            // The vectors (132 bytes) and then the information (18 bytes) go as 0007 requests, not
            // 40B1 writes.
            Assert.Equal("40B0 0000 0000, 40B1 C000 0000:256, 40B1 C100 0000:44, 0007 1200 0000:132, 0007 1000 0000:18, 40B2 0000 0000", Writes());
            Assert.StartsWith("control 0007 1200 0000 04 12 80 40 ", StandIn.Log().First(l => l.StartsWith("control 0007 1200")));
            Assert.Equal("AB000456 Advanced Bias Flow 0.1.0.0 1.3.0.0 2025-07-04", Row(StandIn.Device<BiasFlow2Driver>("AB000456")));
        }

        [Fact]
        public void AnUnprogrammedDeviceIsFlashedAtItsPartsAddresses()
        {
            BootstrapDriver device = StandIn.Device<BootstrapDriver>("UP000002");
            device.UserDefinedHardwarePartNumber = "BPT0300";

            Assert.True(Flash(device, Rc));

            // The 150- and 128-byte records at 0xFF8000 and 0xFFAF80 each go as one write with
            // high word 00FF, while the information is written at EE00 0000.
            Assert.Equal("40B0 0000 0000, 40B1 8000 00FF:150, 40B1 AF80 00FF:128, 40B1 EE00 0000:14, 40B2 0000 0000", Writes());
        }

        [Fact]
        public void AnImageForOtherHardwareStartsNoFlash()
        {
            Assert.False(Flash(StandIn.Device<BiasFlow2Driver>("AB000456"), BiasFlow));
            Assert.False(Flash(StandIn.Device<BiasFlowDriver>("BF000123"), Nam4));

            // Writes is empty, so neither call reached Begin.
            Assert.Equal("", Writes());
        }

        [Fact]
        public void AWriteLargerThanATransferIsRefused()
        {
            using (BootLoaderInterface boot = StandIn.Device<BiasFlowDriver>("BF000123").CreateBootLoaderInterface())
            {
                // 0x41 is 65 bytes, one more than the 64-byte transfer seen in the first-loader
                // trace.
                Assert.Throws<ArgumentException>(() => boot.Write(0x3C8000, new byte[0x41]));
            }
        }

        [Fact]
        public void AProgrammedSerialNumberIsReadBack()
        {
            using (BootLoaderInterface boot = StandIn.Device<BiasFlow2Driver>("AB000456").CreateBootLoaderInterface())
            {
                Assert.True(boot.CanWriteSerialNumber);
                boot.WriteSerialNumber("AB999001");
                Assert.Equal("AB999001", boot.ReadSerialNumber());
            }

            // A new interface from a fresh device object reads the written serial number too.
            Assert.StartsWith("AB999001 ", Row(StandIn.Device<BiasFlow2Driver>("AB000456")));
        }
    }
}
