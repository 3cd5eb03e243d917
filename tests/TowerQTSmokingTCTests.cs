/*
 * Tests FinePointeTowerDriver, QTDriver, SmokingMachineDriver and TCDriver on StandIn devices
 * files, each test getting a fresh copy and an opened device from DriverTests. Settings are
 * checked by reading back what was written. Writes that can't be read back are checked through
 * Sent or StandIn.Log, which give logged control transfers in log order as request code, value and
 * index in hex plus any data bytes. Stream tests start sampling, collect a set number of records
 * and check each by its position, and several restart a stream whose first run was never read.
 * Second devices in some files check the exceptions raised on their answers.
 */
using System;
using System.Linq;
using Melvilor.Station.Driver;
using Xunit;
using Tower = Melvilor.Station.Driver.FinePointeTowerDriver;

namespace Melvilor.Tests
{
    public class FinePointeTowerDriverTests : DriverTests<Tower>
    {
        public FinePointeTowerDriverTests() : base("tower.txt", "TW000001") { }

        [Fact]
        public void CalibratorVolumeAndVoltageModeAreReadAndSet()
        {
            // The stored volume of 80 is read before it is changed.
            Assert.Equal(80f, device.GetCalibratorVolume());
            Assert.True(device.SetCalibratorVolume(90));
            Assert.Equal(90f, device.GetCalibratorVolume());
            Assert.True(device.GetVoltageMode());
            Assert.True(device.SetVoltageMode(false));
            // Voltage mode false is sent on 4024 as value 0, index 0.
            Assert.Equal(new[] { "4024 0000 0000" }, Sent("4024"));
        }

        [Fact]
        public void TheCalibrationProcedureAndItsResultsAreRead()
        {
            Assert.True(device.BeginCalibration());
            Assert.True(device.BeginPortCalibration());
            Assert.True(device.CancelCalibration());
            Assert.True(device.SaveCalibration(new DateTime(2025, 1, 2)));
            Tower.CalibrationStatus status = device.GetCalibrationStatus();
            Tower.PortCalibration all = device.GetCalibration();
            Tower.PortCalibration port = device.GetCalibration(5);
            Tower.PressureCalibration pressure = device.GetPressureCalibration(false);

            // BeginCalibration and BeginPortCalibration both send value 1 on 4025 and differ only
            // by index, 0 and 1. Cancel sends value 0.
            Assert.Equal(new[] { "4025 0001 0000", "4025 0001 0001", "4025 0000 0000" }, Sent("4025"));
            // The save is a single 4027 transfer with index 0 and a data stage.
            Assert.Equal(new[] { "4027 0000 0000 0A 22 00 00 9B 66 C0 2A DD 08" }, Sent("4027"));
            Assert.Equal(Tower.CalibrationStatus.CalibrationState.Complete, status.State);
            Assert.Equal("Port 6", status.Status);
            Assert.Equal("Done", status.Detail);
            // Without a port, the result reports port 0 with flow unit 5. Port 5 reports its own
            // number and unit 6, so both are read from the device.
            Assert.Equal(0, all.PortNumber);
            Assert.Equal(5f, all.Flow.Samples[1].Unit);
            Assert.Equal(5, port.PortNumber);
            Assert.Equal(new DateTime(2025, 1, 2), port.CalibrationDate);
            Assert.Equal(6f, port.Flow.Samples[1].Unit);
            Assert.Equal(new[] { 10f, 20f, -30f }, new[] { pressure.Tower.Samples[1].Unit, pressure.Positive.Samples[1].Unit, pressure.Negative.Samples[1].Unit });
            // Pressure calibration with true throws a plain Exception, while false above decodes
            // it.
            Assert.Throws<Exception>(() => device.GetPressureCalibration(true));
            // Port 4 has no stored calibration and gives null.
            Assert.Null(device.GetCalibration(4));
        }

