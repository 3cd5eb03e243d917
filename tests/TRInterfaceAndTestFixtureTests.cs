/*
 * Tests two drivers on StandIn devices files, each test getting a fresh copy and an opened device
 * from DriverTests. The TRInterfaceDriver tests cover how three channel rates choose a sampling
 * setting, stream decoding, the calibration table round trip and diagnostics. The
 * TestFixtureDriver tests cover stream selection, the calibration procedure, nebulizers, site
 * display, bias flow, valves, duties and system information. Writes are checked by reading them
 * back, or through Sent, which gives one request code's logged transfers as request, value and
 * index in hex, plus any data bytes, in log order.
 */
using System;
using System.Linq;
using Melvilor.Station.Driver;
using Xunit;
using TR = Melvilor.Station.Driver.TRInterfaceDriver;
using Fixture = Melvilor.Station.Driver.TestFixtureDriver;

namespace Melvilor.Tests
{
    public class TRInterfaceDriverTests : DriverTests<TR>
    {
        public TRInterfaceDriverTests() : base("tr.txt", "TR000001") { }

        /// <summary>
        /// Each row gives three channel rates and the setting the device must report. Two Hz10
        /// rates give 1, and three Hz2000 rates give 8.
        /// </summary>
        [Theory]
        [InlineData(TR.ChannelRate.Hz10, TR.ChannelRate.Hz10, TR.ChannelRate.Hz0, 1)]
        [InlineData(TR.ChannelRate.Hz50, TR.ChannelRate.Hz10, TR.ChannelRate.Hz0, 2)]
        [InlineData(TR.ChannelRate.Hz100, TR.ChannelRate.Hz50, TR.ChannelRate.Hz0, 3)]
        [InlineData(TR.ChannelRate.Hz200, TR.ChannelRate.Hz100, TR.ChannelRate.Hz50, 4)]
        [InlineData(TR.ChannelRate.Hz500, TR.ChannelRate.Hz200, TR.ChannelRate.Hz100, 5)]
        [InlineData(TR.ChannelRate.Hz1000, TR.ChannelRate.Hz500, TR.ChannelRate.Hz0, 6)]
        [InlineData(TR.ChannelRate.Hz2000, TR.ChannelRate.Hz1000, TR.ChannelRate.Hz500, 7)]
        [InlineData(TR.ChannelRate.Hz2000, TR.ChannelRate.Hz2000, TR.ChannelRate.Hz2000, 8)]
        public void TheSumOfTheRatesChoosesTheSetting(TR.ChannelRate first, TR.ChannelRate second, TR.ChannelRate third, int setting)
        {
            Assert.True(device.StartSampling(null, first, second, third));
            // The first ChannelData record reports the chosen setting in its first plate, and the
            // assertion below reads it there.
            TR.StreamMessage.ChannelData data = StandIn.Collect(device.Read, 1).OfType<TR.StreamMessage.ChannelData>().First();
            device.StopSampling();

            Assert.Equal(setting, data.Plates[0]);
            // The rates go out on one 4020 transfer: the first rate in the value's high byte, the
            // second in its low byte, and the third as the index.
            Assert.Equal(new[] { string.Format("control 4020 {0:X4} {1:X4}", ((int)first << 8) + (int)second, (int)third) }, StandIn.Log().Where(l => l.StartsWith("control 4020")));
        }

