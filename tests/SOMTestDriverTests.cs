/*
 * Checks SOMTestDriver against the SO000001 device of somtest.txt. DriverTests gives each test a
 * fresh copy of that file and an opened device, and closes it on dispose. Settings are checked by
 * reading back what was written. Writes whose effect can't be read back are checked in the StandIn
 * transfer log, whose lines give the request code, value and index in hex, then any data bytes.
 */
using System;
using System.Linq;
using Melvilor.Station.Driver;
using Xunit;
using Message = Melvilor.Station.Driver.SOMTestDriver.StreamMessage;

namespace Melvilor.Tests
{
    public class SOMTestDriverTests : DriverTests<SOMTestDriver>
    {
        public SOMTestDriverTests() : base("somtest.txt", "SO000001") { }

        [Fact]
        public void CalibratorPropertiesAreReadAndWrittenBack()
        {
            float volume, pressure;
            Assert.True(device.SetCalibratorProperties(150, 30));

            // Reads back through the device the values just written, so this is a round trip and
            // not a cached copy in the driver.
            device.GetCalibratorProperties(out volume, out pressure);

            Assert.Equal(new[] { 150f, 30f }, new[] { volume, pressure });
        }

        [Fact]
        public void TheStoredCalibrationIsReadAndAWrongTagThrows()
        {
            // With false the stored calibration is decoded from this device's data; the same call
            // with true throws a plain Exception below.
            SOMTestDriver.Calibration stored = device.GetCalibration(false);

            Assert.Equal(new DateTime(2025, 1, 2), stored.CalibrationDate);
            // Each of the four flow channels has its own second sample, with units 10 to 13.
            Assert.Equal(new[] { 10f, 11f, 12f, 13f }, stored.Flow.Select(f => f.Samples[1].Unit));
            Assert.Equal(0.5f, stored.Flow[0].MinimumVoltage);
            Assert.Equal(4.5f, stored.Flow[0].MaximumVoltage);
            Assert.Equal(100f, stored.Pressure.Samples[1].Unit);
            Assert.Throws<Exception>(() => device.GetCalibration(true));
        }

        [Fact]
        public void TheCalibrationProcedureIsDrivenAndItsStatusRead()
        {
            Assert.True(device.BeginCalibration());
            Assert.True(device.CancelCalibration());
            Assert.True(device.SaveCalibration(new DateTime(2025, 1, 2)));
            SOMTestDriver.CalibrationStatus status = device.GetCalibrationStatus();

            Assert.Equal(SOMTestDriver.CalibrationStatus.CalibrationState.Complete, status.State);
            Assert.Equal("Pressure", status.Status);
            Assert.Equal("Saved", status.Detail);
            Assert.Equal(100, status.PercentComplete);
            // Begin and cancel share request 40A5, with values 1 and 0. The save goes out as one
            // 40A7 transfer with a data stage, and the log keeps the call order.
            Assert.Equal(new[] { "control 40A5 0000 0001", "control 40A5 0000 0000", "control 40A7 0000 0000 0A A7 00 00 9B 66 C0 2A DD 08" },
                StandIn.Log().Where(l => l.StartsWith("control 40")));
        }

        [Fact]
        public void VoltageModeIsReadAndSet()
        {
            bool pressureMode, flowMode;

            Assert.True(device.GetVoltageMode(out pressureMode, out flowMode));
            Assert.Equal(new[] { false, true }, new[] { pressureMode, flowMode });
            Assert.True(device.SetVoltageMode(true, true));
            // With both flags set, request 40A4 is sent with value 3.
            Assert.Contains("control 40A4 0000 0003", StandIn.Log());
        }

        [Fact]
        public void TheStreamGivesVectorsDataLostSyncAndSequenceErrorsAndRestarts()
        {
            DateTime sent = new DateTime(2026, 1, 2);
            // The callback's time comes back as the first message, a SynchronizeItem.
            Assert.True(device.StartSampling(() => sent));
            object[] messages = StandIn.Collect(device.Read, 5).ToArray();
            device.StopSampling();
            // After a first start whose messages stay unread, one read after the restart must give
            // exactly four messages.
            int again = StandIn.CountAfterAnUnreadStart(() => device.StartSampling(null), device.StopSampling, device.Read);

            Assert.Equal(sent, ((Message.SynchronizeItem)messages[0]).Time);
            Assert.Equal(new float[] { 1, 2, 3, 4 }, ((Message.Vector)messages[1]).Flow);
            Assert.Equal("Data Lost in Advanced Bias Flow Unit : 9", ((Message.DataLostItem)messages[2]).Message);
            Assert.IsType<Message.SequenceError>(messages[3]);
            // The record after the sequence error is a vector numbered 5.
            Assert.Equal(5, ((Message.Vector)messages[4]).Sequence);
            Assert.Equal(4, again);
        }

        [Fact]
        public void DiagnosticsAreRead()
        {
            Assert.Equal((byte)3, device.GetDiagnostic(SOMTestDriver.Diagnostic.QueueSize));
            Assert.Equal((byte)0, device.GetDiagnostic(SOMTestDriver.Diagnostic.NackIn));
            Assert.Equal((byte)1, device.GetDiagnostic(SOMTestDriver.Diagnostic.NackOut));
            Assert.True(device.DiagnosticTestSendData(7, 2));
            // DiagnosticTestReturnData can give null when nothing was sent, so it is compared with
            // true rather than asserted true.
            Assert.Equal(true, device.DiagnosticTestReturnData(7, 2));
        }
    }
}
