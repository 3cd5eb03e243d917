/*
 * Drives a WinUSB bias flow unit with four flow channels and one pressure signal. Vendor control
 * requests read and write calibrator properties, calibration tables, voltage modes and five flow
 * set points; the larger ones travel as descriptors whose first byte is the length and second byte
 * the type. StartSampling opens a streaming pipe and joins a shared service thread, which calls
 * OnServiceDriver whenever ServiceWaitHandle signals. Each call decodes one block of 25-byte
 * records into a queue that Read drains. While sampling, sync IDs are sent every few seconds so
 * that echoed IDs yield host timestamps, and StopSampling tears the pipe down.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Collections;
using System.Collections.Generic;

namespace Melvilor.Station.Driver
{
    public class BiasFlow2Driver : WinUsbDevice
    {
        /// <summary>
        /// Calibration parsers allocate one entry per channel, so the calibration descriptor sizes
        /// below assume four channels.
        /// </summary>
        public const int MaximumChannels = 4;
        /// <summary>
        /// One millisecond: the longest a SendSyncID call may take for its host timestamp to be
        /// kept as a sync reference.
        /// </summary>
        static readonly TimeSpan SynchronizationTolerance = new TimeSpan(TimeSpan.TicksPerMillisecond);
        /// <summary>
        /// Two header bytes plus either two floats (volume and pressure) or one 8-byte date: 10
        /// bytes.
        /// </summary>
        const int CalibratorInformationDescriptorLength = 10;
        /// <summary>
        /// A 10-byte header (length, type, 8-byte date), then four 25-byte channel records (three
        /// floats, a quadrant byte, three floats), then seven pressure floats: 10 + 100 + 28 = 138.
        /// </summary>
        const int Calibration2DescriptorSize = 10 + (4 * 25) + (7 * 4);
        /// <summary>
        /// Same header and pressure block as above, but with 24-byte channel records of six floats:
        /// 10 + 96 + 28 = 134.
        /// </summary>
        const int CalibrationDescriptorSize = 10 + (4 * 24) + (7 * 4);
        /// <summary>
        /// Two header bytes plus five floats: 22.
        /// </summary>
        const int BiasFlowSettingsDescriptorSize = 2 + (5 * 4);

        /// <summary>
        /// Identifies the device type by interface class GUID, a code and a display name; the
        /// constructor rejects any other class ID.
        /// </summary>
        public static readonly WindowsDevice.DeviceType DeviceDescription = new WindowsDevice.DeviceType("ca24c467-6f4b-413f-a6d6-bd67389eb4b2", "000E", "Advanced Bias Flow", typeof(BiasFlow2Driver));

        /// <summary>
        /// Get and Set variants of one setting share the low byte, e.g. GetBiasFlowSettings 0xC416
        /// and SetBiasFlowSettings 0x4416; the C-prefixed codes go through ControlIn and the
        /// 4-prefixed ones through ControlOut.
        /// </summary>
        enum Requests : ushort
        {
            SetSyncID = 0x4099,
            GetCalibratorInformation = 0xC0A0,
            SetCalibratorInformation = 0x40A0,
            GetFlowCalibratorStatus = 0xC0A2,
            SetVoltageMode = 0x40A4,
            GetVoltageMode = 0xC0A4,
	        SetFlowCalibrator = 0x40A5,
            SaveCalibration = 0x40A7,
            GetSignalCalibration = 0xC413,
            GetBiasFlowSettings = 0xC416,
            SetBiasFlowSettings = 0x4416,

            SystemInitialize = 0x4021,
        }

        /// <summary>
        /// Guards pipe, which StartSampling and StopSampling replace while the service thread reads
        /// from it.
        /// </summary>
        object pipeSyncRoot = new object();
        /// <summary>
        /// Non-null only between a successful StartSampling and StopSampling; Read,
        /// ServiceWaitHandle and OnServiceDriver all treat null as not sampling.
        /// </summary>
        WinUsbDevice.AsyncReadWinUsbPipe pipe = null;
        /// <summary>
        /// Host time taken right after the last sync ID was sent; it is copied into the
        /// SynchronizeItem when the echo arrives.
        /// </summary>
        DateTime timeSent;
        /// <summary>
        /// currentSyncID is the ID awaiting its echo, with 0 meaning none is pending; nextSyncID
        /// cycles from 10 to 100 and back.
        /// </summary>
        byte currentSyncID = 0, nextSyncID = 0x0A;
        /// <summary>
        /// Environment.TickCount value after which the next sync ID is sent.
        /// </summary>
        int nextLoopBackTest;
        /// <summary>
        /// Decoded records waiting for Read; Read replaces the list rather than clearing it, so the
        /// list it returns belongs to the caller.
        /// </summary>
        List<StreamMessage> messageQueue = new List<StreamMessage>();
        object messageQueueSyncRoot = new object();
        /// <summary>
        /// Ten 250-byte read buffers, allocated on the first StartSampling and reused by later
        /// sessions; 250 bytes hold exactly ten 25-byte records.
        /// </summary>
        WinUsbDevice.AsyncReadWinUsbPipe.Block[] streamBlocks = null;
        /// <summary>
        /// Sequence number expected on the next Vector, from 1 to 15, or 0 when the next value
        /// received should be accepted as a new start.
        /// </summary>
        byte nextSequenceNumber;
        protected int calibrationSite;
        /// <summary>
        /// Host clock supplied to StartSampling; while it is null, OnServiceDriver sends no sync
        /// IDs.
        /// </summary>
        SychronizationTimeSource syncTimeSource;

        /// <summary>
        /// Returns the host time that sync records are stamped with.
        /// </summary>
        public delegate DateTime SychronizationTimeSource();

        public BiasFlow2Driver(string path, string deviceInstanceId, Guid typeClass)
            : base(path, deviceInstanceId, typeClass, 1024)
        {
            // Rejects a device of another class, so the request codes below are only sent to this
            // unit type.
            if (typeClass != BiasFlow2Driver.DeviceDescription.ClassID)
                throw new ArgumentException();
        }
        /// <summary>
        /// Convenience overload that supplies this device type's class ID.
        /// </summary>
        public BiasFlow2Driver(string path, string deviceInstanceId) : this(path, deviceInstanceId, BiasFlow2Driver.DeviceDescription.ClassID) { }

        public override bool Open()
        {
            // Opens the device at the path given to the constructor.
            return this.Open(this.DevicePath);
        }

        public override BootLoaderInterface CreateBootLoaderInterface()
        {
            // Boot loader access uses the V200 interface together with this device's description.
            return new WindowsDevice.BootLoaderInterfaceV200(this, BiasFlow2Driver.DeviceDescription);
        }

        #region Get and Set Calibrator Properties

        /// <summary>
        /// Reads the 10-byte calibrator descriptor and decodes the two floats after its header:
        /// volume at offset 2 and pressure at offset 6. A null reply or any other length throws.
        /// </summary>
        public void GetCalibratorProperties(out float volume, out float pressure)
        {
            byte[] descriptor = this.ControlIn((ushort)Requests.GetCalibratorInformation, 0, 0, CalibratorInformationDescriptorLength);
            if (descriptor == null || descriptor.Length != CalibratorInformationDescriptorLength)
                throw new Exception("Unexpected data returned from Advanced Bias Flow unit");
            volume = BitConverter.ToSingle(descriptor, 2);
            pressure = BitConverter.ToSingle(descriptor, 6);
        }

        /// <summary>
        /// Packs the two floats in host byte order after a header of length 10 and type 0xA3, the
        /// layout GetCalibratorProperties reads back. Returns ControlOut's success flag.
        /// </summary>
        public bool SetCalibratorProperties(float mlVolume, float cmH2OPressure)
        {
            byte[] arrVolume = BitConverter.GetBytes(mlVolume);
            byte[] arrPressure = BitConverter.GetBytes(cmH2OPressure);
            byte[] descriptor = new byte[CalibratorInformationDescriptorLength] {
                    CalibratorInformationDescriptorLength, 0xa3,
		            arrVolume[0], arrVolume[1], arrVolume[2], arrVolume[3],
		            arrPressure[0], arrPressure[1], arrPressure[2], arrPressure[3]
            };

            return this.ControlOut((ushort)Requests.SetCalibratorInformation, 0, 0, descriptor);
        }

        #endregion

        #region Get Calibration

        /// <summary>
        /// Per-channel flow calibration from the 134-byte table. Flow follows a signed square-root
        /// law around the zero-pressure voltage, scaled so that a deviation of
        /// AverageRootMeanVoltage maps to AverageFlow.
        /// </summary>
        public class PipeFlowCalibration
        {
            float zeroPressureVoltage;
            float averageRootMeanVoltage;
            float averageFlow;
            float maximumVoltage, minimumVoltage, quantumVoltage;

            public PipeFlowCalibration(float zeroPressureVoltage, float averageRootMeanVoltage, float averageFlow,
                float minVoltage, float maxVoltage, float quantVoltage)
            {
                this.zeroPressureVoltage = zeroPressureVoltage;
                this.averageRootMeanVoltage = averageRootMeanVoltage;
                this.averageFlow = averageFlow;
                maximumVoltage = maxVoltage;
                minimumVoltage = minVoltage;
                quantumVoltage = quantVoltage;
            }

            public float ZeroPressureVoltage { get { return zeroPressureVoltage; } }
            public float AverageRootMeanVoltage { get { return averageRootMeanVoltage; } }
            public float AverageFlow { get { return averageFlow; } }
            public float MaximumVoltage { get { return maximumVoltage; } }
            public float MinimumVoltage { get { return minimumVoltage; } }
            public float QuantumVoltage { get { return quantumVoltage; } }

            /// <summary>
            /// Example: zero point 1.0, root-mean 0.5, average flow 10; a voltage of 1.25 gives
            /// sqrt(0.25) * 10 / 0.5 = 10, and 0.75 mirrors that to -10. A voltage equal to the
            /// zero point gives 0.
            /// </summary>
            public double VoltageToFlow(double voltage)
            {
                if (voltage < zeroPressureVoltage)
                {
                    return -Math.Sqrt(zeroPressureVoltage - voltage) * this.averageFlow / averageRootMeanVoltage;
                }
                else
                {
                    return Math.Sqrt(voltage - zeroPressureVoltage) * this.averageFlow / averageRootMeanVoltage;
                }
            }

            /// <summary>
            /// Same law for a voltage already measured relative to the zero point, so
            /// ZeroPressureVoltage is not subtracted; with the numbers above, -0.25 gives -10.
            /// </summary>
            public double DeltaVoltageToFlow(double voltage)
            {
                if (voltage < 0)
                {
                    return -Math.Sqrt(-voltage) * this.averageFlow / averageRootMeanVoltage;
                }
                else
                {
                    return Math.Sqrt(voltage) * this.averageFlow / averageRootMeanVoltage;
                }
            }
        }

        /// <summary>
        /// Per-channel flow calibration from the 138-byte table: the voltage curve is the quadratic
        /// a*flow^2 + b*flow + c, and Quadrant chooses which root of it is returned.
        /// </summary>
        public class PipeFlow2Calibration
        {
            float a, b, c;
            byte quadrant;
            float maximumVoltage, minimumVoltage, quantumVoltage;

            public PipeFlow2Calibration(float a, float b, float c, byte quadrant, float minVoltage, float maxVoltage, float quantVoltage)
            {
                this.a = a;
                this.b = b;
                this.c = c;
                this.quadrant = quadrant;
                maximumVoltage = maxVoltage;
                minimumVoltage = minVoltage;
                quantumVoltage = quantVoltage;
            }

            public float A { get { return a; } }
            public float B { get { return b; } }
            public float C { get { return c; } }
            public byte Quadrant { get { return quadrant; } }
            public float MaximumVoltage { get { return maximumVoltage; } }
            public float MinimumVoltage { get { return minimumVoltage; } }
            public float QuantumVoltage { get { return quantumVoltage; } }


            public double VoltageToFlow(double voltage)
            {
                // Solves a*flow^2 + b*flow + (c - voltage) = 0 with the quadratic formula: value3
                // is the constant term, value4 is four times a times that term, and value5 is b
                // squared. A negative value under the square root makes Math.Sqrt return NaN,
                // which becomes the result.
                double value3 = c - voltage;
                double value4 = 4.0f * a * value3;
                double value5 = b * b;
                double flow = 0f;

                // Quadrants 1 and 4 take the plus root, 2 and 3 the minus root. Quadrants 1 and 2
                // use the formula directly when the voltage is above c, 3 and 4 when it is below;
                // on the other side the constant's sign is flipped and the root negated, mirroring
                // the curve through c. A quadrant outside 1 to 4 leaves flow at 0.
                switch (quadrant)
                {
                    // Example with a 1, b 0, c 0: voltage 4 gives value3 -4 and flow sqrt(0 + 16)
                    // / 2 = 2; voltage -4 takes the second branch and gives -sqrt(0 + 16) / 2 =
                    // -2.
                    case 1:
                        if (value3 < 0)
                            flow = (-b + Math.Sqrt(value5 - value4)) / (2.0f * a);
                        else
                            flow = -(-b + Math.Sqrt(value5 + value4)) / (2.0f * a);
                        break;
                    case 2:
                        if (value3 < 0)
                            flow = (-b - Math.Sqrt(value5 - value4)) / (2.0f * a);
                        else
                            flow = -(-b - Math.Sqrt(value5 + value4)) / (2.0f * a);
                        break;
                    case 3:
                        if (value3 > 0)
                            flow = (-b - Math.Sqrt(value5 - value4)) / (2.0f * a);
                        else
                            flow = -(-b - Math.Sqrt(value5 + value4)) / (2.0f * a);
                        break;
                    case 4:
                        if (value3 > 0)
                            flow = (-b + Math.Sqrt(value5 - value4)) / (2.0f * a);
                        else
                            flow = -(-b + Math.Sqrt(value5 + value4)) / (2.0f * a);
                        break;
                    default:
                        break;
                }
                return flow;
            }

            /// <summary>
            /// Same solution with c taken as zero, for a voltage already measured relative to the
            /// curve's offset; the quadrant branches match VoltageToFlow.
            /// </summary>
            public double DeltaVoltageToFlow(double voltage)
            {
                // With the offset removed the constant term is just the negated voltage, so with a
                // 1 and b 0 a delta of 4 again gives a flow of 2.
                double value3 = -voltage;
                double value4 = 4.0f * a * value3;
                double value5 = b * b;
                double flow = 0f;

                switch (quadrant)
                {
                    case 1:
                        if (value3 < 0)
                            flow = (-b + Math.Sqrt(value5 - value4)) / (2.0f * a);
                        else
                            flow = -(-b + Math.Sqrt(value5 + value4)) / (2.0f * a);
                        break;
                    case 2:
                        if (value3 < 0)
                            flow = (-b - Math.Sqrt(value5 - value4)) / (2.0f * a);
                        else
                            flow = -(-b - Math.Sqrt(value5 + value4)) / (2.0f * a);
                        break;
                    case 3:
                        if (value3 > 0)
                            flow = (-b - Math.Sqrt(value5 - value4)) / (2.0f * a);
                        else
                            flow = -(-b - Math.Sqrt(value5 + value4)) / (2.0f * a);
                        break;
                    case 4:
                        if (value3 > 0)
                            flow = (-b + Math.Sqrt(value5 - value4)) / (2.0f * a);
                        else
                            flow = -(-b + Math.Sqrt(value5 + value4)) / (2.0f * a);
                        break;
                    default:
                        break;
                }
                return flow;
            }
        }

        /// <summary>
        /// Calibration for the pressure signal: two points, each pairing a voltage with the value
        /// in units it corresponds to, plus the signal's voltage range and step.
        /// </summary>
        public class SignalCalibration
        {
            /// <summary>
            /// One calibration point.
            /// </summary>
            public class Pair
            {
                float voltage;
                float unit;
                public Pair(float voltage, float unit)
                {
                    this.voltage = voltage;
                    this.unit = unit;
                }
                public float Voltage { get { return voltage; } }
                public float Unit { get { return unit; } }
            }

            Pair[] samples;
            float minimumVoltage;
            float maximumVoltage;
            float quantumVoltage;

            /// <summary>
            /// Samples always holds exactly these two points, in argument order.
            /// </summary>
            public SignalCalibration(float v1, float u1, float v2, float u2, float minVoltage, float maxVoltage, float quantVoltage)
            {
                samples = new Pair[2] {
                    new Pair(v1, u1), new Pair(v2, u2)
                };
                minimumVoltage = minVoltage;
                maximumVoltage = maxVoltage;
                quantumVoltage = quantVoltage;
            }

            public Pair[] Samples { get { return samples; } }
            public float MaximumVoltage { get { return maximumVoltage; } }
            public float MinimumVoltage { get { return minimumVoltage; } }
            public float QuantumVoltage { get { return quantumVoltage; } }
        }

        /// <summary>
        /// Calibration table decoded by GetCalibration2: four quadratic flow channels, the pressure
        /// calibration and the date stored with them.
        /// </summary>
        public class Calibration2
        {
            PipeFlow2Calibration[] flow;
            SignalCalibration pressure;
            DateTime calibrationDate;

            public Calibration2(PipeFlow2Calibration[] flow, SignalCalibration pressure, DateTime calDate)
            {
                this.flow = flow;
                this.pressure = pressure;
                this.calibrationDate = calDate;
            }

            public PipeFlow2Calibration[] Flow { get { return flow; } }
            public SignalCalibration Pressure { get { return pressure; } }
            public DateTime CalibrationDate { get { return calibrationDate; } }
        }

        /// <summary>
        /// Calibration table decoded by GetCalibration: four square-root flow channels, the
        /// pressure calibration and the stored date.
        /// </summary>
        public class Calibration
        {
            PipeFlowCalibration[] flow;
            SignalCalibration pressure;
            DateTime calibrationDate;

            public Calibration(PipeFlowCalibration[] flow, SignalCalibration pressure, DateTime calDate)
            {
                this.flow = flow;
                this.pressure = pressure;
                this.calibrationDate = calDate;
            }

            public PipeFlowCalibration[] Flow { get { return flow; } }
            public SignalCalibration Pressure { get { return pressure; } }
            public DateTime CalibrationDate { get { return calibrationDate; } }
        }

        /// <summary>
        /// Reads the 138-byte table with GetSignalCalibration; interimCalibration selects wIndex 1
        /// instead of 0. Returns null when no data comes back, and throws unless the first byte
        /// equals the length received, the type byte is 0x15 and the size is exactly 138.
        /// </summary>
        public Calibration2 GetCalibration2(bool interimCalibration)
        {
            int index = 0;
            if (interimCalibration)
                index = 1;
            byte[] descriptor = this.ControlIn((ushort)Requests.GetSignalCalibration, 0, index, Calibration2DescriptorSize);

            if (descriptor == null)
                return null;

            if (descriptor[0] != descriptor.Length || (descriptor[1] != 0x15) || descriptor.Length != Calibration2DescriptorSize)
                throw new Exception(string.Format("Unexpected data returned from Advanced Bias Flow unit - 2: {0}, {1}, 0x{2:x}",
                    descriptor.Length, descriptor[0], descriptor[1]));

            // Bytes 2 to 9 hold the date as DateTime.ToBinary, the same form SaveCalibration
            // sends.
            DateTime calDate = DateTime.FromBinary(BitConverter.ToInt64(descriptor, 2));

            // The offset walks through four 25-byte channel records starting after the 10-byte
            // header and ends at 110.
            int i = 10;
            PipeFlow2Calibration[] pCal = new PipeFlow2Calibration[MaximumChannels];
            for (int x = 0; x < pCal.Length; x++)
            {
                float a = BitConverter.ToSingle(descriptor, i); i += 4;
                float b = BitConverter.ToSingle(descriptor, i); i += 4;
                float c = BitConverter.ToSingle(descriptor, i); i += 4;
                byte quadrant = descriptor[i++];
                float minVoltage = BitConverter.ToSingle(descriptor, i); i += 4;
                float maxVoltage = BitConverter.ToSingle(descriptor, i); i += 4;
                float quantVoltage = BitConverter.ToSingle(descriptor, i); i += 4;
                pCal[x] = new PipeFlow2Calibration(c, b, a, quadrant, maxVoltage, minVoltage, quantVoltage);
            }
            // The seven pressure floats fill bytes 110 to 137: two voltage/unit pairs, then the
            // three voltage range values.
            float value1 = BitConverter.ToSingle(descriptor, i); i += 4;
            float uValue1 = BitConverter.ToSingle(descriptor, i); i += 4;
            float value2 = BitConverter.ToSingle(descriptor, i); i += 4;
            float uValue2 = BitConverter.ToSingle(descriptor, i); i += 4;
            float minVolt = BitConverter.ToSingle(descriptor, i); i += 4;
            float maxVolt = BitConverter.ToSingle(descriptor, i); i += 4;
            float quantVolt = BitConverter.ToSingle(descriptor, i); i += 4;
            SignalCalibration pCal2 = new SignalCalibration(value1, uValue1, value2, uValue2, maxVolt, minVolt, quantVolt);
            return new Calibration2(pCal, pCal2, calDate);
        }

        /// <summary>
        /// Uses the same request and wIndex as GetCalibration2 but expects the 134-byte layout with
        /// type byte 0x13; a descriptor in the other layout fails the type and size checks and
        /// throws.
        /// </summary>
        public Calibration GetCalibration(bool interimCalibration)
        {
            int index = 0;
            if (interimCalibration)
                index = 1;
            byte[] descriptor = this.ControlIn((ushort)Requests.GetSignalCalibration, 0, index, CalibrationDescriptorSize);

            if (descriptor == null)
                return null;

            if (descriptor[0] != descriptor.Length || (descriptor[1] != 0x13) || descriptor.Length != CalibrationDescriptorSize)
                throw new Exception(String.Format("Unexpected data returned from Advanced Bias Flow unit: {0}, {1}, 0x{2:x}",
                    descriptor.Length, descriptor[0], descriptor[1]));

            DateTime calDate = DateTime.FromBinary(BitConverter.ToInt64(descriptor, 2));

            int i = 10;
            PipeFlowCalibration[] pCal = new PipeFlowCalibration[MaximumChannels];
            // Six floats per channel, 24 bytes each, from offset 10 up to 106.
            for (int x=0; x<pCal.Length; x++) {
                float zeroPressureVoltage = BitConverter.ToSingle(descriptor, i); i += 4;
                float averageRootMeanVoltage = BitConverter.ToSingle(descriptor, i); i += 4;
                float averageFlow = BitConverter.ToSingle(descriptor, i); i += 4;
                float minVoltage = BitConverter.ToSingle(descriptor, i); i += 4;
                float maxVoltage = BitConverter.ToSingle(descriptor, i); i += 4;
                float quantVoltage = BitConverter.ToSingle(descriptor, i); i += 4;
                pCal[x] = new PipeFlowCalibration(zeroPressureVoltage, averageRootMeanVoltage, averageFlow, maxVoltage, minVoltage, quantVoltage);
            }
            // The pressure block fills bytes 106 to 133, in the same order as in the 138-byte
            // table.
            float value1 = BitConverter.ToSingle(descriptor, i); i += 4;
            float uValue1 = BitConverter.ToSingle(descriptor, i); i += 4;
            float value2 = BitConverter.ToSingle(descriptor, i); i += 4;
            float uValue2 = BitConverter.ToSingle(descriptor, i); i += 4;
            float minVolt = BitConverter.ToSingle(descriptor, i); i += 4;
            float maxVolt = BitConverter.ToSingle(descriptor, i); i += 4;
            float quantVolt = BitConverter.ToSingle(descriptor, i); i += 4;
            SignalCalibration pCal2 = new SignalCalibration(value1, uValue1, value2, uValue2, maxVolt, minVolt, quantVolt);
            return new Calibration(pCal, pCal2, calDate);
        }

        /// <summary>
        /// Starts the unit's flow calibrator by sending SetFlowCalibrator with wIndex 1;
        /// CancelCalibration sends the same request with 0. GetCalibrationStatus reports the
        /// progress.
        /// </summary>
        public bool BeginCalibration()
        {
            return this.ControlOut((ushort)Requests.SetFlowCalibrator, 0, 1);
        }
        
        public bool CancelCalibration()
        {
            return this.ControlOut((ushort)Requests.SetFlowCalibrator, 0, 0);
        }

        /// <summary>
        /// Sends length 10, type 0xA7 and the eight ToBinary bytes of the date; GetCalibration and
        /// GetCalibration2 decode the same form at offset 2.
        /// </summary>
        public bool SaveCalibration(DateTime currentDate)
        {
            byte[] arrDate = BitConverter.GetBytes(currentDate.ToBinary());
            byte[] descriptor = new byte[CalibratorInformationDescriptorLength] {
                    CalibratorInformationDescriptorLength, 0xa7,
                    arrDate[0], arrDate[1], arrDate[2], arrDate[3], arrDate[4], arrDate[5], arrDate[6], arrDate[7]
            };

            return this.ControlOut((ushort)Requests.SaveCalibration, 0, 0, descriptor);
        }

        /// <summary>
        /// Encodes the flags as bits in wIndex, pressure as bit 1 and flow as bit 0: both gives 3,
        /// pressure only 2, flow only 1, neither 0. GetVoltageMode decodes the same bits.
        /// </summary>
        public bool SetVoltageMode(bool pressureMode, bool flowMode)
        {
            int index = 0;
            if (pressureMode)
            {
                index += 2;
            }
            if (flowMode)
            {
                index += 1;
            }
            return this.ControlOut((ushort)Requests.SetVoltageMode, 0, index);
        }

        /// <summary>
        /// Both outputs stay false, and the method returns false, when the one-byte reply is
        /// missing or has another length.
        /// </summary>
        public bool GetVoltageMode(out bool pressureMode, out bool flowMode)
        {
            pressureMode = false;
            flowMode = false;
            byte[] data = this.ControlIn((ushort)Requests.GetVoltageMode, 0, 0, 1);
            if (data == null || data.Length != 1)
                return false;
            if ((data[0] & 0x01) != 0)
                flowMode = true;
            if ((data[0] & 0x02) != 0)
                pressureMode = true;
            return true;
        }

        /// <summary>
        /// Decodes a 6-byte status: length, type 0xA2, state code, two string-descriptor indexes
        /// (sensor and operation) and a percentage. Returns null when nothing is received; a header
        /// mismatch throws.
        /// </summary>
        public CalibrationStatus GetCalibrationStatus()
        {
            byte[] descriptor = this.ControlIn((ushort)Requests.GetFlowCalibratorStatus, 0, 0, 6);
            if (descriptor == null)
                return null;
            if ((descriptor[0] != descriptor.Length) || (descriptor[1] != 0xa2))
                throw new Exception("Unexpected data returned from Advanced Bias Flow unit");

            string sensor = "";

            // Index 0 means no string; a nonzero index is fetched with a further
            // GetStringDescriptor request.
            if (descriptor[3] != 0x00)
            {
                sensor = this.GetStringDescriptor(descriptor[3]);
            }

            string operation = "";
            if (descriptor[4] != 0x00)
                operation = this.GetStringDescriptor(descriptor[4]);

            CalibrationStatus.CalibrationState state = CalibrationStatus.CalibrationState.WaitingToBegin;
            // The wire state codes do not follow the enum's numbering (Failed is 4 on the wire but
            // 3 in the enum), so each code is mapped explicitly; 0, 3 and any unknown code become
            // WaitingToBegin.
            switch (descriptor[2])
            {
                case 1:
                    state = CalibrationStatus.CalibrationState.Running;
                    break;
                case 2:
                    state = CalibrationStatus.CalibrationState.Complete;
                    break;
                case 4:
                    state = CalibrationStatus.CalibrationState.Failed;
                    break;
                case 5:
                    state = CalibrationStatus.CalibrationState.Cancelled;
                    break;
                default:
                    state = CalibrationStatus.CalibrationState.WaitingToBegin;
                    break;
            }

            // The percentage byte is passed through unchanged, so it can range from 0 to 255.
            return new CalibrationStatus(state, sensor, operation, descriptor[5]);
        }


        /// <summary>
        /// Snapshot of calibration progress; GetCalibrationStatus fills Status with the sensor
        /// string and Detail with the operation string.
        /// </summary>
        public class CalibrationStatus
        {
            public enum CalibrationState { WaitingToBegin = 0, Running, Complete, Failed, Cancelled }
            CalibrationState state;
            string status;
            string detail;
            int percentComplete;

            public CalibrationStatus(CalibrationState state, string status, string detail, int percentComplete)
            {
                this.state = state;
                this.status = status;
                this.detail = detail;
                this.percentComplete = percentComplete;
            }

            public CalibrationState State { get { return state; } }
            public string Status { get { return status; } }
            public string Detail { get { return detail; } }
            public int PercentComplete { get { return percentComplete; } }
        }

        #endregion

        #region Get and Set Biasflow settings

        /// <summary>
        /// Reads five floats from the 22-byte settings descriptor, starting after the two header
        /// bytes. Returns null when nothing is received; a wrong length or a type byte other than
        /// 0x16 throws.
        /// </summary>
        public float[] GetBiasFlowRates()
        {
            byte[] descriptor = this.ControlIn((ushort)Requests.GetBiasFlowSettings, 0, 0, BiasFlowSettingsDescriptorSize);
            if (descriptor == null)
                return null;
            if ((descriptor[0] != descriptor.Length) || (descriptor[1] != 0x16)
                || descriptor.Length != BiasFlowSettingsDescriptorSize)
                throw new Exception("Unexpected data returned from Advanced Bias Flow unit");

            float[] flow = new float[5];
            int offset = 2;
            for (int i = 0; i < flow.Length; i++)
            {
                flow[i] = BitConverter.ToSingle(descriptor, offset);
                offset += 4;
            }
            return flow;            
        }

        /// <summary>
        /// Requires exactly five rates and writes them in host byte order after the header 22,
        /// 0x16, the same layout GetBiasFlowRates reads. A null array throws from the Length check.
        /// </summary>
        public bool SetBiasFlowRates(float[] flow)
        {
            if (flow.Length != 5)
                throw new ArgumentException("Invalid number of flow.");
            byte[] buffer = new byte[BiasFlowSettingsDescriptorSize];
            buffer[0] = BiasFlowSettingsDescriptorSize;
            buffer[1] = 0x16;
            int offset = 2;

            foreach (float f in flow)
            {
                byte[] bufferFlow = BitConverter.GetBytes(f);
                Array.Copy(bufferFlow, 0, buffer, offset, bufferFlow.Length);
                offset += bufferFlow.Length;
            }
            return this.ControlOut((ushort)Requests.SetBiasFlowSettings, 0, 0, buffer);
        }
        #endregion

        #region Streaming data support

        /// <summary>
        /// Throws InvalidOperationException if a session is already running. The counters are reset
        /// before the pipe exists, and the driver joins the service thread only after the pipe is
        /// published, so the first OnServiceDriver call sees fresh state. Returns false, with no
        /// pipe created, if alternate setting 1 can't be selected.
        /// </summary>
        public bool StartSampling(SychronizationTimeSource syncTimeSource)
        {
            if (pipe != null)
                throw new InvalidOperationException();

            // Records left from an earlier session are dropped.
            lock (messageQueueSyncRoot)
                messageQueue.Clear();

            // Sync IDs restart at 10 and the sequence check accepts whatever number arrives first;
            // setting nextLoopBackTest to now makes the service thread send a sync ID as soon as
            // the tick count moves past it.
            currentSyncID = 0;
            nextSyncID = 0x0A;
            nextSequenceNumber = 0;
            this.syncTimeSource = syncTimeSource;
            nextLoopBackTest = Environment.TickCount;

            IntPtr hInterface = this.GetAssociatedInterface(0);
            if (!WinUsbDevice.WinUsb_SetCurrentAlternateSetting(hInterface, 1))
            {
                return false;
            }

            if (streamBlocks == null)
            {
                streamBlocks = new WinUsbDevice.AsyncReadWinUsbPipe.Block[10];
                for (int i = 0; i < streamBlocks.Length; i++)
                    streamBlocks[i] = new WinUsbDevice.AsyncReadWinUsbPipe.Block(250);
            }

            // With the ten blocks allocated above this is 10 * 10 * 2 = 200, above the floor of
            // 20.
            uint timeout = (uint)(10 * streamBlocks.Length * 2);
            if (timeout < 20)
                timeout = 20;

            // Published under the lock because ServiceWaitHandle and OnServiceDriver read pipe
            // from the service thread.
            lock (pipeSyncRoot)
            {
                pipe = new AsyncReadWinUsbPipe(this, hInterface, 1, 0, PipeType.Interrupt, PipePolicy.RawIO, timeout, streamBlocks);
            }

            // From here on the service thread waits on NextBlockEvent and calls OnServiceDriver.
            WinUsbDevice.AddToServiceThread(this);
            return true;
        }

        /// <summary>
        /// Abort runs under pipeSyncRoot, so the service thread can't be inside ReadNext at that
        /// moment; Dispose runs after the lock is released. Once pipe is null, ServiceWaitHandle
        /// returns null and OnServiceDriver returns early. Records still queued are kept, but Read
        /// returns an empty array until sampling starts again, and StartSampling then clears them.
        /// </summary>
        public void StopSampling()
        {
            currentSyncID = 0;
            AsyncReadWinUsbPipe deadPipe = null;
            lock (pipeSyncRoot)
            {
                deadPipe = this.pipe;
                if (deadPipe != null)
                {
                    deadPipe.Abort();
                }
                pipe = null;
            }
            if (deadPipe != null)
            {
                deadPipe.Dispose();
            }
            IntPtr hInterface = GetAssociatedInterface(0);
            // Returns interface 0 to alternate setting 0, undoing StartSampling; the result is not
            // checked.
            WinUsbDevice.WinUsb_SetCurrentAlternateSetting(hInterface, 0);
        }

        public enum Diagnostic { QueueSize, NackIn, NackOut };

        /// <summary>
        /// QueueSize and NackIn read one byte with vendor request 0xC09A, using wIndex 0 and 1
        /// respectively. NackOut instead sends a fixed six-byte payload with 0x409A and returns 1
        /// on success. Null means the transfer failed.
        /// </summary>
        public Nullable<byte> GetDiagnostic(BiasFlow2Driver.Diagnostic value)
        {
            byte[] buffer;
            switch (value)
            {
                case BiasFlow2Driver.Diagnostic.QueueSize:
                    buffer = this.ControlIn(0xC09A, 0, 0x00, 1);
                    if (buffer == null)
                        return null;
                    if (buffer.Length != 1)
                    {
                        // A QueueSize reply of the wrong length logs the last Win32 error message
                        // before returning null.
                        Debug.WriteLine(String.Format("Last Error: {0}", new System.ComponentModel.Win32Exception().Message));
                        return null;
                    }
                    return buffer[0];

                case BiasFlow2Driver.Diagnostic.NackIn:
                    buffer = this.ControlIn(0xC09A, 0, 0x01, 1);
                    if (buffer == null)
                        return null;
                    return buffer[0];
                    
                case BiasFlow2Driver.Diagnostic.NackOut:
                    if (this.ControlOut(0x409A, 0, 0x01, new byte[]
                        {
                            (byte)'I', 3, 2, 6, 2, 4
                        }))
                    {
                        return 0x01;
                    }
                    return null;                    
            }

            return null;
        }

        /// <summary>
        /// Hands over every queued record in arrival order by swapping in a new list under the
        /// lock, so the caller gets a list the service thread no longer writes to. Returns an empty
        /// array when not sampling.
        /// </summary>
        public IEnumerable<StreamMessage> Read()
        {
            if (pipe == null)
                return new StreamMessage[0];

            lock (this.messageQueueSyncRoot)
            {
                IEnumerable<StreamMessage> ret = this.messageQueue;
                this.messageQueue = new List<StreamMessage>();
                return ret;
            }
        }

        /// <summary>
        /// Null while not sampling; otherwise the pipe's event that signals the next completed
        /// block.
        /// </summary>
        protected override WaitHandle ServiceWaitHandle
        {
            get
            {
                lock (pipeSyncRoot)
                {
                    if (pipe == null)
                        return null;
                    return pipe.NextBlockEvent;
                }
            }
        }

        /// <summary>
        /// Runs on the service thread. Every 5 seconds it first sends the next sync ID and stamps
        /// timeSent. It then takes one block from the pipe and decodes it into 25-byte records
        /// under messageQueueSyncRoot.
        /// </summary>
        protected override void OnServiceDriver()
        {
            if (syncTimeSource != null)
            {
                // Subtracting before comparing keeps the test correct when Environment.TickCount
                // wraps past int.MaxValue.
                if (Environment.TickCount - nextLoopBackTest > 0)
                {
                    nextLoopBackTest = Environment.TickCount + 5000;
                    // After 100 comes 101, which resets to 10, so the IDs run from 10 to 100 and
                    // never reach 0, the value that means none is pending.
                    currentSyncID = nextSyncID;
                    nextSyncID++;
                    if (nextSyncID > 100)
                        nextSyncID = 0x0A;
                    // testTime and timeSent bracket the control transfer. If sending took longer
                    // than one millisecond, timeSent is too uncertain to pair with the echo, so
                    // the ID is dropped and the next try comes after 1 second instead of 5.
                    DateTime testTime = syncTimeSource();
                    if (SendSyncID(currentSyncID))
                    {
                        timeSent = syncTimeSource();
                        if (timeSent - testTime > SynchronizationTolerance)
                        {
                            nextLoopBackTest = Environment.TickCount + 1000;
                            currentSyncID = 0;
                        }
                    }
                    else
                    {
                        // A failed send leaves nothing pending; the next attempt comes after the
                        // 5-second interval already set.
                        currentSyncID = 0;
                    }
                }
            }

            byte[] data = null;
            // ReadNext is called under the lock, so StopSampling cannot abort or replace the pipe
            // mid-read.
            lock (pipeSyncRoot)
            {
                if (pipe == null)
                    return;

                data = pipe.ReadNext();
            }

            // Both null and empty mean no block was ready, and nothing is queued.
            if (data == null)
                return;

            if (data.Length == 0)
                return;

            lock (messageQueueSyncRoot)
            {
                // Above 10000 undrained records the queue is emptied and replaced by a single
                // DataLostItem, and this block's records are discarded too.
                if (messageQueue.Count > 10000)
                {
                    messageQueue.Clear();
                    messageQueue.Add(new StreamMessage.DataLostItem(String.Format("Advanced Bias Flow instrument '{0}' queue overflow.", InstanceId), null));
                    return;
                }

                // The block is cut into 25-byte records; the high nibble of each record's first
                // byte gives its type.
                for (int offset = 0; offset < data.Length; offset += StreamMessage.ByteSize)
                {
                    StreamMessage msg = null;
                    switch (data[offset] & 0xF0)
                    {
                        // 0x20: the unit reports lost data, and the 16-bit value after the type
                        // byte goes into the message text.
                        case 0x20:
                            msg = new StreamMessage.DataLostItem("Data Lost in Advanced Bias Flow Unit : " + BitConverter.ToUInt16(data, offset + 1), null);
                            break;
                        case 0x10:
                            msg = new StreamMessage.RegulatorVector(data, offset);
                            break;
                        // Any other type is decoded as a measurement Vector. The sync and sequence
                        // checks run before the Vector is added, so a SynchronizeItem or
                        // SequenceError lands in the queue just ahead of the Vector that caused
                        // it.
                        default:
                            StreamMessage.Vector v = new StreamMessage.Vector(data, offset);
                            msg = v;
                            TestSynchronize(v.SyncID);
                            TestSequenceNumber(v.Sequence);
                            break;
                    }
                    messageQueue.Add(msg);
                }
            }
        }

        /// <summary>
        /// Matches only while an ID is pending. Clearing it means one SynchronizeItem per sent ID,
        /// even if later vectors still carry the same ID. Called under messageQueueSyncRoot.
        /// </summary>
        private void TestSynchronize(byte syncId)
        {
            if (currentSyncID != 0 && syncId == currentSyncID)
            {
                currentSyncID = 0;
                messageQueue.Add(new StreamMessage.SynchronizeItem(timeSent));
            }
        }

        /// <summary>
        /// Expects sequence numbers to run from 1 to 15 and wrap to 1, and a 0 on either side
        /// restarts the count from the received value. Example: when 15 is expected and 15 arrives,
        /// the next expectation becomes 16, which wraps to 1.
        /// </summary>
        private void TestSequenceNumber(byte sequence)
        {
            if (nextSequenceNumber == 0 || sequence == 0)
            {
                nextSequenceNumber = sequence;
            }
            else if (nextSequenceNumber != sequence)
            {
                // On a mismatch a SequenceError is queued and the expectation is reset, so the
                // next vector starts a new count. If no sync ID is pending, the next service call
                // sends one straight away, so a new SynchronizeItem follows the gap.
                Debug.WriteLine(String.Format("SequenceError Detected : {0}, {1}", nextSequenceNumber, sequence));
                messageQueue.Add(new StreamMessage.SequenceError());
                nextSequenceNumber = 0;
                if (currentSyncID == 0)
                    nextLoopBackTest = Environment.TickCount;
                return;
            }
            nextSequenceNumber++;
            if (nextSequenceNumber >= 16)
                nextSequenceNumber = 1;
        }

        /// <summary>
        /// Sends the ID in wValue with the SetSyncID request; returns true when the transfer
        /// succeeds.
        /// </summary>
        bool SendSyncID(byte id)
        {
            return this.ControlOut((ushort)Requests.SetSyncID, id, 0);
        }

        /// <summary>
        /// Base of everything Read returns; callers tell the items apart by their runtime type.
        /// </summary>
        public abstract class StreamMessage
        {
            /// <summary>
            /// Every stream record is 25 bytes, whatever its type.
            /// </summary>
            public const int ByteSize = 25;

            protected StreamMessage() { }

            /// <summary>
            /// Stands for lost data, either reported by the unit or caused by host queue overflow;
            /// this driver passes a null Exception in both cases.
            /// </summary>
            public class DataLostItem : StreamMessage
            {
                public const byte MessageType = 0x20;
                public DataLostItem(string message, Exception e)
                {
                    this.message = message;
                    this.exception = e;
                }

                string message;
                public string Message { get { return this.message; } }
                Exception exception;
                public Exception Exception { get { return this.exception; } }
            }

            /// <summary>
            /// Host time from the SychronizationTimeSource at which the matching sync ID was sent.
            /// </summary>
            public class SynchronizeItem : StreamMessage
            {
                public SynchronizeItem(DateTime time)
                {
                    this.time = time;
                }
                DateTime time;
                public DateTime Time { get { return time; } }
            }

            /// <summary>
            /// Marks a gap in the Vector sequence numbers and carries no data.
            /// </summary>
            public class SequenceError : StreamMessage
            {
                public SequenceError()
                {
                }
            }

            /// <summary>
            /// One sample of four flows and a pressure. Parsed records keep their sequence and sync
            /// bytes, while the other constructor starts both at 0 and ChangeSignals leaves them
            /// unchanged.
            /// </summary>
            public class Vector : StreamMessage
            {
                public const byte MessageType = 0x00;
                byte sequence;
                byte syncID;

                float[] flow;
                float pressure;

                public Vector(float[] flow, float pressure)
                {
                    this.flow = flow;
                    this.pressure = pressure;
                    this.sequence = 0;
                    this.syncID = 0;
                }

                /// <summary>
                /// The first byte, whose high nibble selected this record type, is taken whole as
                /// the sequence number. It is followed by the sync ID, four flow floats and one
                /// pressure float: 22 of the 25 bytes, so the last 3 bytes are not read.
                /// </summary>
                public Vector(byte[] bufferData, int offset)
                {
                    this.flow = new float[4];
                    this.sequence = bufferData[offset++];
                    this.syncID = bufferData[offset++];
                    for (int index = 0; index < 4; index++)
                    {
                        flow[index] = BitConverter.ToSingle(bufferData, offset);
                        offset += 4;
                    }
                    this.pressure = BitConverter.ToSingle(bufferData, offset);
                }

                public float[] Flow { get { return flow; } }
                public float Pressure { get { return pressure; } }
                public byte Sequence { get { return sequence; } }
                public byte SyncID { get { return syncID; } }
                /// <summary>
                /// Replaces the signal values but keeps Sequence and SyncID; the array reference is
                /// stored as passed.
                /// </summary>
                public void ChangeSignals(float[] flow, float pressure)
                {
                    this.flow = flow;
                    this.pressure = pressure;
                }
            }

            /// <summary>
            /// Regulator state record: a duty and an error value for each flow channel, then for
            /// the pump, then for the leak regulator.
            /// </summary>
            public class RegulatorVector : StreamMessage
            {
                public const byte MessageType = 0x10;
                ushort[] flowDuty;
                short[] flowError;
                ushort r1LeakDuty;
                short r1LeakError;

                ushort pumpDuty;
                short pumpError;                

                /// <summary>
                /// Skips the type byte, then reads four interleaved duty/error pairs (16 bytes),
                /// the pump duty and error, and the leak duty and error: 1 + 16 + 8 = 25 bytes, the
                /// whole record.
                /// </summary>
                public RegulatorVector(byte[] data, int offset)
                {
                    offset++;
                    this.flowDuty = new ushort[4];
                    this.flowError = new short[4];
                    for (int index = 0; index < 4; index++)
                    {
                        flowDuty[index] = BitConverter.ToUInt16(data, offset);
                        offset += 2;
                        flowError[index] = BitConverter.ToInt16(data, offset);
                        offset += 2;
                    }
                    this.pumpDuty = BitConverter.ToUInt16(data, offset);
                    offset += 2;
                    this.pumpError = BitConverter.ToInt16(data, offset);
                    offset += 2;
                    this.r1LeakDuty = BitConverter.ToUInt16(data, offset);
                    offset += 2;
                    this.r1LeakError = BitConverter.ToInt16(data, offset);
                    offset += 2;
                }

                public ushort[] FlowDuty { get { return flowDuty; } }
                public short[] FlowError { get { return flowError; } }

                public ushort PumpDuty { get { return pumpDuty; } }
                public short PumpError { get { return pumpError; } }

                public ushort R1LeakDuty { get { return r1LeakDuty; } }
                public short R1LeakError { get { return r1LeakError; } }
            }
        }

        #endregion
    }
}