        [Fact]
        public void TheStreamGivesChannelDataStatusLossesAndTheSyncAndNeedsAChannel()
        {
            DateTime sent = new DateTime(2026, 1, 2);
            // With all three channels at Hz0, sampling is refused, so at least one channel must
            // have a rate.
            Assert.False(device.StartSampling(null, TR.ChannelRate.Hz0, TR.ChannelRate.Hz0, TR.ChannelRate.Hz0));
            Assert.True(device.StartSampling(() => sent, TR.ChannelRate.Hz200, TR.ChannelRate.Hz100, TR.ChannelRate.Hz50));
            object[] messages = StandIn.Collect(device.Read, 7).ToArray();
            device.StopSampling();

            // The synchronize time is the callback's time less 20 ms.
            Assert.Equal(sent - TimeSpan.FromMilliseconds(20), ((TR.StreamMessage.Synchronize)messages[0]).Time);
            TR.StreamMessage.ChannelData first = (TR.StreamMessage.ChannelData)messages[1];
            Assert.Equal(new[] { 1, 1 }, new int[] { first.Channel, first.Sequence });
            // The first plate, 4, differs from the next three, which step by 1 from 1.5.
            Assert.Equal(new[] { 4f, 1.5f, 2.5f, 3.5f }, first.Plates);
            Assert.Equal(101.3f, ((TR.StreamMessage.Status)messages[2]).BarometricPressure);
            Assert.Equal("Data Lost in FinePointe WBP Unit : 8", ((TR.StreamMessage.DataLost)messages[3]).Message);
            Assert.Equal(2, ((TR.StreamMessage.ChannelData)messages[4]).Channel);
            Assert.IsType<TR.StreamMessage.SequenceError>(messages[5]);
            // Seven records: sync, channel 1 data, status, data loss, channel 2 data, a sequence
            // error and one record that isn't checked.
            Assert.Equal(7, messages.Length);
        }

        [Fact]
        public void TheCalibrationTableIsWrittenAndReadBack()
        {
            // Each receiver has three signals whose second sample calibrates to unit, unit + 1 and
            // unit + 2, so receiver(20) gives 20, 21 and 22.
            Func<float, TR.Calibrations.Receiver> receiver = unit => new TR.Calibrations.Receiver(
                new TR.Calibrations.Signal(new TR.Calibrations.Sample(0, 0), new TR.Calibrations.Sample(1, unit)),
                new TR.Calibrations.Signal(new TR.Calibrations.Sample(0, 0), new TR.Calibrations.Sample(1, unit + 1)),
                new TR.Calibrations.Signal(new TR.Calibrations.Sample(0, 0), new TR.Calibrations.Sample(1, unit + 2)));
            // A fresh copy of the devices file holds no table, so the read gives null.
            Assert.Null(device.ReadCalibrations());

            Assert.True(device.WriteCalibrations(new TR.Calibrations(receiver(10), receiver(20), receiver(30), receiver(40), new DateTime(2025, 1, 2))));
            TR.Calibrations read = device.ReadCalibrations();

            Assert.Equal(new DateTime(2025, 1, 2), read.CalibrationDate);
            // A different signal is read from each receiver: receiver 1 signal 1 is 20 + 1 = 21,
            // receiver 2 signal 2 is 30 + 2 = 32, and receiver 3 signal 0 is 40.
            Assert.Equal(new[] { 10f, 21f, 32f, 40f }, new[] { read.Receivers[0].Signals[0].Samples[1].Calibrated, read.Receivers[1].Signals[1].Samples[1].Calibrated,
                read.Receivers[2].Signals[2].Samples[1].Calibrated, read.Receivers[3].Signals[0].Samples[1].Calibrated });
            TR other = StandIn.Device<TR>("TR000002");
            other.Open();
            // On TR000002 the read throws InvalidOperationException instead of returning null.
            Assert.Throws<InvalidOperationException>(() => other.ReadCalibrations());
            other.Close();
        }

        [Fact]
        public void DiagnosticsAreRead()
        {
            Assert.Equal((byte)2, device.GetDiagnostic(TR.Diagnostic.QueueSize));
            Assert.Equal((byte)0, device.GetDiagnostic(TR.Diagnostic.NackIn));
            Assert.Equal((byte)1, device.GetDiagnostic(TR.Diagnostic.NackOut));
            Assert.True(device.DiagnosticTestSendData(6, 3));
            // The result can be null, so it is compared with true.
            Assert.Equal(true, device.DiagnosticTestReturnData(6, 3));
        }
    }

    public class TestFixtureDriverTests : DriverTests<Fixture>
    {
        public TestFixtureDriverTests() : base("testfixture.txt", "TF000004") { }

