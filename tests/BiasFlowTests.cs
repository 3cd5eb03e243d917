using System;
using System.Linq;
using Melvilor.Station.Driver;
using Xunit;
using Message = Melvilor.Station.Driver.BiasFlow2Driver.StreamMessage;

namespace Melvilor.Tests
{
    public class BiasFlow2DriverTests : DriverTests<BiasFlow2Driver>
    {
        public BiasFlow2DriverTests() : base("biasflow.txt", "AB000001") { }

        [Fact]
        public void CalibratorPropertiesAreReadAndWrittenBack()
        {
            float volume, pressure;
            device.GetCalibratorProperties(out volume, out pressure);
            Assert.Equal(new[] { 100f, 20f }, new[] { volume, pressure });

            Assert.True(device.SetCalibratorProperties(150, 30));
            device.GetCalibratorProperties(out volume, out pressure);

            Assert.Equal(new[] { 150f, 30f }, new[] { volume, pressure });
        }

        [Fact]
        public void CalibrationsAreReadInEitherModelAndAWrongLayoutThrows()
        {
            BiasFlow2Driver.Calibration stored = device.GetCalibration(false);
            BiasFlow2Driver.Calibration2 interim = device.GetCalibration2(true);

            Assert.Equal(new DateTime(2025, 1, 2), stored.CalibrationDate);
            Assert.Equal(new[] { 1f, 1.1f, 1.2f, 1.3f }, stored.Flow.Select(f => f.ZeroPressureVoltage));
            Assert.Equal(3f, stored.Flow[0].AverageFlow);
            Assert.Equal(3.0, stored.Flow[0].VoltageToFlow(5), 5);
            Assert.Equal(100f, stored.Pressure.Samples[1].Unit);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, interim.Flow.Select(f => f.Quadrant));
            Assert.Equal(2f, interim.Flow[0].B);
            Assert.Equal(new DateTime(2025, 1, 2), interim.CalibrationDate);
            Assert.Throws<Exception>(() => device.GetCalibration2(false));
            Assert.Throws<Exception>(() => device.GetCalibration(true));
        }

        [Fact]
        public void TheCalibrationProcedureIsDrivenAndItsStatusRead()
        {
            Assert.True(device.BeginCalibration());
            BiasFlow2Driver.CalibrationStatus status = device.GetCalibrationStatus();
            Assert.True(device.CancelCalibration());
            Assert.True(device.SaveCalibration(new DateTime(2025, 1, 2)));

            Assert.Equal(BiasFlow2Driver.CalibrationStatus.CalibrationState.Running, status.State);
            Assert.Equal("Flow sensor 2", status.Status);
            Assert.Equal("Zeroing", status.Detail);
            Assert.Equal(50, status.PercentComplete);
            Assert.Equal(new[] { "control 40A5 0000 0001", "control 40A5 0000 0000", "control 40A7 0000 0000 0A A7 00 00 9B 66 C0 2A DD 08" },
                StandIn.Log().Where(l => l.StartsWith("control 40")));

            BiasFlow2Driver other = StandIn.Device<BiasFlow2Driver>("AB000002");
            other.Open();
            Assert.Throws<Exception>(() => other.GetCalibrationStatus());
            Assert.Null(other.GetBiasFlowRates());
            other.Close();
        }

        [Fact]
        public void VoltageModeIsReadAndSet()
        {
            bool pressureMode, flowMode;

            Assert.True(device.GetVoltageMode(out pressureMode, out flowMode));
            Assert.True(pressureMode && flowMode);
            Assert.True(device.SetVoltageMode(true, false));
            Assert.Contains("control 40A4 0000 0002", StandIn.Log());
        }

        [Fact]
        public void BiasFlowRatesAreReadAndWrittenBack()
        {
            Assert.Equal(new float[] { 1, 2, 3, 4, 5 }, device.GetBiasFlowRates());

            Assert.True(device.SetBiasFlowRates(new float[] { 5, 4, 3, 2, 1 }));

            Assert.Equal(new float[] { 5, 4, 3, 2, 1 }, device.GetBiasFlowRates());
            Assert.Throws<ArgumentException>(() => device.SetBiasFlowRates(new float[4]));
        }

        [Fact]
        public void SamplingStopsAndStartsAgain()
        {
            Assert.True(device.StartSampling(() => DateTime.MinValue));
            Assert.Throws<InvalidOperationException>(() => device.StartSampling(null));
            int first = StandIn.Collect(device.Read, 6).Count;
            device.StopSampling();
            Assert.Empty(device.Read());

            Assert.True(device.StartSampling(null));
            object[] again = StandIn.Collect(device.Read, 5).ToArray();
            device.StopSampling();

            Assert.Equal(6, first);
            Assert.Equal(new[] { typeof(Message.Vector), typeof(Message.RegulatorVector), typeof(Message.DataLostItem), typeof(Message.SequenceError), typeof(Message.Vector) },
                again.Select(m => m.GetType()));
        }

        [Fact]
        public void DiagnosticsAreRead()
        {
            Assert.Equal((byte)7, device.GetDiagnostic(BiasFlow2Driver.Diagnostic.QueueSize));
            Assert.Equal((byte)2, device.GetDiagnostic(BiasFlow2Driver.Diagnostic.NackIn));
            Assert.Equal((byte)1, device.GetDiagnostic(BiasFlow2Driver.Diagnostic.NackOut));
            Assert.Contains("control 409A 0000 0001 49 03 02 06 02 04", StandIn.Log());
            Assert.True(device.DiagnosticTestSendData(1, 4));
            Assert.Equal(true, device.DiagnosticTestReturnData(1, 4));
            Assert.False(device.DiagnosticTestSendData(1, 513));
            device.Close();
            Assert.False(device.DiagnosticTestSendData(1, 4));
        }
    }

    public class BiasFlowDriverTests
    {
        [Fact]
        public void OpenRetriesUnderProductIdZero()
        {
            StandIn.Use("biasflow.txt");
            BiasFlowDriver device = new BiasFlowDriver(@"\\?\usb#vid_0abc&pid_0002#bf000002#{ca24c467-6f4b-413f-a6d6-bd67389eb4b2}", @"USB\VID_0ABC&PID_0002\BF000002");

            Assert.True(device.Open());
            device.Close();
            Assert.False(new BiasFlowDriver(@"\\?\usb#vid_0abc&pid_0002#bf000009", @"USB\VID_0ABC&PID_0002\BF000009").Open());
        }
    }
}
