/*
 * Drives a USB instrument through the WinUsbDevice base class. Control transfers read and write
 * packed descriptor structs and switch feature flags on or off. A streaming session reads 32-byte
 * sample records from an interrupt pipe. StartSampling resets the sequence and sync state,
 * switches the interface to alternate setting 1, opens the async pipe and registers the driver
 * with a service thread. ServiceWaitHandle exposes the pipe's next-block event, and
 * OnServiceDriver decodes each block into Vector objects queued alongside DataLostItem,
 * SynchronizeItem and SequenceError markers. Read hands the queued list to the caller, and
 * StopSampling aborts the pipe and returns to alternate setting 0.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;

using System.Diagnostics;




namespace Melvilor.Station.Driver
{
    /// <summary>
    /// Adds the FinePointe RC command set and sample stream on top of WinUsbDevice; the base
    /// constructor receives a fixed 1024 for every instance.
    /// </summary>
    public class FinePointeRCDriver : Melvilor.Station.Driver.WinUsbDevice
    {
        /// <summary>
        /// Type record for this device; its ClassID is the only class the constructors accept, and
        /// the record is also handed to the boot loader interface.
        /// </summary>
        public static readonly WindowsDevice.DeviceType DeviceDescription = 
            new WindowsDevice.DeviceType("ca24c467-6f4b-413f-a6d6-bd67389eb4b2", "0005", "FinePointe Series RC", typeof(FinePointeRCDriver));

        public FinePointeRCDriver(string path, string deviceInstanceId, Guid typeClass)
            : base(path, deviceInstanceId, typeClass, 1024)
        {            
            // Any class other than DeviceDescription.ClassID is rejected with an ArgumentException
            // that carries no message.
            if (typeClass != FinePointeRCDriver.DeviceDescription.ClassID)
                throw new ArgumentException();
        }

        /// <summary>
        /// Always passes the expected class, so the check in the main constructor cannot fail when
        /// called through this overload.
        /// </summary>
        public FinePointeRCDriver(string path, string deviceInstanceId)
            : this(path, deviceInstanceId, DeviceDescription.ClassID)
        {
        }


        public override bool Open()
        {
            // Opens through the base using the device path held by this instance.
            return base.Open(this.DevicePath);
        }


        public override Melvilor.Station.Driver.BootLoaderInterface CreateBootLoaderInterface()
        {
            // Four blocks of four values each are passed unchanged to the boot loader interface.
            BootLoaderInterface.Block[] blocks = new BootLoaderInterface.Block[]
            {
                new BootLoaderInterface.Block(0x0000, 0x0000, 0xc000, 0xeeff),
                new BootLoaderInterface.Block(0x0000, 0x0000, 0x4000, 0x7fff),
                new BootLoaderInterface.Block(0x00ff, 0x00ff, 0x8000, 0xadff),
                new BootLoaderInterface.Block(0x00f8, 0x00fd, 0x8000, 0xbfff),
            };
            // The fifth argument is the length of the first block's range: 0xeeff - 0xc000 + 1 =
            // 0x2f00, that is 12032, counting both ends.
            return new BootLoaderInterfaceV100(this, DeviceDescription,
                MCU.HCS12X, 0xeeff - 0xc000 + 1, 1024, blocks, 0xffa600, "BPT0300");   // Size : 0xFFA600
        }

        /// <summary>
        /// Used in OnServiceDriver: a sync send whose clock readings differ by more than this is
        /// abandoned.
        /// </summary>
        private static readonly TimeSpan SynchronizationTolerance = new TimeSpan(10 * 1000);     // 1 ms

        /// <summary>
        /// Clock value read from syncTimeSource right after the last sync ID was sent; it becomes
        /// the time of the SynchronizeItem when that ID comes back in the stream.
        /// </summary>
        private DateTime timeSent;
        /// <summary>
        /// Environment.TickCount value after which OnServiceDriver sends the next sync ID; setting
        /// it to the current tick forces a send on the next pass.
        /// </summary>
        private int nextLoopBackTest;
        /// <summary>
        /// Sequence number expected in the next record; zero means accept whatever arrives next,
        /// and valid values run from 1 to 255.
        /// </summary>
        private byte nextSequenceNumber;
        /// <summary>
        /// Clock supplied to StartSampling; while it is null, no sync IDs are sent.
        /// </summary>
        private SychronizationTimeSource syncTimeSource;
        public delegate DateTime SychronizationTimeSource();


        /// <summary>
        /// One sample record, either decoded from 32 stream bytes or built from values through the
        /// second constructor.
        /// </summary>
        public class Vector
        {
            public const int ByteSize = 32;

            private float flow;
            private float pressure;
            private float bloodPressureOrECG;
            private float mouthPressure;
            private float inspirationFlow;
            private float reservoirPressure;
            private float inspirationValve;
            private SignalState signalState;
            private ControlState controlState;
            private AcknowledgeButtonState ackState;
            private byte syncID;
            private byte sequence;

            /// <summary>
            /// Layout: seven floats at offsets 0, 4, ..., 24, signal state at 28, control state at
            /// 29, byte 30 with the acknowledge state in bits 0-1 and the sync ID in bits 4-7, and
            /// the sequence at 31. The floats are read in the machine's byte order.
            /// </summary>
            public Vector(Byte[] data, int byteOffset, Byte currentSyncID, Boolean enableSyncID)
            {
                Debug.Assert(data.Length >= ByteSize);

                this.flow = BitConverter.ToSingle(data, byteOffset);
                this.pressure = BitConverter.ToSingle(data, byteOffset + 4);
                this.bloodPressureOrECG = BitConverter.ToSingle(data, byteOffset + 8);
                this.mouthPressure = BitConverter.ToSingle(data, byteOffset + 12);
                this.inspirationFlow = BitConverter.ToSingle(data, byteOffset + 16);
                this.reservoirPressure = BitConverter.ToSingle(data, byteOffset + 20);
                this.inspirationValve = BitConverter.ToSingle(data, byteOffset + 24);
                this.signalState = (SignalState)data[byteOffset + 28];
                this.controlState = (ControlState)data[byteOffset + 29];
                // Example: byte 30 = 0xA1 gives ack 0x01 (Acknowledged) and sync ID 0x0A; bits 2-3
                // are dropped.
                this.ackState = (AcknowledgeButtonState)(data[byteOffset + 30] & 0x03);
                this.syncID = (byte)(data[byteOffset + 30] >> 4);
                this.sequence = data[byteOffset + 31];

                // When the firmware sends no sync IDs, the record takes the ID currently pending,
                // so any pending synchronization matches on the first record that follows.
                if (!enableSyncID)
                    this.syncID = currentSyncID;

                // A live record should never carry sequence 0, because zero is the "no sequence
                // yet" value in OnServiceDriver.
                Debug.Assert(this.sequence != 0);
            }

            /// <summary>
            /// Builds a record from values instead of bytes. inspirationFlow and syncID keep their
            /// default of zero, the acknowledge and control states start at Waiting and
            /// VentilatorNotInstalled, and the sequence starts at 1.
            /// </summary>
            public Vector(float flow, float pressure,
                float bloodPressureOrECG, float mouthPressure, 
                float reservoirPressure, float valve,
                SignalState state)
            {
                this.flow = flow;
                this.pressure = pressure;
                this.bloodPressureOrECG = bloodPressureOrECG;
                this.mouthPressure = mouthPressure;                
                this.reservoirPressure = reservoirPressure;
                this.inspirationValve = valve;
                this.ackState = AcknowledgeButtonState.Waiting;
                this.controlState = ControlState.VentilatorNotInstalled;
                this.sequence = 0x01;

                this.signalState = state;
            }

            /// <summary>
            /// Replaces only the first three signals; the states, the sequence and the other
            /// signals stay as they were.
            /// </summary>
            public void ChangeSignals(float flow, float pressure,
                float bloodPressureOrECG)
            {
                this.flow = flow;
                this.pressure = pressure;
                this.bloodPressureOrECG = bloodPressureOrECG;
            }


            //  The Pressure and Flow signals have the opposite sense than normal from 
            //  the operator's point of view
            public float Flow { get { return -this.flow; } }
            public float Pressure { get { return -this.pressure; } }

            /// <summary>
            /// BloodPressure and ECG read the same field, so both always return the same number.
            /// </summary>
            public float BloodPressure { get { return this.bloodPressureOrECG; } }
            public float ECG { get { return this.bloodPressureOrECG; } }

            public float MouthPressure { get { return this.mouthPressure; } }
            public float InspirationFlow { get { return this.inspirationFlow; } }
            public float ReservoirPressure { get { return this.reservoirPressure; } }
            public float InspirationValve { get { return this.inspirationValve; } }


            public SignalState SignalState { get { return this.signalState; } }
            public ControlState ControlState { get { return this.controlState; } }
            public AcknowledgeButtonState AckState { get { return this.ackState; } }

            /// <summary>
            /// Overwrites all three state fields at once; the signals and the sequence are
            /// untouched.
            /// </summary>
            public void SetState(SignalState signalState, ControlState controlState, AcknowledgeButtonState ackState)
            {
                this.signalState = signalState;
                this.controlState = controlState;
                this.ackState = ackState;
            }

            public byte Sequence { get { return this.sequence; } }
            public byte SyncID { get { return this.syncID; } }
        }


        /// <summary>
        /// Queued in place of samples when records were lost, either because the pipe reported
        /// overflow or because the queue passed its limit; the exception is null wherever this file
        /// creates one.
        /// </summary>
        public class DataLostItem
        {
            private String message;
            private Exception exception;

            public DataLostItem(String message, Exception e)
            {
                this.message = message;
                this.exception = e;
            }

            public String Message { get { return this.message; } }
            public Exception Exception { get { return this.exception; } }
        }

        /// <summary>
        /// Queued just before the first record that echoes the pending sync ID; Time is the clock
        /// value taken after that ID was sent.
        /// </summary>
        public class SynchronizeItem
        {
            private DateTime time;

            public SynchronizeItem(DateTime time)
            {
                this.time = time;
            }

            public DateTime Time { get { return this.time; } }
        }

        /// <summary>
        /// Marker queued when a record's sequence number breaks the expected run; it carries no
        /// data.
        /// </summary>
        public class SequenceError
        {
            public SequenceError() { }
        }

        /// <summary>
        /// Two 24-character text lines, carried as a 98-byte UTF-16 descriptor.
        /// </summary>
        public struct FinePointeRCTextMessageDescriptor
        {
            public const int CharsPerLine = 24;

            public String Line1;
            public String Line2;

            /// <summary>
            /// Reads bytes 2-49 and 50-97 as UTF-16, 24 characters per line, so the buffer must
            /// hold at least 98 bytes.
            /// </summary>
            public FinePointeRCTextMessageDescriptor(Byte[] buffer)
            {
                this.Line1 = System.Text.Encoding.Unicode.GetString(buffer, 2, 48);
                this.Line2 = System.Text.Encoding.Unicode.GetString(buffer, 50, 48);
            }

            /// <summary>
            /// Both lines get the same text.
            /// </summary>
            public FinePointeRCTextMessageDescriptor(String initializer)
            {
                this.Line1 = initializer;
                this.Line2 = initializer;
            }

            public Byte[] ToBinary()
            {
                // Two header bytes plus two lines of 24 UTF-16 units at 2 bytes each: 2 + 24*2*2 =
                // 98.
                int size = 2 + CharsPerLine * 2 * 2;
                Debug.Assert(size == 98);

                Byte[] msg = new Byte[size];

                // Byte 0 is the total length and byte 1 is the descriptor type 0x20, the same type
                // that SetTextMessage puts in the high byte of its value.
                msg[0] = Convert.ToByte(size);
                msg[1] = 0x20;

                // Short lines are padded with spaces to 24 characters; longer lines are cut to
                // their first 48 bytes by the copy below.
                Byte[] line1 = System.Text.Encoding.Unicode.GetBytes(Line1.PadRight(CharsPerLine));
                // Clears the high byte of each UTF-16 unit, so a character above U+00FF keeps only
                // its low byte; 'A' stays 0x41 0x00.
                for (int i = 1; i < line1.Length; i += 2)
                    line1[i] = 0;   // Eroneous WChars
                Array.Copy(line1, 0, msg, 2, Math.Min(line1.Length, 48));

                Byte[] line2 = System.Text.Encoding.Unicode.GetBytes(Line2.PadRight(CharsPerLine));
                for (int i = 1; i < line2.Length; i += 2)
                    line2[i] = 0;   // Eroneous WChars
                Array.Copy(line2, 0, msg, 50, Math.Min(line2.Length, 48));

                return msg;
            }
        }

        /// <summary>
        /// Only bits 0-1 are decoded from a stream record; Waiting is the state with both bits
        /// clear.
        /// </summary>
        [Flags]
        public enum AcknowledgeButtonState : byte
        {
            Waiting = 0x00,
            Acknowledged = 0x01,
            Enabled = 0x02
        }

        /// <summary>
        /// Bits 0-3 hold the ventilator state and bits 4-5 the nebulizer state, so mask with
        /// VentilatorMask or NebulizerMask before comparing. The NotInstalled values are zero, so
        /// they match only when their whole group is clear.
        /// </summary>
        [Flags]
        public enum ControlState : byte
        {
            VentilatorNotInstalled = 0x00,
            VentilatorOff = 0x01,
            VentilatorOn = 0x02,
            VentilatorInspiration = 0x04,
            DeepInflationOn = 0x08,
            VentilatorMask = 0x0f,

            NebulizerNotInstalled = 0x00,
            NebulizerOff = 0x10,
            NebulizerOn = 0x20,
            NebulizerMask = 0x30,

            CalibrationMode = 0x40,
            CalibrationAutomatic = 0x80,
        }

        /// <summary>
        /// Bit flags for which inputs are present, plus status bits such as FifoOverflow.
        /// </summary>
        [Flags]
        public enum SignalState : byte
        {
            FlowInstalled = 0x01,
            PressureInstalled = 0x02,
            BloodPressureInstalled = 0x04,
            ECGInstalled = 0x08,
            FifoOverflow = 0x10,
            VoltageMode = 0x20
        }

        /// <summary>
        /// Passed as the value of a feature request built by MakeSiteFeatureRequest.
        /// </summary>
        public enum SiteFeature : short
        {
            Nebulizer = 0x01,
            Ventilator = 0x02,
            InhibitDeepBreath = 0x03,
            AcknowledgeEnable = 0x04,
            AcknowledgeSet = 0x05,
            RunCalibrator = 0x08,
            AcknowledgeCalibrator = 0x09,
            ForceDeepBreaths = 0x0A,
        }

        /// <summary>
        /// Passed as the value of a feature request built by MakeDeviceFeatureRequest.
        /// </summary>
        public enum DeviceFeature : short
        {
            Power = 0x06,
            VoltageMode = 0x07,
        }
        
        /// <summary>
        /// Pack = 1 lays the fields out with no padding, so the struct is marshalled byte for byte
        /// to and from the control transfer in field order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FinePointeRCVectorCalibrationDescriptor
        {
            public byte Size;
            public byte DescriptorType;
                                    
            public FinePointeRCSignalCalibration Flow;
            public FinePointeRCSignalCalibration Pressure;
            public FinePointeRCSignalCalibration BloodPressure;
            public FinePointeRCSignalCalibration ECG;
            public FinePointeRCSignalCalibration MouthPressure;
            public FinePointeRCSignalCalibration InspirationFlow;
            public FinePointeRCSignalCalibration ReservoirPressure;
            public FinePointeRCSignalCalibration InspirationValve;
        }
        
        /// <summary>
        /// Two calibration points plus gain and offset; the array must hold exactly two entries
        /// when marshalled, and QuantizationUnit indexes both.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FinePointeRCSignalCalibration
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
            public FinePointeRCSignalCalibrationPair[] Calibration;
            public ushort Gain;
            public ushort Offset;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FinePointeRCSignalCalibrationPair
        {
            public float Voltage;
            public float Unit;
        }
        
        /// <summary>
        /// Per-input limits, as read by GetSignalSpecification.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FinePointeRCVectorSpecificationDescriptor
        {
            public byte Size;
            public byte DescriptorType;

            public uint SamplePeriod;

            public FinePointeRCSignalSpecification Flow;
            public FinePointeRCSignalSpecification Pressure;
            public FinePointeRCSignalSpecification BloodPressure;
            public FinePointeRCSignalSpecification ECG;
            public FinePointeRCSignalSpecification MouthPressure;
            public FinePointeRCSignalSpecification InspirationFlow;
            public FinePointeRCSignalSpecification ReservoirPressure;
            public FinePointeRCSignalSpecification InspirationValve;
        }
        
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FinePointeRCSignalSpecification
        {
            public float MinimumVoltage;
            public float MaximumVoltage;
            public float QuantizationVoltage;
            public ushort MaximumGain;
            public ushort MaximumOffset;

            /// <summary>
            /// Converts the quantization step from volts into units using the slope between the two
            /// calibration points. Example: points (1 V, 10) and (0 V, 0) give slope 10, so a 0.001
            /// V step becomes 0.01 units. When the two voltages are within 1e-10 of each other, the
            /// step is returned in volts unchanged.
            /// </summary>
            public float QuantizationUnit(FinePointeRCSignalCalibration s)
            {
                float deltaV = s.Calibration[0].Voltage - s.Calibration[1].Voltage;
                if (Math.Abs(deltaV) < 1e-10)
                    return this.QuantizationVoltage;
                else
                    return (s.Calibration[0].Unit - s.Calibration[1].Unit) / deltaV * this.QuantizationVoltage;
            }

        }
        
        /// <summary>
        /// State as read by GetSiteState, using the same enums as a stream record.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FinePointeRCSiteStateDescriptor
        {
            public byte Size;
            public byte Type;

            public ControlState ControlState;
            public AcknowledgeButtonState AcknowledgeButtonState;
            public SignalState SignalState;
        }
        
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FinePointeRCRespirationPumpDescriptor
        {
            public Byte Size;
            public Byte Type;

            public float Rate;
            public float TargetPressure;
            public float TargetVolume;
            public float DIRate;
            public ushort DICount;
            public float DITargetPressure;
            public float DITargetVolume;
            public float Peep;
            public float InspirationHold;
            public float InspirationRatio;
            public InspirationShape InspirationShape;
        }

        public enum InspirationShape : byte
        {
            Parabolic = 0x00,
            Square = 0x01
        }
        
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FinePointeRCNebulizerDescriptor
        {
            public Byte Size;
            public Byte Type;

            public float NebulizerRate;
            public float DoseVolume;
            public float DoseDuration;
        }
        
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PressureAndFlowCalibratorDescriptor
        {
            public Byte Size;
            public Byte Type;

            public float PressureStandard;
            public float VolumeStandard;
            public float TargetMinimumMainFlow;
            public float TargetMaximumMainFlow;
            public float TargetMinimumMainPressure;
            public float TargetMaximumMainPressure;
        }
        
        /// <summary>
        /// Both masks cover the high byte; 0x7f00 leaves out that byte's top bit when reading a
        /// percentage.
        /// </summary>
        public enum FinePointeRCPressureAndFlowCalibratorStatus
        {
            CalibratorInactive = 0,
            CalibratorActive = 1,
            CalibratorComplete = 2,
            Aborted = 3,
            Error = 4,
            ErrorStringIDMask = 0xff00, // MSB = String ID
            PercentCompleteMask = 0x7f00 // Percent Complete
        }

        
        /// <summary>
        /// Pack = 8 aligns the 64-bit and pointer fields on their natural boundaries.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct FinePointeRCOpenStreamIN
        {
            public UInt32 FifoSize;
            public UInt32 Mode;
            public Int64 UserTimeStamp;
            public int SamplePeriod;
            public IntPtr DataAvailable;
        };

        [StructLayout(LayoutKind.Sequential, Pack = 8)]
        public struct FinePointeRCOpenStreamOUT
        {
            public IntPtr pStreamFifo;
            public Int64 KernelTimeStamp;
            public Int64 KernelTimeFreq;
        };


        #region Control transactions

        /// <summary>
        /// A true flag gives 0x4403 and false gives 0x4401; the feature itself goes in the value
        /// field.
        /// </summary>
        private ushort MakeSiteFeatureRequest(bool setClear)
        {
            if (setClear)
                return 0x4403;
            else
                return 0x4401;
        }

        /// <summary>
        /// Same pattern as the site request: true gives 0x4003, false gives 0x4001.
        /// </summary>
        private ushort MakeDeviceFeatureRequest(bool setClear)
        {
            if (setClear)
                return 0x4003;
            else
                return 0x4001;
        }

        public bool SetAcknowledgeEnable(bool enable)
        {
            return base.ControlOut(MakeSiteFeatureRequest(enable), (int)SiteFeature.AcknowledgeEnable, 0);
        }

        /// <summary>
        /// The flag is inverted here, so set = true sends the 0x4401 request, unlike the other
        /// feature setters.
        /// </summary>
        public bool SetAcknowledgeSet(bool set)
        {
            return base.ControlOut(MakeSiteFeatureRequest(!set), (int)SiteFeature.AcknowledgeSet, 0);
        }

        /// <summary>
        /// The message number is truncated to 16 bits; the value 0x2000 matches the type byte that
        /// ToBinary writes.
        /// </summary>
        public bool SetTextMessage(int messageNumber, FinePointeRCTextMessageDescriptor msg)
        {
            return ControlOut(0x4407, 0x20 << 8, (UInt16)messageNumber, msg.ToBinary());
        }

        public bool SetNebulizer(FinePointeRCNebulizerDescriptor desc)
        {
            // These descriptor writes share request 0x4407 and select the descriptor by the type
            // in the high byte of the value; GetNebulizer, GetVentilator and GetCalibrator read
            // the same types with 0xC406.
            return ControlOut(0x4407, 0x18 << 8, 0, desc);
        }

        public bool SetVentilator(FinePointeRCRespirationPumpDescriptor internalVentilator)
        {
            return ControlOut(0x4407, 0x17 << 8, 0, internalVentilator);
        }

        public bool SetCalibrator(PressureAndFlowCalibratorDescriptor desc)
        {
            return ControlOut(0x4407, 0x21 << 8, 0, desc);
        }

        /// <summary>
        /// Only 0 to 15 breaths can be requested: the count is masked to four bits and moved to the
        /// high byte of the third argument. Example: 18 becomes 2, sent as 0x0200.
        /// </summary>
        public bool SetDeepBreaths(int breathCount)
        {
            breathCount = breathCount & 0x0f;
            breathCount <<= 8;
            return ControlOut(MakeSiteFeatureRequest(true), (int)SiteFeature.ForceDeepBreaths, (UInt16)breathCount);
        }

        public bool SetNebulizer(bool on)
        {
            return ControlOut(MakeSiteFeatureRequest(on), (int)SiteFeature.Nebulizer, 0);
        }

        /// <summary>
        /// A failed read gives null rather than an exception.
        /// </summary>
        public FinePointeRCSiteStateDescriptor? GetSiteState()
        {
            Object o = base.ControlIn(0xC406, 0x19 << 8, 0, typeof(FinePointeRCSiteStateDescriptor));
            if (o != null)
                return (FinePointeRCSiteStateDescriptor)o;
            else
                return null;
        }

        /// <summary>
        /// Uses request 0x4507 with type 0x02, the same type that GetSignalCalibration reads with
        /// 0xC506.
        /// </summary>
        public bool SetSignalCalibration(FinePointeRCVectorCalibrationDescriptor desc)
        {
            return ControlOut(0x4507, 0x02 << 8, 0, desc);
        }

        public bool SetVoltageMode(bool on)
        {
            return ControlOut(MakeDeviceFeatureRequest(on), (int)DeviceFeature.VoltageMode, 0);
        }

        public bool SetCalibrator(bool run)
        {
            return ControlOut(MakeSiteFeatureRequest(run), (int)SiteFeature.RunCalibrator, 0);
        }

        public bool SetAcknowledgeCalibrator(bool good)
        {
            return ControlOut(MakeSiteFeatureRequest(good), (int)SiteFeature.AcknowledgeCalibrator, 0);
        }

        public Int16? GetCalibratorStatus()
        {
            // The result packs a state in the low byte and, per the masks, a string ID or a
            // percentage in the high byte. A failed read gives null.
            return (Int16?)ControlIn(0xC400, 0, 0, typeof(Int16));
        }

        /// <summary>
        /// Looks up a string descriptor by index, such as the string ID from the high byte of the
        /// calibrator status.
        /// </summary>
        public String GetError(int statusArgument)
        {
            return base.GetStringDescriptor(statusArgument);
        }

        public FinePointeRCRespirationPumpDescriptor? GetVentilator()
        {
            Object o = base.ControlIn(0xC406, 0x17 << 8, 0, typeof(FinePointeRCRespirationPumpDescriptor));
            if (o != null)
                return (FinePointeRCRespirationPumpDescriptor)o;
            else
                return null;
        }

        public FinePointeRCNebulizerDescriptor? GetNebulizer()
        {
            Object o = base.ControlIn(0xC406, 0x18 << 8, 0, typeof(FinePointeRCNebulizerDescriptor));
            if (o != null)
                return (FinePointeRCNebulizerDescriptor)o;
            else
                return null;
        }

        public PressureAndFlowCalibratorDescriptor? GetCalibrator()
        {
            Object o = base.ControlIn(0xC406, 0x21 << 8, 0, typeof(PressureAndFlowCalibratorDescriptor));
            if (o != null)
                return (PressureAndFlowCalibratorDescriptor)o;
            else
                return null;
        }

        public FinePointeRCVectorCalibrationDescriptor? GetSignalCalibration()
        {
            Object o = base.ControlIn(0xC506, 0x02 << 8, 0, typeof(FinePointeRCVectorCalibrationDescriptor));
            if (o != null)
                return (FinePointeRCVectorCalibrationDescriptor)o;
            else
                return null;
        }

        public FinePointeRCVectorSpecificationDescriptor? GetSignalSpecification()
        {
            Object o = base.ControlIn(0xC506, 0x01 << 8, 0, typeof(FinePointeRCVectorSpecificationDescriptor));
            if (o != null)
                return (FinePointeRCVectorSpecificationDescriptor)o;
            else
                return null;
        }


        #endregion Control transactions

        #region Stream transactions

        /// <summary>
        /// Guards every read and change of pipe, because the service thread reads it while
        /// StartSampling and StopSampling replace it.
        /// </summary>
        private object pipeSyncRoot = new Object();
        private WinUsbDevice.AsyncReadWinUsbPipe pipe = null;
        /// <summary>
        /// Null until the first StartSampling, which sets it from the firmware version for the rest
        /// of this instance's life.
        /// </summary>
        private Boolean? enableSyncID = null;
        /// <summary>
        /// Sync ID waiting to come back in the stream; zero means none is pending.
        /// </summary>
        private Byte currentSyncID = 0x00;
        /// <summary>
        /// Next ID to send; it starts at 0x0a and then cycles through 1 to 15, so it fits the 4-bit
        /// field of a record and is never zero.
        /// </summary>
        private Byte nextSyncID = 0x0a;
        /// <summary>
        /// Decoded Vectors and marker objects in arrival order; Read swaps out the whole list under
        /// messageQueueSyncRoot.
        /// </summary>
        private List<object> messageQueue = new List<object>();
        private Object messageQueueSyncRoot = new Object();

        public Boolean StartSampling(SychronizationTimeSource syncTimeSource)
        {
            // Only one sampling session can run at a time; the caller must call StopSampling
            // first.
            if (this.pipe != null)
                throw new InvalidOperationException();        // Already Sampling

            // Records left from an earlier session are dropped.
            lock (messageQueueSyncRoot)
                messageQueue.Clear();

            if (!this.enableSyncID.HasValue)
            {
                this.enableSyncID = (this.FirmwareVersion > new Version(0, 3, 27, 0));
            }
            this.currentSyncID = 0x00;
            this.nextSyncID = 0x0a;

            // Zero makes the first record of the session set the expected sequence.
            this.nextSequenceNumber = 0x00;
            this.syncTimeSource = syncTimeSource;

            // A tick that is already due makes the first service pass send a sync ID at once.
            this.nextLoopBackTest = Environment.TickCount;

            const int millisecondsPerDataPacket = 20;
            const int bytesPerDataPacket = Vector.ByteSize;

            IntPtr hPipe = base.GetAssociatedInterface(0);

            // Alternate setting 1 carries the stream, and StopSampling returns to setting 0. If
            // the switch fails, no pipe is created and the session does not start.
            if (!WinUsb_SetCurrentAlternateSetting(hPipe, 1))
            {
                return false;
            }

            const int maximumBlocks = 20;
            // The blocks are created once and reused by later sessions; each holds 20 records of
            // 32 bytes, that is 640 bytes.
            if (this.streamBlocks == null)
            {
                this.streamBlocks = new AsyncReadWinUsbPipe.Block[maximumBlocks];
                for (int i = 0; i < this.streamBlocks.Length; i++)
                    this.streamBlocks[i] = new AsyncReadWinUsbPipe.Block(millisecondsPerDataPacket * bytesPerDataPacket);
            }

            // With 20 blocks this is 20 * 20 * 2 = 800, so the floor of 20 applies only if the
            // block count changes.
            uint size = (uint)(millisecondsPerDataPacket * this.streamBlocks.Length * 2);
            if (size < 20)
                size = 20;

            lock (this.pipeSyncRoot)
            {
                // Published under the lock, so the service thread sees either no pipe or a
                // complete one.
                this.pipe = new AsyncReadWinUsbPipe(this, hPipe, 0x01, 0, PipeType.Interrupt, PipePolicy.RawIO, size, this.streamBlocks);
            }

            // Servicing begins only here, after all session state has been reset.
            AddToServiceThread(this);

            return true;
        }
        AsyncReadWinUsbPipe.Block[] streamBlocks = null;

        public void StopSampling()
        {
            // Dropping the pending ID stops a late echo from being matched.
            this.currentSyncID = 0x00;

            WinUsbDevice.AsyncReadWinUsbPipe p = null;

            // The pipe is detached and aborted under the lock, so any later service pass finds no
            // pipe and returns; disposal happens after the lock is released.
            lock (this.pipeSyncRoot)
            {
                p = this.pipe;
                if (p != null)
                    p.Abort();
                this.pipe = null;
            }

            if (p != null)
            {
                p.Dispose();
            }

            IntPtr hPipe = base.GetAssociatedInterface(0);
            // The return value is ignored; the interface is set back to alternate setting 0 even
            // when no pipe was open.
            WinUsbDevice.WinUsb_SetCurrentAlternateSetting(hPipe, 0);
        }

        /// <summary>
        /// Returns the list built so far and installs a new empty one, so the caller owns the
        /// returned items and each item is returned once. When not sampling, it returns an empty
        /// array and leaves the queue untouched.
        /// </summary>
        public IEnumerable<object> Read()
        {
            if (this.pipe == null)
                return new object[0];       // Not sampling

            lock (messageQueueSyncRoot)
            {
                IEnumerable<object> retVal = this.messageQueue;

                this.messageQueue = new List<object>();

                return retVal;
            }
        }

        /// <summary>
        /// When sync IDs are disabled, nothing is sent and true is returned, so OnServiceDriver
        /// still times the attempt and leaves the ID pending for the next record to take.
        /// </summary>
        private Boolean SendSyncID(Byte id)
        {            
                if (this.enableSyncID == true)
                {
                    return ControlOut(0x4099, id, 0);
                }
            
            return true;
        }

        /// <summary>
        /// Gives the pipe's next-block event, or null when no pipe is open.
        /// </summary>
        protected override System.Threading.WaitHandle ServiceWaitHandle
        {
            get
            {
                lock (this.pipeSyncRoot)
                {
                    if (this.pipe == null)
                        return null;
                    else
                        return this.pipe.NextBlockEvent;
                }
            }
        }


        /// <summary>
        /// Each pass runs the sync step first, then takes at most one block from the pipe and
        /// decodes it into the queue.
        /// </summary>
        protected override void OnServiceDriver()
        {
            // Synchronization of the data to the outside world            
            if (this.syncTimeSource != null)
            {
                // Subtracting before comparing keeps the test correct when Environment.TickCount
                // wraps past int.MaxValue.
                if (Environment.TickCount - nextLoopBackTest > 0)
                {
                    nextLoopBackTest = Environment.TickCount + 5000;
                    // Example: with nextSyncID at 0x0f, 0x0f is sent and the next ID wraps to
                    // 0x01.
                    currentSyncID = nextSyncID++;

                    if (this.nextSyncID > 0x0f)
                        this.nextSyncID = 0x01;

                    // The clock is read before and after the send; only the second reading is kept
                    // as the sync time.
                    DateTime t = this.syncTimeSource();
                    if (SendSyncID(currentSyncID))
                    {
                        this.timeSent = syncTimeSource();
                        // A send slower than the tolerance leaves the time too uncertain, so the
                        // ID is dropped and the next try comes in 1 second instead of 5.
                        if (this.timeSent - t > SynchronizationTolerance)
                        {
                            nextLoopBackTest = Environment.TickCount + 1000;
                            Debug.WriteLine("RC Syncback Failed...");
                            this.currentSyncID = 0x00;
                        }
                    }
                    else
                    {
                        // A failed send leaves no ID pending, and the next attempt waits the full
                        // 5 seconds.
                        this.currentSyncID = 0x00;
                    }
                }
            }

            // Service reading the data
            Byte[] data = null;

            lock (this.pipeSyncRoot)
            {
                if (this.pipe == null)
                    return;

                // ReadNext returns null to signal lost data and an empty array when there are no
                // new records.
                data = this.pipe.ReadNext();
            }            

            if (data == null)
            {
                lock (this.messageQueueSyncRoot)
                    this.messageQueue.Add(new DataLostItem(String.Format("FinePointe RC instrument '{0}' queue overflow.", this.InstanceId), null));
            }
            else if (data.Length > 0)
            {
                lock (this.messageQueueSyncRoot)
                {
                    // Past 10000 unread items, the backlog is discarded along with this block,
                    // leaving a single DataLostItem.
                    if (this.messageQueue.Count > 10000)
                    {
                        this.messageQueue.Clear();
                        this.messageQueue.Add(new DataLostItem(String.Format("FinePointe RC instrument '{0}' queue overflow.", this.InstanceId), null));
                    }
                    else
                    {
                        // Each 32-byte slice is one record; the sync check runs before the record
                        // is queued, so the SynchronizeItem sits just ahead of the matching
                        // record.
                        for (int i = 0; i < data.Length; i += Vector.ByteSize)
                        {
                            Vector completeVector = new Vector(data, i, currentSyncID, enableSyncID.GetValueOrDefault(false));
                            if (this.currentSyncID != 0x00)
                            {
                                if (completeVector.SyncID == this.currentSyncID)
                                {
                                    this.currentSyncID = 0x00;
                                    this.messageQueue.Add(new SynchronizeItem(this.timeSent));
                                }
                            }

                            // The first record after a start or after an error sets the expected
                            // sequence.
                            if (this.nextSequenceNumber == 0)
                            {
                                this.nextSequenceNumber = completeVector.Sequence;
                            }
                            else
                            {
                                // On a mismatch, the rest of this block, including this record, is
                                // dropped and sequence tracking restarts. A sync is also forced on
                                // the next pass unless one is already pending.
                                if (this.nextSequenceNumber != completeVector.Sequence)
                                {
                                    //Detect sequence errors here
                                    Debug.WriteLine(String.Format("SequenceError Detected : Expected {0}, Received {1}", this.nextSequenceNumber, completeVector.Sequence));
                                    this.messageQueue.Add(new SequenceError());
                                    this.nextSequenceNumber = 0;
                                    if (this.currentSyncID == 0x00)
                                        this.nextLoopBackTest = Environment.TickCount;      // Run Loopback immediately
                                    break;      // Stop logging the rest of the data
                                }
                            }
                            // The byte wraps from 255 to 0, which is then raised to 1, so after
                            // 255 the expected value is 1.
                            this.nextSequenceNumber++;
                            if (this.nextSequenceNumber < 1)
                                this.nextSequenceNumber = 1;

                            this.messageQueue.Add(completeVector);
                        }
                    }
                }
            }
        }

        #endregion Stream transactions
    }
}