        [Fact]
        public void NebulizersAreSetAndReadBack()
        {
            float volume, duration;
            Assert.True(device.SetNebulizerEfficiency(3, 1.25f));
            Assert.Equal(1.25f, device.GetNebulizerEfficiency(3));
            Assert.True(device.SetNebulizerSettings(3, 2, 30));
            device.GetNebulizerSettings(3, out volume, out duration);
            Assert.Equal(new[] { 2f, 30f }, new[] { volume, duration });
            // Only nebulizer 3's settings can be read here. Nebulizer 0 throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => device.GetNebulizerSettings(0, out volume, out duration));
            Assert.True(device.NebulizerStart(3) && device.NebulizerOn(3) && device.NebulizerOff(3));
            // Start, on and off are 4432 values 2, 1 and 0, with nebulizer 3 as the index.
            Assert.Equal(new[] { "4432 0002 0003", "4432 0001 0003", "4432 0000 0003" }, Sent("4432"));
        }

        [Fact]
        public void TheDisplayPageAndPlayStateAreSetAndRead()
        {
            bool enabled, state;
            Assert.True(device.SetDisplayPage(2, "Tower", "Ready"));
            Assert.True(device.SetPlayState(true, false));
            device.GetPlayState(out enabled, out state);

            // Page 2 goes in the value field with index 0. A data stage follows, and only its
            // start is checked.
            Assert.StartsWith("4440 0002 0000 62 26 54 00 6F 00", Sent("4440").Single());
            // SetPlayState(true, false) gives value 1: the first flag as bit 0.
            Assert.Equal(new[] { "4441 0001 0000" }, Sent("4441"));
            // The values read differ from those sent, so this checks how the device's answer is
            // decoded.
            Assert.False(enabled);
            Assert.True(state);
        }

        [Fact]
        public void FlowRatesAreWrittenBackAndFlowSwitched()
        {
            float inFlow, outFlow, pressure;
            // Before any rate has been written, the read returns false.
            Assert.False(device.GetFlowRate(out inFlow, out outFlow, out pressure));
            Assert.True(device.SetFlowRate(1.5f, 2.5f, 3.5f));
            Assert.True(device.GetFlowRate(out inFlow, out outFlow, out pressure));
            // After the write, the same read returns true and gives back all three values.
            Assert.Equal(new[] { 1.5f, 2.5f, 3.5f }, new[] { inFlow, outFlow, pressure });
            Assert.True(device.SetFlowRate2(4, 5, 6));
            Assert.True(device.GetFlowRate2(out inFlow, out outFlow, out pressure));
            // The second flow-rate pair keeps its own values, apart from the first.
            Assert.Equal(new[] { 4f, 5f, 6f }, new[] { inFlow, outFlow, pressure });

            Assert.True(device.FlowOn(true, true) && device.FlowOn(false, true) && device.FlowOff());
            // FlowOn(true, true), FlowOn(false, true) and FlowOff give values 3, 2 and 0: the
            // first flag as bit 0 and the second as bit 1.
            Assert.Equal(new[] { "4443 0003 0000", "4443 0002 0000", "4443 0000 0000" }, Sent("4443"));
        }

        [Fact]
        public void RegulatorSettingsRoundTripEveryModeAndValvesAreDriven()
        {
            // Each of the four modes listed must read back unchanged, with the same second
            // argument, 2.
            foreach (Tower.RegulatorMode mode in new[] { Tower.RegulatorMode.Off, Tower.RegulatorMode.Idle, Tower.RegulatorMode.Full, Tower.RegulatorMode.Reservoirs })
            {
                Assert.True(device.SetRegulatorSettings(new Tower.RegulatorSettings(mode, 2)));
                Assert.Equal(mode, device.GetRegulatorSettings().Mode);
            }
            Assert.True(device.ManualControlAllOff());
            Assert.True(device.ManualValves(Tower.ValveMode.OutFlowPump));
            // ManualControlAllOff is 4043 value 0, and ManualValves with OutFlowPump is value 8.
            Assert.Equal(new[] { "4043 0000 0000", "4043 0008 0000" }, Sent("4043"));
        }

        [Fact]
        public void SystemInformationIsReadAndWrittenBack()
        {
            Assert.Equal(12, device.GetSystemInformation().PortCapacity);
            Assert.True(device.SetSystemInformation(8));
            // Port capacity reads 12 before the write and 8 after it.
            Assert.Equal(8, device.GetSystemInformation().PortCapacity);
        }

