using System;
using System.Linq;
using Melvilor.Station.Driver;
using Xunit;
using TFOT = Melvilor.Station.Driver.FinePointeTFOTDriver;

namespace Melvilor.Tests
{
    public class FinePointeTFOTDriverTests : DriverTests<TFOT>
    {
        public FinePointeTFOTDriverTests() : base("tfot.txt", "TF000001") { }

        [Fact]
        public void TheForcingFunctionGoesInBlocksAndComesBackWhole()
        {
            // The first read returns the six values the script holds, and the 150 values written
            // next go out as three 4448 blocks.
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, device.GetForcingFunction());
            Assert.True(device.SetForcingFunction(Enumerable.Range(0, 150).ToArray()));
            // Range(0, 150) makes each value equal to its index, so the first 16-bit value in each
            // block, 00 00, 40 00 and 80 00, shows the blocks start at 0, 64 and 128. That splits
            // the 150 values as 64 + 64 + 22, which matches the 88 00 and 34 00 words: 8 + 2 × 64
            // = 136 and 8 + 2 × 22 = 52.
            string[] blocks = Sent("4448");
            Assert.Equal(3, blocks.Length);
            Assert.StartsWith("4448 0000 0000 08 21 88 00 96 00 00 00 00 00 01 00", blocks[0]);
            Assert.StartsWith("4448 0000 0000 08 21 88 00 96 00 40 00 40 00", blocks[1]);
            Assert.StartsWith("4448 0000 0000 08 21 34 00 96 00 80 00 80 00", blocks[2]);

            // Starting with a count of 16 sends 0x0010 as the value with site 1 as the index, and
            // stopping sends value 0 for the same site.
            device.StartForcingFunction(1, 16);
            device.StopForcingFunction(1);
            Assert.Equal(new[] { "4449 0010 0001", "4449 0000 0001" }, Sent("4449"));
            // A count of 17 or a site of 2 is out of range and throws ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => device.StartForcingFunction(1, 17));
            Assert.Throws<ArgumentOutOfRangeException>(() => device.StartForcingFunction(2, 1));

            device.SetForcingFunctionVolume(1, 9);
            Assert.Equal(new[] { "444A 0009 0001" }, Sent("444A"));
            // The volume read back comes from the script: 7 for site 1 even after writing 9, and 0
            // for site 0.
            Assert.Equal(7, device.GetForcingFunctionVolume(1));
            Assert.Equal(0, device.GetForcingFunctionVolume(0));
        }

        [Fact]
        public void TheSiteDisplayPlayButtonBiasFlowAndNebulizersAreDriven()
        {
            float volume, duration;
            Assert.True(device.SetDisplayPage(1, 3, "Up", "Down"));
            Assert.True(device.SetPlayState(1, true, true));
            Assert.True(device.SetBiasFlowRate(0, 1.25f));
            Assert.True(device.BiasFlowOn(1) && device.BiasFlowOff(1));
            Assert.True(device.StartNebulizer(0) && device.StopNebulizer(0));
            Assert.True(device.SetNebulizerSettings(1, 2, 15));
            Assert.True(device.GetNebulizerSettings(1, out volume, out duration));

            // Only the start of the display payload is pinned, so the tail encoding of the button
            // labels can change without failing here.
            Assert.StartsWith("4440 0003 0001 62 40 55 00 70 00", Sent("4440").Single());
            Assert.Equal(new[] { "4441 0003 0001" }, Sent("4441"));
            // 1.25f goes out as its IEEE 754 single bytes in little-endian order, 00 00 A0 3F,
            // after the 06 42 prefix, with index 0 for site 0.
            Assert.Equal(new[] { "4442 0001 0000 06 42 00 00 A0 3F" }, Sent("4442"));
            // Bias flow rates read back as 2.5 and 1 from the script, not as the 1.25 that was
            // written to site 0.
            Assert.Equal(2.5f, device.GetBiasFlowRate(1));
            Assert.Equal(1f, device.GetBiasFlowRate(0));
            Assert.Equal(new[] { "4443 0001 0001", "4443 0000 0001" }, Sent("4443"));
            // The nebulizer on site 0 starts with value 1 and stops with value 0 on request 4432,
            // and index 0 names the site.
            Assert.Equal(new[] { "4432 0001 0000", "4432 0000 0000" }, Sent("4432"));
            Assert.Equal(new[] { 2f, 15f }, new[] { volume, duration });
            // Site 1 returned 2 and 15, but site 0 throws InvalidOperationException instead of
            // filling the out values.
            Assert.Throws<InvalidOperationException>(() => device.GetNebulizerSettings(0, out volume, out duration));
        }