        [Fact]
        public void StreamsAreSelectedAndTheirRecordsRead()
        {
            device.SetTnHStreamData(Fixture.TnHStream.Zero);
            // Regulator streams are picked by three flags. False, true, true is logged as value 6
            // on 4029, which is the second and third flags as bits 1 and 2.
            device.SetRegulatorStreams(false, true, true);
            DateTime sent = new DateTime(2026, 1, 2);
            Assert.True(device.StartSampling(() => sent));
            // Thirteen records are expected. Collect stops once it has that many or after its time
            // runs out.
            object[] messages = StandIn.Collect(device.Read, 13).ToArray();
            device.StopSampling();
            // After a start left unread, one read after the restart must give 12 records.
            int again = StandIn.CountAfterAnUnreadStart(() => device.StartSampling(null), device.StopSampling, device.Read);

            // The T&H selection Zero is the only 4028 transfer, with value 2.
            Assert.Equal(new[] { "4028 0002 0000" }, Sent("4028"));
            Assert.Equal(new[] { "4029 0006 0000" }, Sent("4029"));
            Assert.Equal(sent, ((Fixture.StreamMessage.Synchronize)messages[0]).Time);
            Assert.Equal(new[] { 1f, 2f, 3f, 4f }, ((Fixture.StreamMessage.BoxFlow)messages[1]).Sites);
            Assert.Equal(130f, ((Fixture.StreamMessage.Bp)messages[2]).Sites[3]);
            Assert.Equal(21f, ((Fixture.StreamMessage.Temperature)messages[3]).Sites[1]);
            Assert.Equal(42f, ((Fixture.StreamMessage.Humidity)messages[4]).Sites[2]);
            Fixture.StreamMessage.Status status = (Fixture.StreamMessage.Status)messages[5];
            // Each site reports its own status, and the barometric pressure comes in the same
            // record.
            Assert.Equal(Fixture.StreamMessage.SiteStatus.BoxFlowConnected, status.Sites[0]);
            Assert.Equal(Fixture.StreamMessage.SiteStatus.ChamberConnected, status.Sites[1]);
            Assert.Equal(99.5f, status.BarometricPressure);
            Assert.Equal("Data Lost in TestFixture Unit : 2", ((Fixture.StreamMessage.DataLost)messages[6]).Message);
            Assert.Equal(0.2f, ((Fixture.StreamMessage.BiasFlow)messages[7]).Sites[1]);
            Assert.Equal((short)-2, ((Fixture.StreamMessage.Regulator)messages[8]).LeakError);
            Assert.Equal(new ushort[] { 10, 20, 30, 40 }, ((Fixture.StreamMessage.BiasFlowRegulator)messages[9]).Duties);
            Assert.Equal(2.75f, ((Fixture.StreamMessage.MassFlow)messages[10]).Value);
            Assert.IsType<Fixture.StreamMessage.SequenceError>(messages[11]);
            // Thirteen records in all. The last one isn't checked.
            Assert.Equal(13, messages.Length);
            Assert.Equal(12, again);
        }

        [Fact]
        public void CalibratorVolumeAndVoltageModeAreReadAndSet()
        {
            Assert.Equal(60f, device.GetCalibratorVolume());
            Assert.True(device.SetCalibratorVolume(65));
            Assert.Equal(65f, device.GetCalibratorVolume());
            // The stored mode reads as false before it is set.
            Assert.False(device.GetVoltageMode());
            Assert.True(device.SetVoltageMode(true));
            // The fixture sends the voltage-mode flag as the index, so true gives value 0 and
            // index 1.
            Assert.Equal(new[] { "4024 0000 0001" }, Sent("4024"));
        }