        [Fact]
        public void TheStreamGivesFlowForEveryPortBankAndTheOtherRecords()
        {
            DateTime sent = new DateTime(2026, 1, 2);
            Assert.True(device.StartSampling(() => sent));
            object[] messages = StandIn.Collect(device.Read, 13).ToArray();
            device.StopSampling();
            int again = StandIn.CountAfterAnUnreadStart(() => device.StartSampling(null), device.StopSampling, device.Read);

            Assert.Equal(sent, ((Tower.StreamMessage.Synchronize)messages[0]).Time);
            Tower.StreamMessage.Flow[] flows = messages.OfType<Tower.StreamMessage.Flow>().ToArray();
            // Flow records cover banks of four ports. Bases 0, 4 and 8 follow the sync, and a new
            // cycle starting at 0 comes as the last record.
            Assert.Equal(new[] { 0, 4, 8, 0 }, flows.Select(f => f.BasePortIndex));
            // flows[2] is the bank at base 8, holding 9 to 12.
            Assert.Equal(new[] { 9f, 10f, 11f, 12f }, flows[2].FlowData);
            Tower.StreamMessage.TnH tnh = (Tower.StreamMessage.TnH)messages[4];
            Assert.Equal(new[] { 22f, 23f }, tnh.Temperature);
            Assert.Equal(new[] { 40f, 45f }, tnh.Humidity);
            Tower.StreamMessage.Pressure pressure = (Tower.StreamMessage.Pressure)messages[5];
            Assert.Equal(new[] { 1.5f, -2f, 3f }, new[] { pressure.Tower, pressure.NegativeReseroir, pressure.PositiveReseroir });
            Tower.StreamMessage.Status status = (Tower.StreamMessage.Status)messages[6];
            // The status code is a flag set, and exactly these two flags must be set.
            Assert.Equal(Tower.StreamMessage.SystemStatus.TH1Enabled | Tower.StreamMessage.SystemStatus.PlayState, status.StatusCode);
            // Of the MaximumPorts connection flags, only ports 0 and 5 are set.
            Assert.Equal(new[] { 0, 5 }, Enumerable.Range(0, Tower.MaximumPorts).Where(i => status.IsPortConnected[i]));
            Assert.Equal(12f, status.NebulizerRemaining);
            Assert.Equal(new[] { 0.25f, 0.5f }, ((Tower.StreamMessage.Photometer)messages[7]).Voltage);
            Assert.Equal("Data Lost in FinePointe Tower Unit : 4", ((Tower.StreamMessage.DataLost)messages[8]).Message);
            Tower.StreamMessage.Regulator regulator = (Tower.StreamMessage.Regulator)messages[9];
            Assert.True(regulator.IsInFlow);
            // The boxed literals carry the property types, because a boxed int never equals a
            // boxed ushort or short.
            Assert.Equal(new object[] { 3f, 2.5f, (ushort)100, (short)-1, (ushort)200, (short)-2 },
                new object[] { regulator.FlowLperMin, regulator.ReservoirPressure, regulator.PumpDuty, regulator.PumpError, regulator.LeakDuty, regulator.LeakError });
            Tower.StreamMessage.FlowRegulator flowRegulator = (Tower.StreamMessage.FlowRegulator)messages[10];
            Assert.True(flowRegulator.IsOutFlow);
            // Duty and Error are compared as boxed int values.
            Assert.Equal(new object[] { 4f, 1.5f, 300, -3 }, new object[] { flowRegulator.FlowLperMin, flowRegulator.PressurecmH2O, flowRegulator.Duty, flowRegulator.Error });
            // The sequence error comes after the two regulator records and before the final flow
            // record.
            Assert.IsType<Tower.StreamMessage.SequenceError>(messages[11]);
            Assert.Equal(13, messages.Length);
            // One read after the restart gives 12 records, one less than the 13 collected on the
            // first run.
            Assert.Equal(12, again);
        }

        [Fact]
        public void DiagnosticsAreRead()
        {
            Assert.Equal((byte)6, device.GetDiagnostic(Tower.Diagnostic.QueueSize));
            Assert.Equal((byte)2, device.GetDiagnostic(Tower.Diagnostic.NackIn));
            Assert.Equal((byte)1, device.GetDiagnostic(Tower.Diagnostic.NackOut));
            Assert.True(device.DiagnosticTestSendData(5, 4));
            Assert.Equal(true, device.DiagnosticTestReturnData(5, 4));
        }
    }

