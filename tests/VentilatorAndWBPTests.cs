/*
 * Drives the ventilator and WBP drivers through a shared test base that supplies device, StandIn
 * and Sent, then asserts on the values the drivers return and on the command text recorded for
 * each call. Setters are checked through that recorded text, such as "4443 0001 0000". Getters are
 * checked against the device's replies, which need not match what was last written. Streaming
 * tests start sampling with a fixed clock, collect a set number of messages and stop; they then
 * restart once without reading and keep the count the helper returns.
 */
using System;
using System.IO;
using System.Linq;
using Melvilor.Station.Driver;
using Xunit;
using WBP = Melvilor.Station.Driver.FinePointeWBPDriver;

namespace Melvilor.Tests
{
    public class FinePointeVentilatorDriverTests : DriverTests<FinePointeVentilatorDriver>
    {
        /// <summary>
        /// Every test in this class works on the device the base builds from these two arguments;
        /// the first test also opens a second unit, VT000002, itself.
        /// </summary>
        public FinePointeVentilatorDriverTests() : base("ventilator.txt", "VT000001") { }

        [Fact]
        public void SettingsAreWrittenAndReadBackAndBadRepliesThrow()
        {
            device.Pressure = 20;
            device.Peep = 5;
            device.Rate = 60;
            device.Volume = 0.25;
            device.InspirationRatio = 4;
            device.Preset = 1;

            // Mixing int and double setters in one array makes every element a double, so 60 is
            // compared as 60.0.
            Assert.Equal(new[] { 20, 5, 60, 0.25 }, new[] { device.Pressure, device.Peep, device.Rate, device.Volume });
            // The getter reports 2 and the log below shows 0004 was written, so a read-back comes
            // from the device's reply rather than from the value just set.
            Assert.Equal(2, device.InspirationRatio);
            Assert.Equal(3, device.Preset);
            Assert.Contains("control 4003 0004 0000", StandIn.Log());
            Assert.Contains("control 4005 0001 0000", StandIn.Log());

            // This second unit answers badly. It must be opened before use and closed at the end,
            // since the base only manages device.
            FinePointeVentilatorDriver quiet = StandIn.Device<FinePointeVentilatorDriver>("VT000002");
            quiet.Open();
            // Assert.Throws matches the exact type, so a subclass of IOException would fail here.
            // The two messages tell a malformed reply apart from an error reply.
            Assert.Equal("Invalid return during Requests.GET_PRESSURE.", Assert.Throws<IOException>(() => quiet.Pressure).Message);
            Assert.Equal("Error in Requests.GET_PEEP.", Assert.Throws<IOException>(() => quiet.Peep).Message);
            quiet.Close();
        }

        [Fact]
        public void CalibrationBeginsEndsAndReportsItsStatus()
        {
            device.CalibrateBegin();
            device.CalibrateEnd(true);

            Assert.Equal(0x0102, device.CalibrationStatus());
            // The "control 400" prefix filter leaves only the two calibration commands. Begin
            // sends 4008 with zero arguments, and End(true) sends 4009 with 0001.
            Assert.Equal(new[] { "control 4008 0000 0000", "control 4009 0001 0000" }, StandIn.Log().Where(l => l.StartsWith("control 400")));
        }

        [Fact]
        public void TheStreamGivesSamplesTheSyncAndSequenceErrors()
        {
            DateTime sent = new DateTime(2026, 1, 2);
            // A clock returning a fixed instant lets the Synchronize message be compared exactly
            // against sent.
            Assert.True(device.StartSampling(() => sent));
            object[] messages = StandIn.Collect(device.Read, 5).ToArray();
            device.StopSampling();
            // Restarts with a null clock and stops without reading first; the helper's result must
            // be 4.
            int again = StandIn.CountAfterAnUnreadStart(() => device.StartSampling(null), device.StopSampling, device.Read);

            Assert.Equal(sent, ((FinePointeVentilatorDriver.StreamMessage.Synchronize)messages[0]).Time);
            FinePointeVentilatorDriver.StreamMessage.Data data = (FinePointeVentilatorDriver.StreamMessage.Data)messages[1];
            Assert.Equal(new[] { 10f, 5f, 0.5f }, new[] { data.ReservoirPressure, data.ExpirationPressure, data.InspirationFlow });
            // Index 2 is not checked. Index 3 must be a sequence error, and the data after it
            // carries sequence 0x13.
            Assert.IsType<FinePointeVentilatorDriver.StreamMessage.SequenceError>(messages[3]);
            Assert.Equal(0x13, ((FinePointeVentilatorDriver.StreamMessage.Data)messages[4]).Sequence);
            Assert.Equal(4, again);
        }
    }

