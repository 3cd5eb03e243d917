/*
 * Tests the shared FinePointe NAM driver once per instrument. The abstract generic class holds the
 * common facts, and FinePointeNAM2DriverTests and FinePointeNAM4DriverTests each run all of them
 * against their own serial number in nam.txt, adding facts whose results differ between the two.
 * Each fact calls driver methods on the inherited device, then checks values read back or the
 * requests Sent lists for a request code, in call order. Per-site arrays and the calibration save
 * request depend on device.MaximumSites, so expectations use that property instead of a fixed
 * count.
 */
using System;
using System.Linq;
using Melvilor.Station.Driver;
using Xunit;
using Message = Melvilor.Station.Driver.FinePointeNAMDriver.StreamMessage;

namespace Melvilor.Tests
{
    /// <summary>
    /// The shared NAM driver's jobs, run through both instruments (see nam.txt).
    /// </summary>
    public abstract class FinePointeNAMDriverTests<T> : DriverTests<T> where T : FinePointeNAMDriver
    {
        /// <summary>
        /// Both instruments use nam.txt; the serial number picks the device.
        /// </summary>
        protected FinePointeNAMDriverTests(string serialNumber) : base("nam.txt", serialNumber) { }

        [Fact]
        public void TheSiteDisplayAndPlayButtonAreSet()
        {
            Assert.True(device.SetDisplayPage(1, 2, "Upper", "Lower"));
            Assert.True(device.SetPlayState(1, false, false));
            Assert.True(device.SetPlayState(1, true, false));
            Assert.True(device.SetPlayState(1, true, true));

            string page = Sent("4420").Single();
            // The page goes as one 4420 request with site 1 and page 2, then the text at two bytes
            // per character, low byte first, so "U" is 55 00. Each line is followed by a space (20
            // 00).
            Assert.StartsWith("4420 0001 0002 62 20 55 00 70 00 70 00 65 00 72 00 20 00", page);
            Assert.Contains("4C 00 6F 00 77 00 65 00 72 00 20 00", page);
            // SetPlayState maps (false, false), (true, false) and (true, true) to 0, 1 and 2 in
            // the third word.
            Assert.Equal(new[] { "4415 0001 0000", "4415 0001 0001", "4415 0001 0002" }, Sent("4415"));
        }

        [Fact]
        public void VoltageModeIsReadAndSet()
        {
            Assert.True(device.GetVoltageMode());
            Assert.True(device.SetVoltageMode(false));
            // GetVoltageMode sends no 40A4 request; the single entry is the set, with false as
            // 0000.
            Assert.Equal(new[] { "40A4 0000 0000" }, Sent("40A4"));
        }

        [Fact]
        public void CalibrationRunsForOneSiteOrAllAndNeedsABeginning()
        {
            // Cancel and Save throw InvalidOperationException unless a calibration has been begun.
            // Cancel ends the calibration, so the Save right after it throws too.
            Assert.Throws<InvalidOperationException>(() => device.CancelCalibration());
            Assert.True(device.BeginCalibration(1));
            // Read while the site-1 calibration runs, between Begin and Cancel.
            FinePointeNAMDriver.CalibrationStatus status = device.GetCalibrationStatus();
            Assert.True(device.CancelCalibration());
            Assert.Throws<InvalidOperationException>(() => device.SaveCalibration(DateTime.Now));
            // Begin with no site sends 0000 0x000A, where Begin(1) sent 0001 0001 and Cancel sent
            // 0001 0000.
            Assert.True(device.BeginCalibration());
            Assert.True(device.SaveCalibration(new DateTime(2025, 1, 2)));

            Assert.Equal(FinePointeNAMDriver.CalibrationStatus.CalibrationState.Running, status.State);
            Assert.Equal("Site 2 nasal", status.Status);
            Assert.Equal("Zero flow", status.Detail);
            Assert.Equal(25, status.PercentComplete);
            Assert.Equal(new[] { "40A5 0001 0001", "40A5 0001 0000", "40A5 0000 000A" }, Sent("40A5"));
            // The save request carries MaximumSites in its third word, so the expected line is
            // built from the property. The trailing bytes stay the same for the fixed date
            // 2025-01-02.
            Assert.Equal(new[] { string.Format("40A7 0000 {0:X4} 0A A7 00 00 9B 66 C0 2A DD 08", device.MaximumSites) }, Sent("40A7"));
        }