    public class QTDriverTests : DriverTests<QTDriver>
    {
        public QTDriverTests() : base("qt.txt", "QT000001") { }

        [Fact]
        public void VoltageModeBitsAndNebulizersAreDriven()
        {
            float volume, duration;
            Assert.True(device.GetVoltageMode());
            Assert.True(device.SetVoltageMode(false));
            // The bits read 0x05 before any write.
            Assert.Equal(0x05, device.ReadBits());
            Assert.True(device.WriteBits(0x0A));
            Assert.Equal(2.5f, device.GetNebulizerEfficiency(1));
            Assert.True(device.SetNebulizerSettings(1, 3, 12));
            device.GetNebulizerSettings(1, out volume, out duration);
            Assert.True(device.NebulizerStart(1) && device.NebulizerOn(1) && device.NebulizerOff(1));

            Assert.Equal(new[] { 3f, 12f }, new[] { volume, duration });
            // Nebulizer 0's efficiency throws InvalidOperationException, while nebulizer 1's reads
            // 2.5.
            Assert.Throws<InvalidOperationException>(() => device.GetNebulizerEfficiency(0));
            // In log order: voltage mode false as 4024 value 0, bits 0x0A as 4040 value 000A, then
            // start, on and off for nebulizer 1 as 4432 values 2, 1 and 0.
            Assert.Equal(new[] { "control 4024 0000 0000", "control 4040 000A 0000", "control 4432 0002 0001", "control 4432 0001 0001", "control 4432 0000 0001" },
                StandIn.Log().Where(l => l.StartsWith("control 4024") || l.StartsWith("control 4040") || l.StartsWith("control 4432")));
            QTDriver other = StandIn.Device<QTDriver>("QT000002");
            other.Open();
            // ReadBits throws InvalidOperationException on QT000002.
            Assert.Throws<InvalidOperationException>(() => other.ReadBits());
            other.Close();
        }

        [Fact]
        public void ALeadCalibrationIsWrittenAndReadBack()
        {
            // Lead 3 has no calibration in a fresh copy.
            Assert.Null(device.GetCalibration(3));
            // New takes the date and two voltage and unit pairs: (-0.01 V, -1) and (0.01 V, 1).
            Assert.True(device.SetCalibration(3, QTDriver.LeadCalibration.New(new DateTime(2025, 1, 2), -0.01, -1, 0.01, 1)));
            QTDriver.LeadCalibration calibration = device.GetCalibration(3);

            Assert.Equal(new DateTime(2025, 1, 2), calibration.CalibrationDate);
            // Voltages come back as float, so the expected values are float literals.
            Assert.Equal(new[] { -0.01f, 0.01f }, calibration.Signal.Samples.Select(s => s.Voltage));
            Assert.Equal(new[] { -1f, 1f }, calibration.Signal.Samples.Select(s => s.Unit));
            // The maximum voltage is the driver's constant, not one of the values passed.
            Assert.Equal(QTDriver.MaximumVoltage, calibration.Signal.MaximumVoltage);
        }

        [Fact]
        public void SampleRatesConvertBothWays()
        {
            Assert.Equal(2000.0, QTDriver.ToHz(QTDriver.SampleRate.Rate2000Hz));
            // One tick is 100 ns, so 5000 ticks is 0.5 ms, the period of 2000 Hz.
            Assert.Equal(TimeSpan.FromTicks(5000), QTDriver.GetPeriod(QTDriver.SampleRate.Rate2000Hz));
            // A 7 ms period maps to 200 Hz, whose exact period is 5 ms, so GetRate accepts periods
            // that don't match exactly.
            Assert.Equal(QTDriver.SampleRate.Rate200Hz, QTDriver.GetRate(TimeSpan.FromMilliseconds(7)));
            // A 3 s period maps to 2 Hz, whose exact period is 0.5 s.
            Assert.Equal(QTDriver.SampleRate.Rate2Hz, QTDriver.GetRate(TimeSpan.FromSeconds(3)));
            // Every SampleRate comes back unchanged after GetPeriod and then GetRate.
            Assert.All(Enum.GetValues(typeof(QTDriver.SampleRate)).Cast<QTDriver.SampleRate>(), rate => Assert.Equal(rate, QTDriver.GetRate(QTDriver.GetPeriod(rate))));
            // 100 ticks is 10 µs, a 100 kHz period, and GetRate rejects it with ArgumentException.
            Assert.Throws<ArgumentException>(() => QTDriver.GetRate(TimeSpan.FromTicks(100)));
        }