        [Fact]
        public void AStoredCalibrationIsWrittenAndReadBackWhole()
        {
            TFOT.SiteCalibration calibration = TFOT.SiteCalibration.DemoDevice;
            calibration.StandardImpedance = 0.25f;

            Assert.True(device.SetCalibration(calibration, 1));
            TFOT.SiteCalibration read = device.GetCalibration(1);

            // After splitting on spaces, the request, value and index words come first, so
            // subtracting 3 counts the 110 payload bytes of the stored calibration.
            Assert.Equal(110, Sent("4423").Single().Split(' ').Length - 3);
            Assert.Equal(-10f, read.NasalFlow.Samples[0].Unit);
            Assert.Equal(5f, read.NasalPressure.Samples[1].Unit);
            Assert.Equal(70f, read.ThoracicPressure.Samples[1].Unit);
            Assert.Equal(200f, read.ReservoirPressure.Samples[1].Unit);
            Assert.Equal(2500f, read.NasalBiasFlow.Samples[1].Flow);
            Assert.Equal(0.00007629395f, read.NasalBiasFlow.QuantumVoltage);
            // VoltageToFlow returns a double and is compared to three decimal places.
            Assert.Equal(-1250, read.NasalBiasFlow.VoltageToFlow(-1.024), 3);
            Assert.Equal(0.25f, read.StandardImpedance);
            // Assert.Throws matches the exact type, so site 2 must throw a plain Exception and a
            // derived type would fail the test.
            Assert.Throws<Exception>(() => device.SetCalibration(calibration, 2));
        }

        [Fact]
        public void InterimAndMissingCalibrationsAreRead()
        {
            // The interim calibration for site 0 uses a different unit value per channel, 10 to
            // 40, so a swapped channel would show up. Site 1 has none and gives null, while
            // GetCalibration(0) still returns an object.
            TFOT.SiteCalibration interim = device.GetInterimCalibration(0);
            TFOT.SiteCalibration missing = device.GetCalibration(0);

            Assert.Equal(new[] { 10f, 20f, 30f, 40f }, new[] { interim.NasalFlow.Samples[1].Unit, interim.NasalPressure.Samples[1].Unit,
                interim.ThoracicPressure.Samples[1].Unit, interim.ReservoirPressure.Samples[1].Unit });
            Assert.Equal(0.5f, interim.NasalBiasFlow.ZeroPressureVoltage);
            Assert.Equal(0.0001f, interim.NasalBiasFlow.QuantumVoltage);
            Assert.Equal(0.3f, interim.StandardImpedance);
            Assert.Equal(1f, missing.NasalFlow.Samples[1].Unit);
            Assert.Null(device.GetInterimCalibration(1));
        }

        [Fact]
        public void CalibratorInformationIsReadAndSentUnpaddedAndVoltageModeReadPerSite()
        {
            float volume, pressure;
            // The script supplies 125 and 2.5. Writing 80 and 1.5 sends exactly two floats, 00 00
            // A0 42 and 00 00 C0 3F, after the 0A 20 prefix, whose 0A matches the 10 bytes sent in
            // all, with no trailing padding.
            Assert.True(device.GetSignalCalibratorInformation(out volume, out pressure));
            Assert.True(device.SetSignalCalibratorInformation(80, 1.5f));

            Assert.Equal(new[] { 125f, 2.5f }, new[] { volume, pressure });
            Assert.Equal(new[] { "4020 0000 0000 0A 20 00 00 A0 42 00 00 C0 3F" }, Sent("4020"));
            // Voltage mode is read per site, true for 1 and false for 0, and turning site 0 on
            // sends value 1 with index 0.
            Assert.True(device.GetVoltageMode(1));
            Assert.False(device.GetVoltageMode(0));
            Assert.True(device.SetVoltageMode(0, true));
            Assert.Equal(new[] { "4024 0001 0000" }, Sent("4024"));
        }