        [Fact]
        public void TheCalibrationProcedureAndCalibrationsAreRead()
        {
            Assert.True(device.BeginCalibration(1));
            // A second BeginCalibration, for site 2, throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => device.BeginCalibration(2));
            Fixture.CalibrationStatus status = device.GetCalibrationStatus();
            Assert.True(device.SaveCalibration(new DateTime(2025, 1, 2)));
            // Cancelling after the save throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => device.CancelCalibration());
            Fixture.SiteCalibration stored = device.GetCalibration(0, true);

            Assert.Equal(Fixture.CalibrationStatus.CalibrationState.Failed, status.State);
            Assert.Equal(new[] { "Pressure", "Zero" }, new[] { status.Status, status.Detail });
            // The save is a single 4027 transfer with index 1 and a data stage.
            Assert.Equal(new[] { "4027 0000 0001 0A 22 00 00 9B 66 C0 2A DD 08" }, Sent("4027"));
            Assert.Equal(new DateTime(2025, 1, 2), stored.CalibrationDate);
            // Site 0's stored box-flow, blood-pressure and bias-flow calibrations are all decoded
            // from one read.
            Assert.Equal(15f, stored.BoxFlow.Samples[1].Unit);
            Assert.Equal(250f, stored.BloodPressure.Samples[1].Unit);
            Assert.Equal(0.25f, stored.BiasFlow.ZeroPressureVoltage);
            // Site 1 with true throws a plain Exception on this devices file, and site 0 with
            // false gives null.
            Assert.Throws<Exception>(() => device.GetCalibration(1, true));
            Assert.Null(device.GetCalibration(0, false));
        }

        [Fact]
        public void NebulizersAreSetAndReadBack()
        {
            float volume, duration;
            Assert.True(device.SetNebulizerEfficiency(0, 0.75f));
            Assert.Equal(0.75f, device.GetNebulizerEfficiency(0));
            Assert.True(device.SetNebulizerSettings(0, 1, 5));
            device.GetNebulizerSettings(0, out volume, out duration);
            Assert.Equal(new[] { 1f, 5f }, new[] { volume, duration });
            // Nebulizer 1's settings can't be read on this device, and the read throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => device.GetNebulizerSettings(1, out volume, out duration));
            Assert.True(device.NebulizerStart(0) && device.NebulizerOn(0) && device.NebulizerOff(0));
            // Start, on and off use one request, 4432, with values 2, 1 and 0, and nebulizer 0 as
            // the index.
            Assert.Equal(new[] { "4432 0002 0000", "4432 0001 0000", "4432 0000 0000" }, Sent("4432"));
        }

        [Fact]
        public void TheSiteDisplayPlayStateAndConnectionAreUsed()
        {
            bool enabled, state;
            Assert.True(device.SetDisplayPage(1, 0, "Site", "Two"));
            Assert.True(device.SetPlayState(1, false, true));
            device.GetPlayState(1, out enabled, out state);

            // The display page goes out on 4440 with the first argument, 1, as index and the
            // second, 0, as value, followed by a data stage. Only the start of that stage is
            // checked.
            Assert.StartsWith("4440 0000 0001 62 26 53 00", Sent("4440").Single());
            // The play-state flags false, true give value 2, the second flag as bit 1, with site 1
            // as the index.
            Assert.Equal(new[] { "4441 0002 0001" }, Sent("4441"));
            // The flags read back differ from those just sent, so this checks how the device's
            // answer is decoded, not a round trip.
            Assert.True(enabled && !state);
            Assert.True(device.IsSiteConnected(3));
        }

        [Fact]
        public void BiasFlowIsSetSwitchedAndOpened()
        {
            Assert.Equal(3.5f, device.GetBiasFlowRate(2));
            Assert.True(device.BiasFlowOn(1, 4.5f));
            Assert.Equal(4.5f, device.GetBiasFlowRate(1));
            Assert.True(device.BiasFlowOff(1));
            Assert.True(device.BiasFlowManualOpen(1, 50));
            // BiasFlowOn and BiasFlowOff are 4443 values 1 and 0, with site 1 as the index.
            Assert.Equal(new[] { "4443 0001 0001", "4443 0000 0001" }, Sent("4443"));
            // An opening of 50 is sent in tenths: 50 × 10 = 500 = 0x01F4, with site 1 as the
            // index.
            Assert.Equal(new[] { "4444 01F4 0001" }, Sent("4444"));
        }