        [Fact]
        public void TheHighSpeedStreamGivesItsRecords()
        {
            DateTime sent = new DateTime(2026, 1, 2);
            // This device refuses 2 Hz and accepts 1000 Hz.
            Assert.False(device.StartSampling(null, QTDriver.SampleRate.Rate2Hz));
            Assert.True(device.StartSampling(() => sent, QTDriver.SampleRate.Rate1000Hz));
            object[] messages = StandIn.Collect(device.Read, 8).ToArray();
            device.StopSampling();

            Assert.Equal(sent, ((QTDriver.StreamMessage.Synchronize)messages[0]).Time);
            // The vector carries eight lead values.
            Assert.Equal(new float[] { 1, 2, 3, 4, 5, 6, 7, 8 }, ((QTDriver.StreamMessage.Vector)messages[1]).Lead);
            QTDriver.StreamMessage.TnHRecord tnh = (QTDriver.StreamMessage.TnHRecord)messages[2];
            Assert.Equal(new[] { 20f, 21f, 22f, 23f }, tnh.Temperature);
            Assert.Equal(43f, tnh.Humidity[3]);
            QTDriver.StreamMessage.StatusRecord status = (QTDriver.StreamMessage.StatusRecord)messages[3];
            Assert.Equal(101.3f, status.Patm);
            // The status record gives one on flag for each of four nebulizers.
            Assert.Equal(new[] { true, false, true, false }, status.IsNebulizerOn);
            Assert.Equal("Lost vectors: 7", ((QTDriver.StreamMessage.DataLostItem)messages[4]).Message);
            // Records 5 and 7 aren't checked.
            Assert.IsType<QTDriver.StreamMessage.SequenceError>(messages[6]);
            Assert.Equal(8, messages.Length);
        }

        [Fact]
        public void TheFullSpeedStreamUsesItsOwnSettingAndRefusesFastRates()
        {
            QTDriver full = StandIn.Device<QTDriver>("QT000002");
            full.Open();

            // QT000002 refuses 1000 Hz and accepts 500 Hz.
            Assert.False(full.StartSampling(null, QTDriver.SampleRate.Rate1000Hz));
            Assert.True(full.StartSampling(null, QTDriver.SampleRate.Rate500Hz));
            int first = StandIn.Collect(full.Read, 2).Count;
            full.StopSampling();
            Assert.True(full.StartSampling(null, QTDriver.SampleRate.Rate500Hz));
            int again = StandIn.Collect(full.Read, 2).Count;
            full.StopSampling();
            full.Close();

            // Both runs, including the restart after stopping, give two records.
            Assert.Equal(new[] { 2, 2 }, new[] { first, again });
        }

        [Fact]
        public void DiagnosticsAreRead()
        {
            Assert.Equal((byte)3, device.GetDiagnostic(QTDriver.Diagnostic.QueueSize));
            Assert.Equal((byte)1, device.GetDiagnostic(QTDriver.Diagnostic.NackIn));
            Assert.Equal((byte)1, device.GetDiagnostic(QTDriver.Diagnostic.NackOut));
            Assert.True(device.DiagnosticTestSendData(2, 2));
            Assert.Equal(true, device.DiagnosticTestReturnData(2, 2));
        }
    }

    public class SmokingMachineDriverTests : DriverTests<SmokingMachineDriver>
    {
        public SmokingMachineDriverTests() : base("smoking.txt", "SG000001") { }

        [Fact]
        public void TheSmokingTestBeginsReportsAndEnds()
        {
            int lastCigarette, status;
            device.SmokingTestBegin();
            device.SmokingTestGetStatus(out lastCigarette, out status);
            device.SmokingTestEnd();

            // The status read gives the last cigarette and the status code as plain ints.
            Assert.Equal(new[] { 3, 2 }, new[] { lastCigarette, status });
            // Two 4030 transfers are logged, value 0 and then value 1, both with index 0.
            Assert.Equal(new[] { "4030 0000 0000", "4030 0001 0000" }, Sent("4030"));
            SmokingMachineDriver other = StandIn.Device<SmokingMachineDriver>("SG000002");
            other.Open();
            // On SG000002 both the status read and the size read throw IOException.
            Assert.Throws<System.IO.IOException>(() => other.SmokingTestGetStatus(out lastCigarette, out status));
            Assert.Throws<System.IO.IOException>(() => other.GetCurrentCigaretteDisplayedSize());
            other.Close();
        }

