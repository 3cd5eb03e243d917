/*
 * Checks the StandIn USB devices on bootloaders.txt. Enumeration picks each device's driver class
 * from its product id. An opened BiasFlow2Driver answers descriptor and serial-number requests
 * through its boot loader interface. Diagnostic data written comes back, and a sampling stream
 * gives its records in order. The constructor points StandIn at a fresh copy of the file before
 * each test.
 */
using System;
using System.Linq;
using Melvilor.Station.Driver;
using Xunit;

namespace Melvilor.Tests
{
    public class StandInTests
    {
        public StandInTests()
        {
            StandIn.Use("bootloaders.txt");
        }

        [Fact]
        public void ConnectedDevicesGetTheDriverTheirProductIdNames()
        {
            WindowsDevice[] devices = WindowsDevice.GetConnectedDevices();

            // Substring(22) drops the 22-character instance id prefix, for example
            // USB\VID_0ABC&PID_000E\, and leaves the serial number. Product id FFFF maps to
            // BootstrapDriver.
            Assert.Equal(
                new[] { "BF000123 BiasFlowDriver 0002", "AB000456 BiasFlow2Driver 000E", "TC000001 TCDriver 000D", "SM000001 SOMTestDriver 000F",
                    "NM000789 FinePointeNAM4Driver 0006", "NM000790 FinePointeNAM4Driver 0006", "UP000001 BootstrapDriver FFFF",
                    "UP000002 BootstrapDriver FFFF", "MX000001 MaxIIDriver 0001" },
                devices.Select(d => d.InstanceId.Substring(22) + " " + d.GetType().Name + " " + d.ProductId));
            // The device path is the lower-case form, with the interface GUID appended.
            Assert.Equal(@"\\?\usb#vid_0abc&pid_0002#bf000123#{ca24c467-6f4b-413f-a6d6-bd67389eb4b2}", devices[0].DevicePath);
            // Product 0011 is registered with FinePointeTowerDriver even though no such device is
            // connected.
            Assert.Contains(WindowsDevice.GetRegisteredDevices(), t => t.ProductId == "0011" && t.DriverType == typeof(FinePointeTowerDriver));
        }

        [Fact]
        public void AnOpenDeviceAnswersItsDescriptorAndSerialNumber()
        {
            BiasFlow2Driver device = StandIn.Device<BiasFlow2Driver>("AB000456");

            Assert.True(device.Open());
            // The boot loader interface is disposed by the using block before the device is
            // checked.
            using (BootLoaderInterface boot = device.CreateBootLoaderInterface())
            {
                Assert.Equal("AB000456", boot.ReadSerialNumber());
                Assert.Equal(new HardwareInformation(0x000E, new Version(0, 1, 0, 0)), boot.GetHardwareInformation());
            }
            // Disposing the boot loader interface leaves the device open.
            Assert.True(device.IsOpen());
            device.Close();
            Assert.False(device.IsOpen());
            // A path that isn't in the devices file fails to open and returns false instead of
            // throwing.
            Assert.False(new BiasFlow2Driver(@"\\?\usb#vid_0abc&pid_000e#gone", @"USB\VID_0ABC&PID_000E\GONE").Open());
        }

        [Fact]
        public void DiagnosticDataSentComesBackAndWhatWasNeverSentStalls()
        {
            BiasFlow2Driver device = StandIn.Device<BiasFlow2Driver>("AB000456");
            device.Open();

            Assert.True(device.DiagnosticTestSendData(0xFFFE, 3));
            Assert.Equal(true, device.DiagnosticTestReturnData(0xFFFE, 3));
            // The value carries the first argument and the index the second, followed by the data
            // stage.
            Assert.Contains("control 40F4 FFFE 0003 FE FF FF FF 00 00", StandIn.Log());
            // Data that was never sent reads back as null.
            Assert.Null(device.DiagnosticTestReturnData(0x0100, 3));
            device.Close();
        }

        [Fact]
        public void TheStreamCarriesItsRecordsToRead()
        {
            BiasFlow2Driver device = StandIn.Device<BiasFlow2Driver>("AB000456");
            device.Open();
            DateTime sent = new DateTime(2026, 1, 2, 3, 4, 5);

            Assert.True(device.StartSampling(() => sent));
            object[] messages = StandIn.Collect(device.Read, 6).ToArray();
            device.StopSampling();
            device.Close();

            Assert.Equal(sent, ((BiasFlow2Driver.StreamMessage.SynchronizeItem)messages[0]).Time);
            BiasFlow2Driver.StreamMessage.Vector vector = (BiasFlow2Driver.StreamMessage.Vector)messages[1];
            Assert.Equal(new float[] { 1, 2, 3, 4 }, vector.Flow);
            Assert.Equal(5, vector.Pressure);
            BiasFlow2Driver.StreamMessage.RegulatorVector regulator = (BiasFlow2Driver.StreamMessage.RegulatorVector)messages[2];
            Assert.Equal(new ushort[] { 100, 100, 100, 100 }, regulator.FlowDuty);
            Assert.Equal(-3, regulator.R1LeakError);
            Assert.Equal("Data Lost in Advanced Bias Flow Unit : 7", ((BiasFlow2Driver.StreamMessage.DataLostItem)messages[3]).Message);
            Assert.IsType<BiasFlow2Driver.StreamMessage.SequenceError>(messages[4]);
            Assert.IsType<BiasFlow2Driver.StreamMessage.Vector>(messages[5]);
            // Exactly six records: sync, vector, regulator vector, data loss, sequence error and a
            // closing vector.
            Assert.Equal(6, messages.Length);
        }
    }
}