        [Fact]
        public void ValveTestsSendTheirCodes()
        {
            // Only the last call's result is asserted; the request log shows the other seven.
            device.ValveTestVentReservoir(1);
            device.ValveTestChargeHoldReleaseCalibrator(1);
            device.ValveTestFlush(1);
            device.ValveTestChargeCalibrator(1);
            device.ValveTestHoldCalibrator(1);
            device.ValveTestReleaseCalibrator(1);
            device.ValveTestRegulateReservoir(1);
            Assert.True(device.ValveTestStopAllRegulation(1));

            // The eight calls send codes 2 to 9 on site 1 in call order, and the "000" + code
            // format covers exactly those single digits.
            Assert.Equal(Enumerable.Range(2, 8).Select(code => "40A5 0001 000" + code), Sent("40A5"));
        }

        [Fact]
        public void NebulizersAreSetAndReadBackAndAMissingSiteThrows()
        {
            float volume, duration;
            Assert.Equal(2.5f, device.GetNebulizerEfficiency(1));
            Assert.True(device.SetNebulizerEfficiency(1, 3.5f));
            Assert.Equal(3.5f, device.GetNebulizerEfficiency(1));
            // Site 1 settings start at volume 3 and duration 10.
            device.GetNebulizerSettings(1, out volume, out duration);
            Assert.Equal(new[] { 3f, 10f }, new[] { volume, duration });
            Assert.True(device.SetNebulizerSettings(0, 4, 12));
            device.GetNebulizerSettings(0, out volume, out duration);
            Assert.Equal(new[] { 4f, 12f }, new[] { volume, duration });
            // Site 0 accepts nebulizer settings but has no efficiency, so reading its efficiency
            // throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => device.GetNebulizerEfficiency(0));

            // && stops at the first false, so a failing call skips the later ones and the
            // assertion fails. Together the three calls send two 4418 requests and one 4419.
            Assert.True(device.NebulizerStart(1) && device.NebulizerOn(1) && device.NebulizerOff(1));
            Assert.Equal(new[] { "4418 0001 0000", "4418 0001 0078" }, Sent("4418"));
            Assert.Equal(new[] { "4419 0001 0000" }, Sent("4419"));
        }

        [Fact]
        public void BiasFlowRatesAreReadAndWrittenBack()
        {
            float nasal, thoracic;
            // Site 1 starts at 1.5 nasal and 2.5 thoracic.
            Assert.True(device.GetBiasFlowRates(1, out nasal, out thoracic));
            Assert.Equal(new[] { 1.5f, 2.5f }, new[] { nasal, thoracic });
            // Site 0 starts without rates: the get returns false and leaves nasal as NaN, yet a
            // later set makes the site readable.
            Assert.False(device.GetBiasFlowRates(0, out nasal, out thoracic));
            Assert.True(float.IsNaN(nasal));

            Assert.True(device.SetBiasFlowRates(0, 0.5f, 0.75f));
            Assert.True(device.GetBiasFlowRates(0, out nasal, out thoracic));
            Assert.Equal(new[] { 0.5f, 0.75f }, new[] { nasal, thoracic });
        }

        [Fact]
        public void GasSelectionGasAndInitializationAreSent()
        {
            Assert.True(device.SetGasSelect(2));
            Assert.True(device.GasOn(1, true));
            Assert.True(device.GasOn(1, false));
            Assert.True(device.SystemInitialize());

            Assert.Equal(new[] { "401A 0002 0000" }, Sent("401A"));
            // Only the second word changes with the flag: true gives 0001 0001 and false gives
            // 0000 0001.
            Assert.Equal(new[] { "441B 0001 0001", "441B 0000 0001" }, Sent("441B"));
            Assert.Equal(new[] { "4021 0001 0000" }, Sent("4021"));
        }

        [Fact]
        public void ValveStateIsReadAndWrittenBack()
        {
            FinePointeNAMDriver.ValveState state = device.GetValveState();
            Assert.Equal(new[] { true, false, true }, state.V.Take(3));
            Assert.Equal(new[] { false, true, false }, state.V3W.Take(3));
            // VV holds the eleven values 1 to 11, compared as uint.
            Assert.Equal(Enumerable.Range(1, 11).Select(n => (uint)n), state.VV);
            Assert.Equal(new uint[] { 100, 200, 300, 400 }, state.Pump);
            Assert.Equal(new uint[] { 1000, 2000 }, new[] { state.VVPeriod, state.PumpPeriod });

            bool[] v = new bool[10];
            v[9] = true;
            // V has ten entries with only the last set, V3W has eleven and Pump four, while VV
            // gets a single 7.
            Assert.True(device.SetValveState(new FinePointeNAMDriver.ValveState(v, new bool[11], new uint[] { 7 }, new uint[4], 10, 20)));
            FinePointeNAMDriver.ValveState written = device.GetValveState();

            Assert.True(written.V[9] && !written.V[0]);
            // The VV entry after the single supplied value reads back as 0xFFFF.
            Assert.Equal(new uint[] { 7, 0xFFFF }, written.VV.Take(2));
            Assert.Equal(new uint[] { 10, 20 }, new[] { written.VVPeriod, written.PumpPeriod });
        }