        [Fact]
        public void TheDisplayedCigaretteSizeIsReadAndWrittenBack()
        {
            Assert.Equal(84.5f, device.GetCurrentCigaretteDisplayedSize());
            device.SetCurrentCigaretteDisplayedSize(100);
            // The size written as 100 reads back as 100.
            Assert.Equal(100f, device.GetCurrentCigaretteDisplayedSize());
        }

        [Fact]
        public void DeviceStatesTradeShowModeAndActuatorCalibrationAreSent()
        {
            Assert.True(device.OnSetDeviceState(SmokingMachineDriver.DeviceID.Pump, 1));
            Assert.True(device.OnEnterTradeShowMode() && device.OnExitTradeShowMode());
            Assert.True(device.OnSetCalibrationMode(true));
            Assert.True(device.OnSetActuatorMin(SmokingMachineDriver.DeviceID.Lung, -5));
            Assert.True(device.OnSetActuatorMax(SmokingMachineDriver.DeviceID.Lung, 2000));

            // The device state 1 is the value, and Pump goes out as index 7.
            Assert.Equal(new[] { "4040 0001 0007" }, Sent("4040"));
            // Entering and leaving trade-show mode are 4050 values 1 and 0.
            Assert.Equal(new[] { "4050 0001 0000", "4050 0000 0000" }, Sent("4050"));
            // Calibration mode true is 4070 value 1.
            Assert.Equal(new[] { "4070 0001 0000" }, Sent("4070"));
            // The Lung goes out as index 2. A minimum of -5 is logged as value 0.
            Assert.Equal(new[] { "4060 0000 0002" }, Sent("4060"));
            // A maximum of 2000 is logged as 0x0400, again with the Lung as index 2.
            Assert.Equal(new[] { "4061 0400 0002" }, Sent("4061"));
        }

        [Fact]
        public void TheStreamGivesVectorsStatesAndTheSync()
        {
            DateTime sent = new DateTime(2026, 1, 2);
            Assert.True(device.StartSampling(() => sent));
            object[] messages = StandIn.Collect(device.Read, 8).ToArray();
            device.StopSampling();

            Assert.Equal(sent, ((SmokingMachineDriver.StreamMessage.SynchronizeItem)messages[0]).Time);
            SmokingMachineDriver.StreamMessage.Vector vector = (SmokingMachineDriver.StreamMessage.Vector)messages[1];
            // The vector's fields are short, so the expected array is short.
            Assert.Equal(new short[] { 1, 2, 3, 8 }, new[] { vector.Lung, vector.Intake, vector.Exhaust, vector.Detector });
            SmokingMachineDriver.StreamMessage.StateChangeMessage state = (SmokingMachineDriver.StreamMessage.StateChangeMessage)messages[2];
            Assert.Equal(SmokingMachineDriver.StreamMessage.StateChangeMessage.Phase.PHASE_PUFFING, state.SmokingPhase);
            Assert.Equal(new short[] { 2, 300, 4 }, new[] { state.RetryNumber, state.SeatingPressure, state.CurrentCigarette });
            SmokingMachineDriver.StreamMessage.DeviceStateMessage devices = (SmokingMachineDriver.StreamMessage.DeviceStateMessage)messages[3];
            Assert.Equal(SmokingMachineDriver.StreamMessage.ActuatorState.Extended, devices.Intake);
            Assert.Equal(SmokingMachineDriver.StreamMessage.ActuatorState.Extending, devices.Lighter);
            // Six on/off device flags are compared in one array, in the order listed.
            Assert.Equal(new[] { true, false, true, false, true, true }, new[] { devices.Pump, devices.ThreeWayValveOne, devices.ThreeWayValveTwo, devices.OnOffValve, devices.Vibrator, devices.Flame });
            SmokingMachineDriver.StreamMessage.CalibrationStateMessage calibration = (SmokingMachineDriver.StreamMessage.CalibrationStateMessage)messages[4];
            Assert.Equal(SmokingMachineDriver.DeviceID.Lung, calibration.Device);
            Assert.Equal(new short[] { 10, 1000, 500 }, new[] { calibration.Min, calibration.Max, calibration.Current });
            Assert.IsType<SmokingMachineDriver.StreamMessage.SequenceError>(messages[6]);
            // Eight records in all. Records 5 and 7 aren't checked.
            Assert.Equal(8, messages.Length);
        }
    }

