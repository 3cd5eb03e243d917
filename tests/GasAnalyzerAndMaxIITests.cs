using System;
using System.Linq;
using Melvilor.Station.Driver;
using Xunit;

namespace Melvilor.Tests
{
    public class GasAnalyzerDriverTests : IDisposable
    {
        readonly GasAnalyzerDriver device, quiet;

        public GasAnalyzerDriverTests()
        {
            StandIn.Use("gasanalyzer.txt");
            device = StandIn.Device<GasAnalyzerDriver>("GA000001");
            quiet = StandIn.Device<GasAnalyzerDriver>("GA000002");
            Assert.True(device.Open() && quiet.Open());
        }

        public void Dispose()
        {
            device.Close();
            quiet.Close();
        }

        [Fact]
        public void MeasurementsAreReadAndMissingOrShortRepliesGiveNothing()
        {
            // Value throws on null, so the full device must answer both reads.
            GasAnalyzerDriver.VoltageReadingDescriptor volts = device.ReadMeasurementVoltage().Value;
            GasAnalyzerDriver.ReadingDescriptor reading = device.ReadMeasurement().Value;

            Assert.Equal(new[] { 1.5f, 0.25f, 2.5f, 3.5f }, new[] { volts.O2Volts, volts.CO2Volts, volts.PressureVolts, volts.FlowVolts });
            Assert.Equal(2, volts.ResistanceValve);
            Assert.Equal(new[] { 20.9f, 0.04f, 101.3f }, new[] { reading.O2Percent, reading.CO2Percent, reading.Pressure });
            Assert.Equal(7, reading.Sequence);
            // The quiet device's missing or short replies come back as null rather than as an
            // exception.
            Assert.Null(quiet.ReadMeasurementVoltage());
            Assert.Null(quiet.ReadMeasurement());
        }

        [Fact]
        public void CalibrationGasesAreReadAndWrittenBack()
        {
            GasAnalyzerDriver.CalibrationStandardDescriptor gases = device.GetCalibrationGases().Value;
            Assert.Equal(new[] { 50f, 0f, 0f, 8f }, new[] { gases.O2Standard1, gases.CO2Standard1, gases.O2Standard2, gases.CO2Standard2 });

            gases.O2Standard1 = 45;
            Assert.True(device.SetCalibrationGases(gases));

            Assert.Equal(45f, device.GetCalibrationGases().Value.O2Standard1);
        }

        [Fact]
        public void TheCalibrationProcedureReportsItsStatesAndErrors()
        {
            Assert.True(device.BeginCalibration());
            GasAnalyzerDriver.CalibrationStatus state = device.QueryCalibration().Value;
            Assert.True(device.CancelCalibration());
            GasAnalyzerDriver.CalibrationStatus active = quiet.QueryCalibration().Value;

            // Static helpers turn each status into a fixed English sentence, and each sentence is
            // compared word for word.
            Assert.Equal("The Gas Analyzer could not read the previous calibration status.", GasAnalyzerDriver.GetCalibrationState(state));
            Assert.Equal("CO2 was detected in the O2 reference gas.", GasAnalyzerDriver.GetCalibrationError(state));
            Assert.Equal("The Gas Analyzer is not currently calibrating.", GasAnalyzerDriver.GetCalibrationActiveState(state));
            Assert.Equal("Purging gas for O2 samples.", GasAnalyzerDriver.GetCalibrationActiveState(active));
            Assert.Equal("The Gas Analyzer is already calibrating.", GasAnalyzerDriver.GetCalibrationState(active));
            Assert.False(quiet.CancelCalibration());
            // Distinct collapses repeated transfers, so the log must hold control requests 4011
            // and 4012 with zero value and index, first seen in that order.
            Assert.Equal(new[] { "control 4011 0000 0000", "control 4012 0000 0000" }, StandIn.Log().Where(l => l.StartsWith("control 4011") || l.StartsWith("control 4012")).Distinct());
        }

        [Fact]
        public void TheCorrectedDataStreamGivesItsVectors()
        {
            Assert.True(device.StartSamplingCorrectedData());
            // Each item read is cast to CorrectedDataVector, so any other item type in the stream
            // fails the cast.
            GasAnalyzerDriver.CorrectedDataVector[] vectors = StandIn.Collect(device.Read, 2).Cast<GasAnalyzerDriver.CorrectedDataVector>().ToArray();
            device.StopSamplingCorrectedData();
            // Once stopped, Read returns an empty collection, and a restart streams two vectors
            // again.
            Assert.Empty(device.Read());
            Assert.True(device.StartSamplingCorrectedData());
            Assert.Equal(2, StandIn.Collect(device.Read, 2).Count);
            device.StopSamplingCorrectedData();

            Assert.Equal(new[] { 20.9f, 16f }, vectors.Select(v => v.O2));
            Assert.Equal(new[] { 0.04f, 4f }, vectors.Select(v => v.CO2));
            // Sequence bytes 1 and 2 show the vectors arrive in order.
            Assert.Equal(new byte[] { 1, 2 }, vectors.Select(v => v.Sequence));
        }
    }

    public class MaxIIDriverTests : IDisposable
    {
        readonly MaxIIDriver oldCard, newCard;