        [Fact]
        public void ChargeDutyIsReadInTenthsAndSet()
        {
            Assert.Equal(50.0, device.GetChargeDuty());
            Assert.True(device.SetChargeDuty(12.5));
            // 12.5 is sent in tenths: 12.5 × 10 = 125 = 0x7D.
            Assert.Equal(new[] { "4033 007D 0000" }, Sent("4033"));
        }

        [Fact]
        public void RegulatorSettingsAndManualControlsAreSent()
        {
            FinePointeNAMDriver.RegulatorSettings settings = device.GetRegulatorSettings();
            Assert.Equal(FinePointeNAMDriver.RegulatorMode.Pull, settings.Mode);
            Assert.Equal(12.5f, settings.TargetPressure);
            Assert.True(device.SetRegulatorSettings(new FinePointeNAMDriver.RegulatorSettings(FinePointeNAMDriver.RegulatorMode.FlushSite3, 3)));
            // The mode set with target pressure 3 reads back as FlushSite3.
            Assert.Equal(FinePointeNAMDriver.RegulatorMode.FlushSite3, device.GetRegulatorSettings().Mode);

            Assert.True(device.ManualControlAllOff());
            Assert.True(device.ManualValves(FinePointeNAMDriver.ValveMode.Charge, true, false));
            Assert.True(device.ManualValves(FinePointeNAMDriver.ValveMode.Hold, null, null));
            Assert.True(device.ManualBiasFlow(2));
            Assert.True(device.ManualBiasFlowOff());
            // Five calls produce seven 4043 requests, so at least one call sends more than one.
            // AllOff sends 0000 first, and 000D comes from ManualBiasFlowOff, the last call.
            Assert.Equal(new[] { "4043 0000 0000", "4043 0003 0000", "4043 0005 0000", "4043 0008 0000", "4043 0004 0000", "4043 000B 0000", "4043 000D 0000" }, Sent("4043"));
        }

        [Fact]
        public void TheStreamGivesEachRecordForItsSitesAndRestarts()
        {
            DateTime sent = new DateTime(2026, 1, 2);
            Assert.True(device.StartSampling(() => sent));
            object[] messages = StandIn.Collect(device.Read, 10).ToArray();
            device.StopSampling();
            // The restart passes null as the time function and still yields the nine messages
            // asked for, so sampling can be started again after StopSampling.
            Assert.True(device.StartSampling(null));
            int again = StandIn.Collect(device.Read, 9).Count;
            device.StopSampling();

            // In this run the messages come as status, regulator vector, bias-flow vector,
            // bias-flow sample, synchronize item, vector and data-lost item, with a sequence error
            // at index 8.
            Message.Status status = (Message.Status)messages[0];
            Assert.Equal(device.MaximumSites, status.Nebulizer.Length);
            Assert.Equal(Message.BiasFlowFailureState.Enabled, status.BiasFlowFailure[0]);
            Assert.Equal(Message.NebulizerState.On, status.Nebulizer[0]);
            Assert.Equal(Message.TransducerConnectionState.Nasal, status.TransducersConnected[0]);
            // AcknowledgeButton holds flags; site index 1 has Enabled and Pressed together.
            Assert.Equal(Message.PlayButtonState.Enabled | Message.PlayButtonState.Pressed, status.AcknowledgeButton[1]);
            Message.RegulatorVector regulator = (Message.RegulatorVector)messages[1];
            Assert.Equal(new object[] { 7.5f, (ushort)100, (short)-1, (ushort)200, (short)-2 },
                new object[] { regulator.R1Pressure, regulator.PumpDuty, regulator.PumpError, regulator.R1LeakDuty, regulator.R1LeakError });
            Message.BiasFlowVector biasFlow = (Message.BiasFlowVector)messages[2];
            Assert.Equal(device.MaximumSites, biasFlow.BiasFlow.Length);
            Assert.Equal(new[] { 1f, 2f }, biasFlow.BiasFlow.Take(2));
            Assert.Equal((short)-1, biasFlow.Error[0]);
            Assert.Equal(4f, ((Message.BiasFlowSample)messages[3]).ThoracicFlow);
            // The synchronize item carries the time returned by the function passed to
            // StartSampling.
            Assert.Equal(sent, ((Message.SynchronizeItem)messages[4]).Time);
            Message.Vector vector = (Message.Vector)messages[5];
            Assert.Equal(new[] { 1f, 3f }, vector.NasalFlow.Take(2));
            Assert.Equal(new[] { 2f, 4f }, vector.ThoracicFlow.Take(2));
            Assert.Equal("Data Lost in FinePointe NAM Unit : 5", ((Message.DataLostItem)messages[6]).Message);
            Assert.IsType<Message.SequenceError>(messages[8]);
            Assert.Equal(10, messages.Length);
            // TotalDataLost is read after both sessions and stands at 10, while the first
            // session's data-lost message reports 5.
            Assert.Equal(10, device.TotalDataLost);
            Assert.Equal(9, again);
        }