    public class TCDriverTests : DriverTests<TCDriver>
    {
        public TCDriverTests() : base("tc.txt", "TC000001") { }

        [Fact]
        public void TheForcingFunctionIsWrittenBackSavedEnabledAndAttenuated()
        {
            // 256 values starting at -100 and going up in steps of 3, to 665.
            short[] function = Enumerable.Range(0, 256).Select(i => (short)(i * 3 - 100)).ToArray();
            // A fresh copy holds no forcing function, so the read gives null.
            Assert.Null(device.GetForcingFunction());

            Assert.True(device.SetForcingFunction(function, false));
            // With the save flag false, the function still reads back unchanged.
            Assert.Equal(function, device.GetForcingFunction());
            Assert.True(device.SetForcingFunction(function));
            Assert.True(device.EnableForcingFunction(true));
            Assert.True(device.SetForcingFunctionAttenuation(7));

            // Substring(0, 22) keeps "control 40A9 VVVV IIII" and drops the data stage. The save
            // flag false gives value 0, and the one-argument call gives value 1.
            Assert.Equal(new[] { "control 40A9 0000 0000", "control 40A9 0001 0000" }, StandIn.Log().Where(l => l.StartsWith("control 40A9")).Select(l => l.Substring(0, 22)));
            // Enabling is 40A8 value 1, and attenuation 7 is 40A7 value 7.
            Assert.Contains("control 40A8 0001 0000", StandIn.Log());
            Assert.Contains("control 40A7 0007 0000", StandIn.Log());
            // A function of 10 points instead of 256 throws a plain Exception.
            Assert.Throws<Exception>(() => device.SetForcingFunction(new short[10]));
        }

        [Fact]
        public void TheStreamGivesVectorsEnvironmentAndLosses()
        {
            // This driver's StartSampling takes no synchronize callback, and the first record is
            // already a vector.
            Assert.True(device.StartSampling());
            object[] messages = StandIn.Collect(device.Read, 6).ToArray();
            device.StopSampling();
            Assert.True(device.StartSampling());
            int again = StandIn.Collect(device.Read, 6).Count;
            device.StopSampling();

            TCDriver.StreamMessage.Vector vector = (TCDriver.StreamMessage.Vector)messages[0];
            Assert.Equal(new[] { 1, -1, 0 }, vector.Lead.Take(3));
            // The vector's epoch, 7, comes with the lead values in the same record.
            Assert.Equal(7, vector.Epoch);
            TCDriver.StreamMessage.Environmental environment = (TCDriver.StreamMessage.Environmental)messages[1];
            Assert.Equal(new[] { 25f, 45f, 101.3f }, new[] { environment.Temperature, environment.Humidity, environment.Patm });
            Assert.Equal("Data Lost in FinePointe NAM Unit : 9", ((TCDriver.StreamMessage.DataLostItem)messages[2]).Message);
            // Record 3 isn't checked, and the sequence error is record 4.
            Assert.IsType<TCDriver.StreamMessage.SequenceError>(messages[4]);
            Assert.Equal(6, messages.Length);
            // Restarting after the first run was read gives the same six records.
            Assert.Equal(6, again);
        }

        [Fact]
        public void DiagnosticsAreRead()
        {
            Assert.Equal((byte)1, device.GetDiagnostic(TCDriver.Diagnostic.QueueSize));
            Assert.Equal((byte)0, device.GetDiagnostic(TCDriver.Diagnostic.NackIn));
            Assert.Equal((byte)1, device.GetDiagnostic(TCDriver.Diagnostic.NackOut));
            Assert.True(device.DiagnosticTestSendData(8, 2));
            Assert.Equal(true, device.DiagnosticTestReturnData(8, 2));
        }
    }
}