        public MaxIIDriverTests()
        {
            StandIn.Use("maxii.txt");
            oldCard = StandIn.Device<MaxIIDriver>("MX000001");
            newCard = StandIn.Device<MaxIIDriver>("MX000002");
            Assert.True(oldCard.Open() && newCard.Open());
        }

        public void Dispose()
        {
            oldCard.Close();
            newCard.Close();
        }

        [Fact]
        public void TheSerialNumberIsReadAndAPaddedOneWritten()
        {
            Assert.Equal("AD000017", oldCard.GetSerialNumber());
            // The leading 12 03 41 and the count of 4 + 18 tokens fix the payload at 18 bytes,
            // starting with 0x41 for 'A'.
            Assert.True(oldCard.SetSerialNumber("AB"));
            // Mono marshals the eight characters as single bytes; Windows sends them as UTF-16.
            Assert.Contains(StandIn.Log(), l => l.StartsWith("control 4007 0003 0000 12 03 41 ") && l.Split(' ').Length == 4 + 18);
        }

        [Fact]
        public void DiagnosticsAreReadAndReset()
        {
            MaxIIDriver.Diagnostics diagnostics = oldCard.GetDiagnostics();

            // All diagnostic fields come from one reply. The new card gives no reply, so
            // GetDiagnostics returns null for it.
            Assert.Equal(new[] { 10, 64, 0x55, 1 }, new int[] { diagnostics.FIFOCount, diagnostics.MaxFIFOCount, diagnostics.ADSynchValue, diagnostics.FIFOFullCount });
            Assert.Equal(10000, diagnostics.DmaTransferCount);
            Assert.True(diagnostics.IsHighSpeed);
            Assert.Equal(256, diagnostics.ISPDMATRANSFERCOUNT);
            Assert.Equal(6, diagnostics.Packets);
            // The reset goes out as control request 0001 with value 0101.
            Assert.True(oldCard.ResetDiagnostics());
            Assert.Contains("control 0001 0101 0000", StandIn.Log());
            Assert.Null(newCard.GetDiagnostics());
        }

        [Fact]
        public void ThePortIsReadAndWrittenBack()
        {
            Assert.Equal((byte)5, oldCard.ReadPort());
            Assert.True(oldCard.WritePort(9));
            Assert.Equal((byte)9, oldCard.ReadPort());
            Assert.Null(newCard.ReadPort());
        }

        [Fact]
        public void FirmwareVersionComesFromTheDevice()
        {
            // The cards differ only in the last version part, 3 against 4, and the two streaming
            // tests below show they stream differently.
            Assert.Equal(new Version(0, 1, 0, 3), oldCard.FirmwareVersion);
            Assert.Equal(new Version(0, 1, 0, 4), newCard.FirmwareVersion);
        }

        [Fact]
        public void OldFirmwareStreamsAtItsSettingAndTakesTheSyncAsSent()
        {
            DateTime sent = new DateTime(2026, 1, 2);
            Assert.True(oldCard.StartSampling(() => sent, TimeSpan.FromMilliseconds(1)));
            object[] messages = StandIn.Collect(oldCard.Read, 5).ToArray();
            oldCard.StopSampling();

            // A 1 ms setting goes out on request 4007 as the 32-bit little-endian value E8 03 00
            // 00, which is 1000.
            Assert.Contains("control 4007 0000 0000 06 00 E8 03 00 00", StandIn.Log());
            Assert.Equal(new short[] { 8, -16384, -8, 0 }, ((MaxIIDriver.Vector)messages[1]).Leads.Take(4));
            // Old firmware yields the sync item first, then two vectors, a sequence error and a
            // vector, and it never sends request 4099.
            Assert.Equal(new[] { typeof(MaxIIDriver.SynchronizeItem), typeof(MaxIIDriver.Vector), typeof(MaxIIDriver.Vector), typeof(MaxIIDriver.SequenceError), typeof(MaxIIDriver.Vector) },
                messages.Select(m => m.GetType()));
            Assert.DoesNotContain(StandIn.Log(), l => l.StartsWith("control 4099"));
        }

        [Fact]
        public void NewFirmwareEchoesItsSyncIdAndStreamsAgainAfterAStop()
        {
            DateTime sent = new DateTime(2026, 1, 2);
            Assert.True(newCard.StartSampling(() => sent, TimeSpan.FromMilliseconds(1)));
            object[] messages = StandIn.Collect(newCard.Read, 5).ToArray();
            newCard.StopSampling();
            // After a stop the card streams again, and four items are counted from the second
            // start.
            int again = StandIn.CountAfterAnUnreadStart(() => newCard.StartSampling(null, TimeSpan.FromMilliseconds(1)), newCard.StopSampling, newCard.Read);

            // New firmware sends sync id 10 as request 4099 with value 000A, and the vectors carry
            // it back as SyncID.
            Assert.Equal(sent, ((MaxIIDriver.SynchronizeItem)messages[0]).Time);
            Assert.Equal(10, ((MaxIIDriver.Vector)messages[1]).SyncID);
            Assert.Contains("control 4099 000A 0000", StandIn.Log());
            Assert.IsType<MaxIIDriver.SequenceError>(messages[3]);
            Assert.Equal(4, again);
        }
    }
}