        [Fact]
        public void TheCalibrationProcedureRunsOnItsOpenSite()
        {
            // The six bytes after 0A 26 carry the date, and they are pinned exactly, so any change
            // to how the date is encoded fails this test.
            Assert.True(device.OpenCalibration(1, new DateTime(2025, 1, 2)));
            // Procedure.Flow goes out as value 2 on site 1, the abort sends 0 for the same site,
            // and CloseCalibration(1, true) sends value 1.
            Assert.True(device.StartCalibration(1, TFOT.Procedure.Flow));
            TFOT.CalibrationStatus status = device.GetCalibrationStatus(1);
            Assert.True(device.AbortCalibration(1));
            Assert.True(device.CloseCalibration(1, true));

            Assert.Equal(TFOT.CalibrationStatus.CalibrationState.Complete, status.State);
            Assert.Equal("Impedance", status.Status);
            Assert.Equal("Done", status.Detail);
            Assert.Equal(100, status.PercentComplete);
            // Site 0 was never opened, and asking for its status throws a plain Exception.
            Assert.Throws<Exception>(() => device.GetCalibrationStatus(0));
            Assert.Equal(new[] { "4026 0001 0001 0A 26 00 00 9B 66 C0 2A DD 08" }, Sent("4026"));
            Assert.Equal(new[] { "4025 0002 0001", "4025 0000 0001" }, Sent("4025"));
            Assert.Equal(new[] { "4027 0001 0001" }, Sent("4027"));
        }

        [Fact]
        public void TheStreamGivesStatusLossesVectorsAndTheSync()
        {
            DateTime sent = new DateTime(2026, 1, 2);
            // The callback supplies the time carried by the synchronize item; a null callback is
            // accepted too.
            Assert.True(device.StartSampling(() => sent));
            // The indexes below depend on the script's order: status, two data-lost items, a
            // vector, a sequence error at 5 and the sync item at 7.
            object[] messages = StandIn.Collect(device.Read, 9).ToArray();
            device.StopSampling();
            Assert.True(device.StartSampling(null));
            int again = StandIn.Collect(device.Read, 7).Count;
            device.StopSampling();

            // Per-site arrays are indexed by site, so [1] checks site 1, and BiasFlowState is a
            // flag set that holds both Nasal and Thoracic.
            TFOT.StreamMessage.Status status = (TFOT.StreamMessage.Status)messages[0];
            Assert.Equal(TFOT.AcknowledgeButtonState.Acknowledged, status.AcknowledgeButton[1]);
            Assert.Equal(TFOT.BiasFlowStatus.Nasal | TFOT.BiasFlowStatus.Thoracic, status.BiasFlowState[1]);
            Assert.Equal(TFOT.NebulizerState.On, status.Nebulizer[1]);
            Assert.Equal(TFOT.ChamberState.Connected, status.Chamber[1]);
            Assert.Equal(new[] { 1.5f, 2.5f }, status.BiasFlow);
            Assert.Equal(101.3f, status.AtmospherePressure);
            // The lost count is part of the message text, and the wording is compared exactly.
            Assert.Equal("Data Overrun detected: 5", ((TFOT.StreamMessage.DataLostItem)messages[1]).Message);
            Assert.Equal("Data Out of Sync detected: 3", ((TFOT.StreamMessage.DataLostItem)messages[2]).Message);
            TFOT.StreamMessage.Vector vector = (TFOT.StreamMessage.Vector)messages[3];
            // Each vector carries two samples per channel.
            Assert.Equal(new[] { 1f, 4f }, vector.NasalFlow);
            Assert.Equal(new[] { 3f, 6f }, vector.ThoracicPressure);
            Assert.Equal(new byte[] { 7, 8 }, vector.EpochCounter);
            Assert.IsType<TFOT.StreamMessage.SequenceError>(messages[5]);
            Assert.Equal(sent, ((TFOT.StreamMessage.SynchronizeItem)messages[7]).Time);
            Assert.Equal(6, ((TFOT.StreamMessage.Vector)messages[8]).Sequence);
            Assert.Equal(9, messages.Length);
            // After a restart with a null callback, seven items are read.
            Assert.Equal(7, again);
        }

        [Fact]
        public void DiagnosticsAreRead()
        {
            // Each diagnostic is one byte taken from the script.
            Assert.Equal((byte)2, device.GetDiagnostic(TFOT.Diagnostic.QueueSize));
            Assert.Equal((byte)0, device.GetDiagnostic(TFOT.Diagnostic.NackIn));
            Assert.Equal((byte)1, device.GetDiagnostic(TFOT.Diagnostic.NackOut));
            Assert.True(device.DiagnosticTestSendData(9, 2));
            Assert.Equal(true, device.DiagnosticTestReturnData(9, 2));
        }
    }
}