        [Fact]
        public void DiagnosticsAreRead()
        {
            // QueueSize reads 4; NackIn and NackOut each read 1.
            Assert.Equal((byte)4, device.GetDiagnostic(FinePointeNAMDriver.Diagnostic.QueueSize));
            Assert.Equal((byte)1, device.GetDiagnostic(FinePointeNAMDriver.Diagnostic.NackIn));
            Assert.Equal((byte)1, device.GetDiagnostic(FinePointeNAMDriver.Diagnostic.NackOut));
            Assert.True(device.DiagnosticTestSendData(3, 5));
            Assert.Equal(true, device.DiagnosticTestReturnData(3, 5));
        }
    }

    /// <summary>
    /// Runs every shared fact against NA000002 and adds facts whose results differ from
    /// FinePointeNAM4DriverTests.
    /// </summary>
    public class FinePointeNAM2DriverTests : FinePointeNAMDriverTests<FinePointeNAM2Driver>
    {
        public FinePointeNAM2DriverTests() : base("NA000002") { }

        [Fact]
        public void CalibratorPropertiesAndTargetRangeAreReadAndWrittenBack()
        {
            float volume, pressure, maxNasal, minNasal, maxThoracic, minThoracic;
            Assert.True(device.SetCalibratorProperties(150, 30));
            device.GetCalibratorProperties(out volume, out pressure);
            Assert.Equal(new[] { 150f, 30f }, new[] { volume, pressure });

            Assert.True(device.GetTargetEffectiveRange(out maxNasal, out minNasal, out maxThoracic, out minThoracic));
            // The range starts at 5 and -5 nasal and at 4 and -4 thoracic, and the set values then
            // read back unchanged.
            Assert.Equal(new[] { 5f, -5f, 4f, -4f }, new[] { maxNasal, minNasal, maxThoracic, minThoracic });
            Assert.True(device.SetTargetEffectiveRange(6, -6, 3, -3));
            device.GetTargetEffectiveRange(out maxNasal, out minNasal, out maxThoracic, out minThoracic);
            Assert.Equal(new[] { 6f, -6f, 3f, -3f }, new[] { maxNasal, minNasal, maxThoracic, minThoracic });
        }

        [Fact]
        public void SiteCalibrationIsReadAndAWrongTagThrows()
        {
            FinePointeNAMDriver.SiteCalibration calibration = device.GetCalibration(1, false);

            // Site 1 was calibrated on 2025-01-02, the same date the shared save fact sends.
            Assert.Equal(new DateTime(2025, 1, 2), calibration.CalibrationDate);
            Assert.Equal(new[] { 0.1f, 1.1f }, new[] { calibration.NasalFlow.Samples[0].Voltage, calibration.NasalFlow.Samples[0].Unit });
            Assert.Equal(0.3f, calibration.ThoracicFlow.Samples[0].Voltage);
            // Assert.Throws<Exception> matches the exact type only. A true tag makes site 1's read
            // throw, while site 0 with a false tag returns null.
            Assert.Throws<Exception>(() => device.GetCalibration(1, true));
            Assert.Null(device.GetCalibration(0, false));
        }