        [Fact]
        public void ValvesRegulatorAndManualControlsAreDriven()
        {
            Fixture.ValveState state = device.GetValveState();
            Assert.Equal(new[] { true, true, false }, state.V.Take(3));
            Assert.Equal(new[] { false, false, true }, state.V3W.Take(3));
            // VV is compared on its first two entries only.
            Assert.Equal(new uint[] { 11, 10 }, state.VV.Take(2));
            Assert.Equal(new uint[] { 10, 20, 30, 40 }, state.Pump);
            Assert.Equal(new uint[] { 100, 200 }, new[] { state.VVPeriod, state.PumpPeriod });
            // Only the first V3W entry is set. The read below shows the second as false.
            Assert.True(device.SetValveState(new Fixture.ValveState(new bool[10], new[] { true }, new uint[] { 5 }, new uint[4], 1, 2)));
            Assert.Equal(new[] { true, false }, device.GetValveState().V3W.Take(2));

            Assert.True(device.SetRegulatorSettings(new Fixture.RegulatorSettings(Fixture.RegulatorMode.FlushSite4, 6)));
            Assert.Equal(Fixture.RegulatorMode.FlushSite4, device.GetRegulatorSettings().Mode);
            Assert.True(device.ManualControlAllOff());
            Assert.True(device.ManualValves(Fixture.ValveMode.CloseV1, true, null));
            Assert.True(device.ManualBiasFlow(1) && device.ManualBiasFlowOff());
            Assert.True(device.ManualOverride(3));
            // Sent keeps log order, so this list also checks the order of the 4043 values.
            Assert.Equal(new[] { "4043 0000 0000", "4043 000E 0000", "4043 0005 0000", "4043 000A 0000", "4043 000D 0000" }, Sent("4043"));
            Assert.Equal(new[] { "4050 0003 0000" }, Sent("4050"));
        }

        [Fact]
        public void ChargePwmDutyValvesAndGasAreSent()
        {
            Assert.Equal(30.0, device.GetChargeDuty());
            Assert.True(device.SetChargeDuty(12.5));
            Assert.True(device.SetChargeDuty(2, 40));
            Assert.True(device.SetPWMDuty(3, 75));
            Assert.True(device.SetValves(0x15));
            Assert.Equal(1, device.GetGasSelect());
            Assert.True(device.SetGasSelect(2));

            // Duty goes out in tenths: 12.5 gives 0x007D = 125, and 40 gives 0x0190 = 400. The
            // one-argument form sends index FFFF, and the two-argument form sends its channel, 2.
            Assert.Equal(new[] { "4033 007D FFFF", "4033 0190 0002" }, Sent("4033"));
            // A PWM duty of 75 on channel 3 is sent as 750 = 0x02EE with index 3.
            Assert.Equal(new[] { "4445 02EE 0003" }, Sent("4445"));
            // The valve mask 0x15 travels as the index, with value 0.
            Assert.Equal(new[] { "4446 0000 0015" }, Sent("4446"));
            // Gas selection 2 is the value on 4045.
            Assert.Equal(new[] { "4045 0002 0000" }, Sent("4045"));
        }

        [Fact]
        public void SystemInformationIsReadAndWrittenBack()
        {
            Fixture.SystemInformation information = device.GetSystemInformation();
            Assert.Equal(new[] { 4, 1 }, new[] { information.SiteCapacity, information.SpeciesCode });
            // The stored period is 4 ms.
            Assert.Equal(TimeSpan.FromMilliseconds(4), information.BPBiopotentialSamplePeriod);

            Assert.True(device.SetSystemInformation(2, 3, TimeSpan.FromMilliseconds(1), TimeSpan.FromMilliseconds(2)));

            // Capacity and species read back as written. The two periods passed aren't checked.
            Assert.Equal(new[] { 2, 3 }, new[] { device.GetSystemInformation().SiteCapacity, device.GetSystemInformation().SpeciesCode });
        }

        [Fact]
        public void DiagnosticsAreRead()
        {
            Assert.Equal((byte)7, device.GetDiagnostic(Fixture.Diagnostic.QueueSize));
            Assert.Equal((byte)3, device.GetDiagnostic(Fixture.Diagnostic.NackIn));
            Assert.Equal((byte)1, device.GetDiagnostic(Fixture.Diagnostic.NackOut));
            Assert.True(device.DiagnosticTestSendData(1, 1));
            Assert.Equal(true, device.DiagnosticTestReturnData(1, 1));
        }
    }
}