    public class FinePointeWBPDriverTests : DriverTests<WBP>
    {
        public FinePointeWBPDriverTests() : base("wbp.txt", "WB000001") { }

        [Fact]
        public void StreamsAreSelectedAndTheirRecordsRead()
        {
            // Uncorrected goes out as 4028 0001. The three regulator flags true, false, true
            // become 4029 0005, bit values 1 + 4.
            device.SetTnHStreamData(WBP.TnHStream.Uncorrected);
            device.SetRegulatorStreams(true, false, true);
            DateTime sent = new DateTime(2026, 1, 2);
            Assert.True(device.StartSampling(() => sent));
            object[] messages = StandIn.Collect(device.Read, 12).ToArray();
            device.StopSampling();
            int again = StandIn.CountAfterAnUnreadStart(() => device.StartSampling(null), device.StopSampling, device.Read);

            Assert.Equal(new[] { "4028 0001 0000" }, Sent("4028"));
            Assert.Equal(new[] { "4029 0005 0000" }, Sent("4029"));
            // The message order is fixed by the device's stream, so each index is cast straight to
            // the type expected there; a reordered stream fails with an InvalidCastException.
            Assert.Equal(new[] { 1f, 2f, 3f, 4f }, ((WBP.StreamMessage.BoxFlow)messages[0]).Sites);
            Assert.Equal(sent, ((WBP.StreamMessage.Synchronize)messages[1]).Time);
            Assert.Equal(2, ((WBP.StreamMessage.Bp)messages[2]).Sequence);
            Assert.Equal(120f, ((WBP.StreamMessage.Bp)messages[2]).Sites[2]);
            Assert.Equal(23f, ((WBP.StreamMessage.Temperature)messages[3]).Sites[3]);
            Assert.Equal(41f, ((WBP.StreamMessage.Humidity)messages[4]).Sites[1]);
            WBP.StreamMessage.Status status = (WBP.StreamMessage.Status)messages[5];
            // Each site's status is a flags value, so one site can report several states combined
            // with OR.
            Assert.Equal(WBP.StreamMessage.SiteStatus.BiasFlowEnabled | WBP.StreamMessage.SiteStatus.NebulizerOn | WBP.StreamMessage.SiteStatus.BoxFlowConnected, status.Sites[0]);
            Assert.Equal(WBP.StreamMessage.SiteStatus.PlayEnabled | WBP.StreamMessage.SiteStatus.PlayState, status.Sites[1]);
            Assert.Equal(101.3f, status.BarometricPressure);
            Assert.Equal("Data Lost in FinePointe WBP Unit : 6", ((WBP.StreamMessage.DataLost)messages[6]).Message);
            Assert.Equal(0.4f, ((WBP.StreamMessage.BiasFlow)messages[7]).Sites[3]);
            WBP.StreamMessage.Regulator regulator = (WBP.StreamMessage.Regulator)messages[8];
            Assert.Equal(new object[] { 7.5f, (ushort)100, (short)-1, (ushort)200, (short)-2 },
                new object[] { regulator.ReservoirPressure, regulator.PumpDuty, regulator.PumpError, regulator.LeakDuty, regulator.LeakError });
            WBP.StreamMessage.BiasFlowRegulator biasFlowRegulator = (WBP.StreamMessage.BiasFlowRegulator)messages[9];
            Assert.Equal(new ushort[] { 10, 20, 30, 40 }, biasFlowRegulator.Duties);
            Assert.Equal(new short[] { -1, -2, -3, -4 }, biasFlowRegulator.Errors);
            Assert.IsType<WBP.StreamMessage.SequenceError>(messages[10]);
            // Checks that Collect gave back exactly the twelve messages it asked for. Index 11 is
            // otherwise not inspected.
            Assert.Equal(12, messages.Length);
            // The running total is 18 while the single DataLost message reports 6, so the total
            // counts more than that one message.
            Assert.Equal(18, device.TotalDataLost);
            Assert.Equal(11, again);
        }

        [Fact]
        public void CalibratorVolumeAndVoltageModeAreReadAndSet()
        {
            Assert.Equal(50f, device.GetCalibratorVolume());
            Assert.True(device.SetCalibratorVolume(75));
            Assert.Equal(75f, device.GetCalibratorVolume());
            Assert.True(device.GetVoltageMode());
            Assert.True(device.SetVoltageMode(false));
            // Only the voltage-mode write is checked on the wire: false becomes argument 0000.
            Assert.Equal(new[] { "4024 0000 0000" }, Sent("4024"));
        }

