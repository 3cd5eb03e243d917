using System;
using System.Linq;
using Melvilor.Station.Driver;
using Xunit;
using RC = Melvilor.Station.Driver.FinePointeRCDriver;

namespace Melvilor.Tests
{
    public class FinePointeRCDriverTests : DriverTests<RC>
    {
        public FinePointeRCDriverTests() : base("rc.txt", "RC000001") { }

        /// <summary>
        /// Builds a two-point calibration, 0 V to 0 and 1 V to the given unit, with gain 2 and
        /// offset 3. The unit differs per signal so the read-back can tell the signals apart, e.g.
        /// Pressure gives 20 and InspirationValve 80.
        /// </summary>
        static RC.FinePointeRCSignalCalibration Signal(float unit)
        {
            RC.FinePointeRCSignalCalibration signal = new RC.FinePointeRCSignalCalibration();
            signal.Calibration = new[] { new RC.FinePointeRCSignalCalibrationPair { Voltage = 0, Unit = 0 }, new RC.FinePointeRCSignalCalibrationPair { Voltage = 1, Unit = unit } };
            signal.Gain = 2;
            signal.Offset = 3;
            return signal;
        }

        [Fact]
        public void SiteAndDeviceFeaturesAreSetAndCleared()
        {
            Assert.True(device.SetAcknowledgeEnable(true));
            Assert.True(device.SetAcknowledgeEnable(false));
            Assert.True(device.SetAcknowledgeSet(true));
            Assert.True(device.SetNebulizer(true));
            Assert.True(device.SetCalibrator(true));
            Assert.True(device.SetAcknowledgeCalibrator(false));
            Assert.True(device.SetDeepBreaths(0x13));
            Assert.True(device.SetVoltageMode(true));
            Assert.True(device.SetVoltageMode(false));

            // Sent("4") takes every request starting with 4, in call order, and the nine calls
            // give nine requests. Deep breaths sends 0x13 as 0300 in the third word. Only voltage
            // mode goes as 4003 and 4001 instead of 4403 and 4401.
            Assert.Equal(new[] { "4403 0004 0000", "4401 0004 0000", "4401 0005 0000", "4403 0001 0000", "4403 0008 0000", "4401 0009 0000",
                "4403 000A 0300", "4003 0007 0000", "4001 0007 0000" }, Sent("4"));
        }

        [Fact]
        public void ATextMessageIsSentAsTwoLines()
        {
            RC.FinePointeRCTextMessageDescriptor message = new RC.FinePointeRCTextMessageDescriptor("Hi");
            message.Line2 = "There";

            Assert.True(device.SetTextMessage(3, message));

            string sent = Sent("4407").Single();
            // After the request code, 2000 and the slot 0003 come the text bytes: "Hi" goes two
            // bytes per character (48 00 69 00), followed by a space.
            Assert.StartsWith("4407 2000 0003 62 20 48 00 69 00 20 00", sent);
            // 98 fields remain after the code and its two words, so both short lines still fill a
            // 98-byte payload.
            Assert.Equal(98, sent.Split(' ').Length - 3);
            // Round trip through ToBinary; Trim removes the space padding after "There".
            Assert.Equal("There", new RC.FinePointeRCTextMessageDescriptor(message.ToBinary()).Line2.Trim());
        }

        [Fact]
        public void NebulizerVentilatorAndCalibratorDescriptorsAreReadBack()
        {
            // Nothing has been set yet, so the get returns null.
            Assert.Null(device.GetNebulizer());
            RC.FinePointeRCNebulizerDescriptor nebulizer = new RC.FinePointeRCNebulizerDescriptor { Size = 14, Type = 0x18, NebulizerRate = 0.5f, DoseVolume = 2, DoseDuration = 4 };
            RC.FinePointeRCRespirationPumpDescriptor ventilator = new RC.FinePointeRCRespirationPumpDescriptor { Size = 41, Type = 0x17, Rate = 60, DICount = 3, Peep = 2, InspirationShape = RC.InspirationShape.Square };
            RC.PressureAndFlowCalibratorDescriptor calibrator = new RC.PressureAndFlowCalibratorDescriptor { Size = 26, Type = 0x21, PressureStandard = 20, TargetMaximumMainPressure = 25 };

            // && stops at the first false, so a failed set skips the ones after it.
            Assert.True(device.SetNebulizer(nebulizer) && device.SetVentilator(ventilator) && device.SetCalibrator(calibrator));

            // Each get returns the whole descriptor, Size and Type included, compared by value
            // with what was set.
            Assert.Equal(nebulizer, device.GetNebulizer().Value);
            Assert.Equal(ventilator, device.GetVentilator().Value);
            Assert.Equal(calibrator, device.GetCalibrator().Value);
        }