        [Fact]
        public void BiasFlowCalibrationIsReadInBothLayouts()
        {
            // Site 0 is in the linear layout and site 1 in the pipe layout; each result leaves the
            // other layout's fields null.
            FinePointeNAMDriver.SiteBiasFlowCalibration linear = device.GetBiasFlowCalibration(0);
            FinePointeNAMDriver.SiteBiasFlowCalibration pipe = device.GetBiasFlowCalibration(1);

            Assert.Equal(0.1f, linear.LinearNasalFlow.Samples[0].Voltage);
            Assert.Equal(0.3f, linear.LinearThoracicFlow.Samples[0].Voltage);
            Assert.Null(linear.NasalFlow);
            Assert.Equal(1f, pipe.NasalFlow.ZeroPressureVoltage);
            Assert.Equal(11f, pipe.ThoracicFlow.ZeroPressureVoltage);
            Assert.Null(pipe.LinearNasalFlow);
        }
    }

    /// <summary>
    /// Runs the shared facts against NA000004, with its own calibrator, calibration and boot loader
    /// checks.
    /// </summary>
    public class FinePointeNAM4DriverTests : FinePointeNAMDriverTests<FinePointeNAM4Driver>
    {
        public FinePointeNAM4DriverTests() : base("NA000004") { }

        [Fact]
        public void CalibratorPropertiesAndTargetRangeShareOneDescriptor()
        {
            float volume, pressure, maxNasal, minNasal, maxThoracic, minThoracic;
            device.GetCalibratorProperties(out volume, out pressure);
            Assert.Equal(new[] { 100f, 20f }, new[] { volume, pressure });

            Assert.True(device.SetCalibratorProperties(150, 30));
            Assert.True(device.SetTargetEffectiveRange(6, -6, 3, -3));
            device.GetCalibratorProperties(out volume, out pressure);
            Assert.True(device.GetTargetEffectiveRange(out maxNasal, out minNasal, out maxThoracic, out minThoracic));

            // After both sets, volume reads 150 but pressure reads the original 20, not the 30
            // that was set.
            Assert.Equal(new[] { 150f, 20f }, new[] { volume, pressure });
            Assert.Equal(new[] { 6f, -6f, 3f, -3f }, new[] { maxNasal, minNasal, maxThoracic, minThoracic });
        }

        [Fact]
        public void SiteCalibrationIsReadAndAWrongTagThrows()
        {
            FinePointeNAMDriver.SiteCalibration calibration = device.GetCalibration(1, false);

            // Two samples are checked here, paired as voltage and unit.
            Assert.Equal(new[] { 0.1f, 1.1f, 0.2f, 1.2f }, new[] { calibration.NasalFlow.Samples[0].Voltage, calibration.NasalFlow.Samples[0].Unit,
                calibration.NasalFlow.Samples[1].Voltage, calibration.NasalFlow.Samples[1].Unit });
            Assert.Equal(0.3f, calibration.ThoracicFlow.Samples[0].Voltage);
            Assert.Equal(2.048f, calibration.NasalFlow.MaximumVoltage);
            Assert.Throws<Exception>(() => device.GetCalibration(1, true));
        }

        [Fact]
        public void BiasFlowCalibrationIsReadInBothLayouts()
        {
            FinePointeNAMDriver.SiteBiasFlowCalibration linear = device.GetBiasFlowCalibration(0);
            FinePointeNAMDriver.SiteBiasFlowCalibration pipe = device.GetBiasFlowCalibration(1);

            Assert.Equal(0.1f, linear.LinearNasalFlow.Samples[0].Voltage);
            Assert.Equal(4.096f, linear.LinearThoracicFlow.MaximumVoltage);
            Assert.Equal(1f, pipe.NasalFlow.ZeroPressureVoltage);
            Assert.Equal(11f, pipe.ThoracicFlow.ZeroPressureVoltage);
            // Site 2 has no bias-flow calibration and returns null.
            Assert.Null(device.GetBiasFlowCalibration(2));
        }

        [Fact]
        public void TheBootLoaderFollowsTheHardwareVersion()
        {
            // NA000004 gets the V200 interface. NA000005, another FinePointeNAM4Driver, gets V100
            // with a 256-byte transfer and part number BPT0400.
            using (BootLoaderInterface boot = device.CreateBootLoaderInterface())
            {
                Assert.IsType<WindowsDevice.BootLoaderInterfaceV200>(boot);
            }
            using (BootLoaderInterface boot = StandIn.Device<FinePointeNAM4Driver>("NA000005").CreateBootLoaderInterface())
            {
                Assert.IsType<WindowsDevice.BootLoaderInterfaceV100>(boot);
                Assert.Equal(256, boot.TransferSize);
                Assert.Equal("BPT0400", boot.GetHardwareInformation().PartNumber);
            }
        }
    }
}