        [Fact]
        public void TheCalibrationProcedureRunsOnceAtATime()
        {
            // Cancelling with nothing running and beginning while a procedure runs both throw;
            // only one procedure may be active.
            Assert.Throws<InvalidOperationException>(() => device.CancelCalibration());
            Assert.True(device.BeginCalibration(2));
            Assert.Throws<InvalidOperationException>(() => device.BeginCalibration());
            WBP.CalibrationStatus status = device.GetCalibrationStatus();
            Assert.True(device.CancelCalibration());
            // A begin with no argument sends 0004, where the earlier call sent 0002. The cancel
            // repeats the 0002 of the procedure it ends.
            Assert.True(device.BeginCalibration());
            Assert.True(device.SaveCalibration(new DateTime(2025, 1, 2)));

            Assert.Equal(WBP.CalibrationStatus.CalibrationState.Running, status.State);
            Assert.Equal("Box flow", status.Status);
            Assert.Equal("Pumping", status.Detail);
            Assert.Equal(40, status.PercentComplete);
            Assert.Equal(new[] { "4025 0001 0002", "4025 0000 0002", "4025 0001 0004" }, Sent("4025"));
            // The save command is compared as the whole byte string the driver builds for the
            // given date.
            Assert.Equal(new[] { "4027 0000 0004 0A 22 00 00 9B 66 C0 2A DD 08" }, Sent("4027"));
        }

        [Fact]
        public void StoredAndInterimCalibrationsAreRead()
        {
            WBP.SiteCalibration calibration = device.GetCalibration(1, false);

            Assert.Equal(new DateTime(2025, 1, 2), calibration.CalibrationDate);
            Assert.Equal(new[] { 0f, 1f }, calibration.BoxFlow.Samples.Select(s => s.Voltage));
            Assert.Equal(new[] { 0f, 10f }, calibration.BoxFlow.Samples.Select(s => s.Unit));
            Assert.Equal(200f, calibration.BloodPressure.Samples[1].Unit);
            Assert.Equal(100f, calibration.BiasFlow.Samples[1].Flow);
            Assert.Equal(4.096f, calibration.BiasFlow.MaximumVoltage);
            // Reading the interim calibration throws a plain Exception; the exact-type match
            // rejects any subclass.
            Assert.Throws<Exception>(() => device.GetCalibration(1, true));
            // Site 0 has no stored calibration, so null comes back rather than an exception.
            Assert.Null(device.GetCalibration(0, false));
        }

        [Fact]
        public void NebulizersAreSetAndReadBack()
        {
            float volume, duration;
            Assert.True(device.SetNebulizerEfficiency(2, 1.5f));
            Assert.Equal(1.5f, device.GetNebulizerEfficiency(2));
            Assert.True(device.SetNebulizerSettings(2, 3, 20));
            device.GetNebulizerSettings(2, out volume, out duration);
            Assert.Equal(new[] { 3f, 20f }, new[] { volume, duration });
            // Site 1 was never given an efficiency, so reading it throws instead of returning a
            // default.
            Assert.Throws<InvalidOperationException>(() => device.GetNebulizerEfficiency(1));
            Assert.True(device.NebulizerStart(2) && device.NebulizerOn(2) && device.NebulizerOff(2));
            // Start, On and Off send 0002, 0001 and 0000 as the first argument, each with site 2
            // as the second.
            Assert.Equal(new[] { "4432 0002 0002", "4432 0001 0002", "4432 0000 0002" }, Sent("4432"));
        }

        [Fact]
        public void TheSiteDisplayAndPlayStateAreSetAndRead()
        {
            bool enabled, state;
            Assert.True(device.SetDisplayPage(2, 1, "Upper", "Lower"));
            Assert.True(device.SetPlayState(2, true, false));
            device.GetPlayState(2, out enabled, out state);

            // Only the prefix is asserted, so the text encoding after the first four bytes is not
            // checked.
            Assert.StartsWith("4440 0001 0002 62 26 55 00", Sent("4440").Single());
            Assert.Equal(new[] { "4441 0001 0002" }, Sent("4441"));
            Assert.True(enabled && state);
        }