        [Fact]
        public void SiteStateIsRead()
        {
            RC.FinePointeRCSiteStateDescriptor state = device.GetSiteState().Value;

            Assert.Equal(RC.ControlState.VentilatorOn | RC.ControlState.NebulizerOn, state.ControlState);
            Assert.Equal(RC.AcknowledgeButtonState.Enabled, state.AcknowledgeButtonState);
            Assert.Equal(RC.SignalState.FlowInstalled | RC.SignalState.PressureInstalled, state.SignalState);
            // RC000002 returns null for site state, as it does for calibrator status below.
            Assert.Null(StandIn.Device<RC>("RC000002").GetSiteState());
        }

        [Fact]
        public void SignalCalibrationIsReadBackAndTheSpecificationGivesItsQuantization()
        {
            RC.FinePointeRCVectorCalibrationDescriptor calibration = new RC.FinePointeRCVectorCalibrationDescriptor
            {
                Size = 162, DescriptorType = 2, Flow = Signal(10), Pressure = Signal(20), BloodPressure = Signal(30), ECG = Signal(40),
                MouthPressure = Signal(50), InspirationFlow = Signal(60), ReservoirPressure = Signal(70), InspirationValve = Signal(80)
            };

            Assert.True(device.SetSignalCalibration(calibration));
            RC.FinePointeRCVectorCalibrationDescriptor read = device.GetSignalCalibration().Value;
            RC.FinePointeRCVectorSpecificationDescriptor specification = device.GetSignalSpecification().Value;

            Assert.Equal(20f, read.Pressure.Calibration[1].Unit);
            Assert.Equal(80f, read.InspirationValve.Calibration[1].Unit);
            Assert.Equal((ushort)3, read.ECG.Offset);
            Assert.Equal(1000u, specification.SamplePeriod);
            Assert.Equal(new[] { -2f, 2f }, new[] { specification.Flow.MinimumVoltage, specification.Flow.MaximumVoltage });
            // QuantizationUnit takes the read-back Flow calibration. 0.01 is a float value, so it
            // is matched to six decimal places.
            Assert.Equal(0.01f, specification.Flow.QuantizationUnit(read.Flow), 6);
            Assert.Equal((ushort)127, specification.Pressure.MaximumGain);
        }

        [Fact]
        public void CalibratorStatusCarriesItsErrorString()
        {
            short status = device.GetCalibratorStatus().Value;

            // The low byte holds the status code, and the high byte is the error index passed to
            // GetError.
            Assert.Equal((int)RC.FinePointeRCPressureAndFlowCalibratorStatus.Error, status & 0xFF);
            Assert.Equal("Leak detected", device.GetError(status >> 8));
            Assert.Null(StandIn.Device<RC>("RC000002").GetCalibratorStatus());
        }

        [Fact]
        public void NewFirmwareSendsSyncIdsAndGetsThemEchoed()
        {
            DateTime sent = new DateTime(2026, 1, 2);
            Assert.Equal(new Version(0, 3, 28, 0), device.FirmwareVersion);
            Assert.True(device.StartSampling(() => sent));
            object[] messages = StandIn.Collect(device.Read, 5).ToArray();
            device.StopSampling();
            // The restart without a time function gives 4 messages, where the first session gave
            // 5.
            int again = StandIn.CountAfterAnUnreadStart(() => device.StartSampling(null), device.StopSampling, device.Read);

            Assert.Equal(sent, ((RC.SynchronizeItem)messages[0]).Time);
            RC.Vector vector = (RC.Vector)messages[1];
            Assert.Equal(new[] { 1f, 2f, 3f, 7f }, new[] { vector.Flow, vector.Pressure, vector.BloodPressure, vector.InspirationValve });
            Assert.Equal(RC.ControlState.VentilatorOn | RC.ControlState.NebulizerOn, vector.ControlState);
            Assert.Equal(10, vector.SyncID);
            Assert.Equal(RC.AcknowledgeButtonState.Acknowledged, ((RC.Vector)messages[2]).AckState);
            Assert.IsType<RC.DataLostItem>(messages[3]);
            Assert.IsType<RC.SequenceError>(messages[4]);
            Assert.Equal(5, messages.Length);
            // The 4099 request carries 000A, the same 10 the first vector reports as SyncID.
            Assert.Contains("4099 000A 0000", Sent("4099"));
            Assert.Equal(4, again);
        }

        [Fact]
        public void OldFirmwareTakesTheSyncIdAsSentWithoutSendingIt()
        {
            RC old = StandIn.Device<RC>("RC000002");
            // Opened before FirmwareVersion is read, and closed once sampling stops.
            old.Open();
            Assert.Equal(new Version(0, 3, 27, 0), old.FirmwareVersion);
            Assert.True(old.StartSampling(() => DateTime.MinValue));
            object[] messages = StandIn.Collect(old.Read, 5).ToArray();
            old.StopSampling();
            old.Close();

            Assert.Equal(new[] { typeof(RC.SynchronizeItem), typeof(RC.Vector), typeof(RC.Vector), typeof(RC.DataLostItem), typeof(RC.SequenceError) }, messages.Select(m => m.GetType()));
            // Same message types as the newer firmware, yet no 4099 request is sent.
            Assert.Empty(Sent("4099"));
        }
    }
}