        [Fact]
        public void BiasFlowIsSetSwitchedOpenedAndCalibrated()
        {
            float target1, target2;
            Assert.Equal(1.5f, device.GetBiasFlowRate(3));
            Assert.True(device.BiasFlowOn(0, 2.5f));
            Assert.Equal(2.5f, device.GetBiasFlowRate(0));
            Assert.True(device.BiasFlowOff(0));
            Assert.True(device.BiasFlowManualOpen(1, 12.5f));
            Assert.True(device.BiasFlowManualOpen(1, -1));
            // Calibration targets cannot be read before SetBiasFlowCalInfo has stored them.
            Assert.Throws<InvalidOperationException>(() => device.GetBiasFlowCalInfo(out target1, out target2));
            Assert.True(device.SetBiasFlowCalInfo(100, 200));
            device.GetBiasFlowCalInfo(out target1, out target2);

            Assert.Equal(new[] { 100f, 200f }, new[] { target1, target2 });
            Assert.Equal(new[] { "4443 0001 0000", "4443 0000 0000" }, Sent("4443"));
            // The manual open rate goes out as tenths in a signed 16-bit word: 12.5 × 10 = 125 =
            // 007D, and -1 × 10 = -10 = FFF6. Site 1 is the second word.
            Assert.Equal(new[] { "4444 007D 0001", "4444 FFF6 0001" }, Sent("4444"));
        }

        [Fact]
        public void RegulatorManualControlAndChargeDutyAreDriven()
        {
            // No regulator settings exist yet, so the getter returns null.
            Assert.Null(device.GetRegulatorSettings());
            Assert.True(device.SetRegulatorSettings(new WBP.RegulatorSettings(WBP.RegulatorMode.FlushSite2, 4)));
            WBP.RegulatorSettings settings = device.GetRegulatorSettings();
            Assert.True(device.ManualControlAllOff());
            Assert.True(device.ManualValves(WBP.ValveMode.Push, false, true));
            Assert.True(device.ManualBiasFlow(3));
            Assert.True(device.ManualBiasFlowOff());
            Assert.True(device.SetChargeDuty(33.3));

            Assert.Equal(WBP.RegulatorMode.FlushSite2, settings.Mode);
            Assert.Equal(4f, settings.TargetPressure);
            // Six command words are recorded across the manual-control calls, in this order; the
            // test does not tie each one to a particular call.
            Assert.Equal(new[] { "4043 0000 0000", "4043 0001 0000", "4043 0006 0000", "4043 0007 0000", "4043 000C 0000", "4043 000D 0000" }, Sent("4043"));
            // The charge duty read back is 25.0 although 33.3 was written: the value comes from
            // the reply.
            Assert.Equal(25.0, device.GetChargeDuty());
            // 33.3 × 10 = 333 = 014D, so the duty is sent in tenths.
            Assert.Equal(new[] { "4033 014D 0000" }, Sent("4033"));
        }

        [Fact]
        public void GasSiteConnectionAndSystemInformationAreRead()
        {
            Assert.Equal(2, device.GetGasSelect());
            Assert.True(device.SetGasSelect(1));
            Assert.True(device.IsSiteConnected(1));
            Assert.False(device.IsSiteConnected(2));
            WBP.SystemInformation information = device.GetSystemInformation();
            // The read-back after this call shows the third argument is the box flow sample
            // period, 4 ms. The blood pressure period read earlier is 5 ms.
            Assert.True(device.SetSystemInformation(2, 1, TimeSpan.FromMilliseconds(4), TimeSpan.FromMilliseconds(8)));
            WBP.SystemInformation written = device.GetSystemInformation();

            Assert.Equal(new[] { "4045 0001 0000" }, Sent("4045"));
            Assert.Equal(new[] { 4, 2 }, new[] { information.SiteCapacity, information.SpeciesCode });
            Assert.Equal(TimeSpan.FromMilliseconds(5), information.BPBiopotentialSamplePeriod);
            Assert.Equal(new[] { 2, 1 }, new[] { written.SiteCapacity, written.SpeciesCode });
            Assert.Equal(TimeSpan.FromMilliseconds(4), written.BoxFlowSamplePeriod);
        }

        [Fact]
        public void DiagnosticsAreRead()
        {
            // Each diagnostic counter is read as a single byte, so the expected values are cast to
            // byte to match.
            Assert.Equal((byte)5, device.GetDiagnostic(WBP.Diagnostic.QueueSize));
            Assert.Equal((byte)1, device.GetDiagnostic(WBP.Diagnostic.NackIn));
            Assert.Equal((byte)1, device.GetDiagnostic(WBP.Diagnostic.NackOut));
            // The same pair of arguments is sent and then checked on return; the test expects the
            // round trip to report a match.
            Assert.True(device.DiagnosticTestSendData(4, 3));
            Assert.Equal(true, device.DiagnosticTestReturnData(4, 3));
        }
    }
}
