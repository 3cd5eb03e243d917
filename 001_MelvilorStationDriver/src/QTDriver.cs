/*
 * Drives a USB measurement unit through WinUSB. Vendor control transfers read and write per-lead
 * calibration, nebulizer efficiency and settings, a 4-bit output register and diagnostics.
 * StartSampling picks an interface alternate setting for the requested rate, opens an asynchronous
 * interrupt pipe and registers the driver with the service thread. OnServiceDriver then sends a
 * timed sync ID every few seconds and cuts each received block into 34-byte slots, which become
 * Vector, status, temperature/humidity or data-lost messages in a locked queue. Read hands that
 * queue over in one swap. StopSampling and Dispose detach the pipe under pipeSyncRoot, dispose it
 * outside the lock and return the interface to alternate setting 0.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Melvilor.Station.Driver
{
    public class QTDriver : WinUsbDevice
    {
        /// <summary>
        /// Voltage limits copied into every SignalCalibration that GetCalibration and
        /// LeadCalibration.New build.
        /// </summary>
        public const float MaximumVoltage = 0.010240001f;
        public const float MinimumVoltage = -0.010240001f;

        /// <summary>
        /// Descriptor whose ClassID the main constructor demands, so this driver is only bound to
        /// devices of this type class.
        /// </summary>
        public static readonly WindowsDevice.DeviceType DeviceDescription = new WindowsDevice.DeviceType(
            "{ca24c467-6f4b-413f-a6d6-bd67389eb4b2}", // WinUsb driver
            "0010", // Capabilities
            "QTTime Constant Measurement Apparatus",
            typeof(QTDriver)
            );

        /// <summary>
        /// Throws ArgumentException when typeClass differs from DeviceDescription.ClassID, before
        /// the object can be used.
        /// </summary>
        public QTDriver(string path, string deviceInstanceId, Guid typeClass)
            : base(path, deviceInstanceId, typeClass, 1024)
        {
            if (typeClass != DeviceDescription.ClassID)
                throw new ArgumentException();
        }

        /// <summary>
        /// Convenience overload that supplies the descriptor's own class ID, so the check in the
        /// main constructor always passes.
        /// </summary>
        public QTDriver(string path, string deviceInstanceId)
            : this(path, deviceInstanceId, DeviceDescription.ClassID)
        { }

        #region Ok/Close

        /// <summary>
        /// Releases all resources used by this QT driver object.
        /// </summary>
        /// <param name="disposing">
        /// Indicates whether the called has called this method directly. If 
        /// called from the (implicit) finalizer, the managed resources should 
        /// not be touched since they may already be finalized.
        /// </param>
        protected override void Dispose(bool disposing)
        {
            // Managed cleanup runs only on an explicit dispose: the pipe is a managed object and
            // may already be finalized when this runs from the finalizer.
            if (disposing)
            {
                WinUsbDevice.AsyncReadWinUsbPipe p = null;
                // The pipe is taken and the field cleared under pipeSyncRoot, so the service
                // thread, which reads pipe under the same lock, sees null and stops reading.
                // Disposal happens after the lock is released.
                lock (pipeSyncRoot)
                {
                    p = pipe;
                    pipe = null;
                }

                if (p != null)
                    p.Dispose();
            }

            // Resetting to alternate setting 0 runs in both disposing and finalizer paths. Any
            // exception is only logged, so base.Dispose is still reached.
            try
            {
                IntPtr interfaceHandle = GetAssociatedInterface(0);
                if (interfaceHandle != IntPtr.Zero)
                    WinUsb_SetCurrentAlternateSetting(interfaceHandle,    // Interface Handle
                        0                                                 // Alternate Setting Number
                        );
            }
            catch (Exception exp)
            {
                Debug.WriteLine("Exception during TCDriver.Dispose(): " + exp.Message);
            }

            base.Dispose(disposing);
        }

        public override bool Open()
        {
            return Open(DevicePath);
        }

        public override BootLoaderInterface CreateBootLoaderInterface()
        {
            return new WindowsDevice.BootLoaderInterfaceV200(this, DeviceDescription);
        }

        #endregion

        /// <summary>
        /// Vendor request codes. Each Get value differs from its matching Set value by 0x8000.
        /// NebulizerControl has only a Set form.
        /// </summary>
        private enum Requests : ushort
        {
            SetSyncID = 0x4099,
            GetSyncID = 0xC099,

            GetVoltageMode = 0xC024,
            SetVoltageMode = 0x4024,

            GetSignalCalibration = 0xC423,
            SetSignalCalibration = 0x4423,

            GetNebulizerEfficiency = 0xC431,
            SetNebulizerEfficiency = 0x4431,

            GetNebulizerSettings = 0xC430,
            SetNebulizerSettings = 0x4430,

            NebulizerControl = 0x4432,

            GetBits = 0xC040,
            SetBits = 0x4040
        }

        /// <summary>
        /// The bool is sent as 1 or 0 in the second argument of the transfer, with no data stage.
        /// </summary>
        public bool SetVoltageMode(bool mode)
        {
            return ControlOut((ushort)Requests.SetVoltageMode, 0, Convert.ToUInt16(mode));
        }

        public bool GetVoltageMode()
        {
            // Reads one byte. A failed transfer (null) reads as false, the same as a zero byte, so
            // callers cannot tell failure from mode off.
            byte[] buffer = ControlIn((ushort)Requests.GetVoltageMode, 0, 0, 1);
            return buffer != null && buffer[0] != 0;
        }

        /// <summary>
        /// Two-point calibration: each Pair links a measured voltage to a value in output units. It
        /// also carries the step size and the voltage limits the caller passes in.
        /// </summary>
        public class SignalCalibration
        {
            private Pair[] samples;

            private float quantumVoltage;
            private float maximumVoltage;
            private float minimumVoltage;

            /// <summary>
            /// Argument order is v1, v2, u1, u2, but the pairs are stored as (v1,u1) and (v2,u2).
            /// Samples[0] and Samples[1] are what SetCalibration serializes.
            /// </summary>
            public SignalCalibration(float v1, float v2, float u1, float u2, float quantumVoltage, float maximumVoltage, float minimumVoltage)
            {
                samples = new Pair[]{
                    new Pair(v1, u1), 
                    new Pair(v2, u2)};

                this.minimumVoltage = minimumVoltage;
                this.maximumVoltage = maximumVoltage;
                this.quantumVoltage = quantumVoltage;
            }

            public Pair[] Samples { get { return samples; } }
            public float QuantumVoltage { get { return quantumVoltage; } }
            public float MaximumVoltage { get { return maximumVoltage; } }
            public float MinimumVoltage { get { return minimumVoltage; } }

            public class Pair
            {
                private float voltage;
                private float unit;
                public Pair(float voltage, float unit)
                { this.voltage = voltage; this.unit = unit; }

                public float Voltage { get { return voltage; } }
                public float Unit { get { return unit; } }
            }
        }

        public class LeadCalibration
        {
            private SignalCalibration signal;
            private DateTime calibrationDate;

            public LeadCalibration(SignalCalibration signal, DateTime calDate)
            {
                this.signal = signal;
                this.calibrationDate = calDate;
            }

            public SignalCalibration Signal { get { return signal; } }
            public DateTime CalibrationDate { get { return calibrationDate; } }

            /// <summary>
            /// Takes the points as v1, u1, v2, u2 and reorders them for the SignalCalibration
            /// constructor. The doubles are narrowed to float because the device stores 4-byte
            /// floats.
            /// </summary>
            public static LeadCalibration New(DateTime date, double v1, double u1, double v2, double u2)
            {
                return new LeadCalibration(
                    new SignalCalibration((float)v1, (float)v2, (float)u1, (float)u2,
                        1.2207032e-09f,
                        QTDriver.MaximumVoltage,
                        QTDriver.MinimumVoltage), date);
            }
        }

        /// <summary>
        /// Reads a 26-byte record for one lead. Byte 0 is the length and byte 1 is tag 0x23. Bytes
        /// 2-9 hold a 64-bit date, and four floats at offsets 10, 14, 18 and 22 hold v1, u1, v2 and
        /// u2. A null transfer returns null. A wrong length or tag throws.
        /// </summary>
        public LeadCalibration GetCalibration(int leadIndex)
        {
            byte[] buffer = ControlIn((ushort)Requests.GetSignalCalibration, 0, (ushort)leadIndex, 26);
            if (buffer == null)
                return null;

            // check the length and the response type
            if (buffer[0] != buffer.Length || buffer[1] != 0x23)
                throw new Exception("Unexpected data returned from FinePointe WBP unit");

            // SetCalibration writes DateTime.Ticks. FromBinary reads a value with its top two bits
            // clear as ticks with Kind Unspecified, so the date comes back with the same ticks but
            // no Local/Utc kind.
            DateTime date = DateTime.FromBinary(BitConverter.ToInt64(buffer, 2));

            int index = 10;
            float v1 = BitConverter.ToSingle(buffer, index); index += 4;
            float u1 = BitConverter.ToSingle(buffer, index); index += 4;

            float v2 = BitConverter.ToSingle(buffer, index); index += 4;
            float u2 = BitConverter.ToSingle(buffer, index); index += 4;

            return new LeadCalibration(
                new SignalCalibration(v1, v2, u1, u2,
                    1.2207032e-09f,
                    QTDriver.MaximumVoltage,
                    QTDriver.MinimumVoltage), date);
        }

        /// <summary>
        /// Builds the same 26-byte layout GetCalibration parses and sends it as the data stage for
        /// the given lead. The BitConverter bytes are in host byte order. Samples must hold at
        /// least two pairs or indexing throws.
        /// </summary>
        public bool SetCalibration(int leadIndex, LeadCalibration calibration)
        {
            byte[] dateBytes = BitConverter.GetBytes(calibration.CalibrationDate.Ticks);
            byte[] v1 = BitConverter.GetBytes(calibration.Signal.Samples[0].Voltage);
            byte[] u1 = BitConverter.GetBytes(calibration.Signal.Samples[0].Unit);

            byte[] v2 = BitConverter.GetBytes(calibration.Signal.Samples[1].Voltage);
            byte[] u2 = BitConverter.GetBytes(calibration.Signal.Samples[1].Unit);


            byte[] bytes = new byte[]{
                26, 0x23,

                dateBytes[0], dateBytes[1], dateBytes[2], dateBytes[3],
                dateBytes[4], dateBytes[5], dateBytes[6], dateBytes[7],
     
                v1[0],v1[1],v1[2],v1[3],    
                u1[0],u1[1],u1[2],u1[3],

                v2[0],v2[1],v2[2],v2[3],
                u2[0],u2[1],u2[2],u2[3],
};

            return ControlOut((ushort)Requests.SetSignalCalibration, 0, (ushort)leadIndex, bytes);
        }

        // sample rate related static code...
        public enum SampleRate
        {
            Rate2000Hz,
            Rate1000Hz,
            Rate500Hz,
            Rate200Hz,
            Rate100Hz,
            Rate50Hz,
            Rate20Hz,
            Rate10Hz,
            Rate2Hz
        }

        /// <summary>
        /// Maps each enum member to its frequency in hertz. A value cast from an out-of-range
        /// integer throws.
        /// </summary>
        public static double ToHz(SampleRate rate)
        {
            switch (rate)
            {
                case SampleRate.Rate2000Hz: return 2000.00;
                case SampleRate.Rate1000Hz: return 1000.00;
                case SampleRate.Rate500Hz: return 500.00;
                case SampleRate.Rate200Hz: return 200.00;
                case SampleRate.Rate100Hz: return 100.00;
                case SampleRate.Rate50Hz: return 50.00;
                case SampleRate.Rate20Hz: return 20.00;
                case SampleRate.Rate10Hz: return 10.00;
                case SampleRate.Rate2Hz: return 2.00;
                default: throw new ArgumentException("Unknown Rate on QTDriver");
            }
        }

        /// <summary>
        /// Rate2000Hz uses 5000 ticks because its 0.5 ms period is not a whole millisecond; one
        /// tick is 100 ns. The other cases are whole milliseconds, each the inverse of ToHz.
        /// </summary>
        public static TimeSpan GetPeriod(SampleRate rate)
        {
            switch (rate)
            {
                case SampleRate.Rate2000Hz: return TimeSpan.FromTicks(5000);
                case SampleRate.Rate1000Hz: return TimeSpan.FromMilliseconds(1);
                case SampleRate.Rate500Hz: return TimeSpan.FromMilliseconds(2);
                case SampleRate.Rate200Hz: return TimeSpan.FromMilliseconds(5);
                case SampleRate.Rate100Hz: return TimeSpan.FromMilliseconds(10);
                case SampleRate.Rate50Hz: return TimeSpan.FromMilliseconds(20);
                case SampleRate.Rate20Hz: return TimeSpan.FromMilliseconds(50);
                case SampleRate.Rate10Hz: return TimeSpan.FromMilliseconds(100);
                case SampleRate.Rate2Hz: return TimeSpan.FromMilliseconds(500);
                default: throw new ArgumentException("Unknown Rate.");
            }
        }

        /// <summary>
        /// Maps a period to the fastest rate whose period does not exceed it. For example, 3 ms
        /// gives 500 Hz and 700 ms gives 2 Hz. Periods under 5000 ticks (0.5 ms) throw.
        /// </summary>
        public static SampleRate GetRate(TimeSpan period)
        {
            // Thresholds are tested from the longest period down, so the first match is the
            // fastest rate whose period still fits. For example, 15 ms fails 20 ms and passes 10
            // ms, giving 100 Hz.
            if (period.Ticks >= TimeSpan.FromMilliseconds(500).Ticks)
                return SampleRate.Rate2Hz;

            if (period.Ticks >= TimeSpan.FromMilliseconds(100).Ticks)
                return SampleRate.Rate10Hz;

            if (period.Ticks >= TimeSpan.FromMilliseconds(50).Ticks)
                return SampleRate.Rate20Hz;

            if (period.Ticks >= TimeSpan.FromMilliseconds(20).Ticks)
                return SampleRate.Rate50Hz;

            if (period.Ticks >= TimeSpan.FromMilliseconds(10).Ticks)
                return SampleRate.Rate100Hz;

            if (period.Ticks >= TimeSpan.FromMilliseconds(5).Ticks)
                return SampleRate.Rate200Hz;

            if (period.Ticks >= TimeSpan.FromMilliseconds(2).Ticks)
                return SampleRate.Rate500Hz;

            if (period.Ticks >= TimeSpan.FromMilliseconds(1).Ticks)
                return SampleRate.Rate1000Hz;

            if (period.Ticks >= TimeSpan.FromTicks(5000).Ticks)
                return SampleRate.Rate2000Hz;
            throw new ArgumentException("Unknown Period.");
        }


        #region Sample Processing Control and TimeSource

        /// <summary>
        /// Base of every item that Read returns. A slot's first byte decides the subclass in
        /// OnServiceDriver. Synchronize and SequenceError are made by the driver itself, not parsed
        /// from the device.
        /// </summary>
        public abstract class StreamMessage
        {
            protected StreamMessage() { }

            /// <summary>
            /// One sample of eight float leads as received: sequence byte, sync-ID byte, then 8 × 4
            /// bytes, 34 bytes in all, which is ByteSize.
            /// </summary>
            public class Vector : StreamMessage
            {
                private byte sequence;
                private byte syncID;

                private float[] lead;

                /// <summary>
                /// Builds a vector from values already held, with sequence and sync ID both 0.
                /// </summary>
                public Vector(float[] lead)
                {
                    this.lead = lead;
                    this.sequence = 0;
                    this.syncID = 0;
                }

                public Vector(byte[] bufferData, int offset)
                {
                    // Only checked in debug builds. A short buffer in release makes BitConverter
                    // throw instead.
                    Debug.Assert(bufferData.Length >= ByteSize + offset);

                    sequence = bufferData[offset++];
                    syncID = bufferData[offset++];

                    lead = new float[8];
                    for (int i = 0; i < lead.Length; i++)
                    {
                        lead[i] = BitConverter.ToSingle(bufferData, offset);
                        offset += 4;
                    }
                }

                public Vector(byte[] bufferData)
                    : this(bufferData, 0)
                { }

                public float[] Lead { get { return lead; } }
                public byte Sequence { get { return sequence; } }
                public byte SyncID { get { return syncID; } }

                /// <summary>
                /// Replaces the lead array reference, leaving sequence and sync ID as received.
                /// </summary>
                public void ChangeSignals(float[] lead)
                {
                    this.lead = lead;
                }
            }

            /// <summary>
            /// Temperature/humidity record: after two header bytes come four temperature floats and
            /// four humidity floats, 34 bytes in total, which is exactly one slot.
            /// </summary>
            public class TnHRecord : StreamMessage
            {
                public const byte MessageType = 0x0d;

                private float[] temperature;
                private float[] humidity;

                public TnHRecord(byte[] bufferData, int offset)
                {
                    // The first two slot bytes are header. The float data starts at slot offset 2.
                    offset += 2; // Skip Length and MessageType;

                    temperature = new float[4];
                    humidity = new float[4];

                    for (int i = 0; i < temperature.Length; i++)
                    {
                        temperature[i] = BitConverter.ToSingle(bufferData, offset);
                        offset += 4;
                    }

                    for (int i = 0; i < humidity.Length; i++)
                    {
                        humidity[i] = BitConverter.ToSingle(bufferData, offset);
                        offset += 4;
                    }
                }

                public TnHRecord(float[] temp, float[] humid)
                {
                    temperature = temp;
                    humidity = humid;
                }

                public float[] Temperature { get { return temperature; } }
                public float[] Humidity { get { return humidity; } }

                public void ChangeSignals(float[] temp, float[] humid)
                {
                    temperature = temp;
                    humidity = humid;
                }
            }

            /// <summary>
            /// Status record holding one pressure float and four on/off flags taken from bits 0-3
            /// of the byte that follows it.
            /// </summary>
            public class StatusRecord : StreamMessage
            {
                public const byte MessageType = 0x0c;

                private float patm;
                private bool[] isNebulizerOn;

                public StatusRecord(byte[] bufferData, int offset)
                {
                    offset += 2; // Skip Length and MessageType;

                    patm = BitConverter.ToSingle(bufferData, offset);
                    offset += 4;

                    isNebulizerOn = new bool[4];
                    // Bit n of the flag byte maps to isNebulizerOn[n]. For example, 0x05 gives
                    // channels 0 and 2 on and 1 and 3 off.
                    isNebulizerOn[0] = (bufferData[offset] & 0x01) != 0;
                    isNebulizerOn[1] = (bufferData[offset] & 0x02) != 0;
                    isNebulizerOn[2] = (bufferData[offset] & 0x04) != 0;
                    isNebulizerOn[3] = (bufferData[offset] & 0x08) != 0;
                }

                /// <summary>
                /// A record built in code reports all four flags as on. ChangeSignals later
                /// replaces only the pressure.
                /// </summary>
                public StatusRecord(float patm)
                {
                    this.patm = patm;
                    this.isNebulizerOn = new bool[4];

                    isNebulizerOn[0] = true;
                    isNebulizerOn[1] = true;
                    isNebulizerOn[2] = true;
                    isNebulizerOn[3] = true;
                }

                public float Patm { get { return patm; } }
                public bool[] IsNebulizerOn { get { return isNebulizerOn; } }

                public void ChangeSignals(float patm)
                {
                    this.patm = patm;
                }
            }

            /// <summary>
            /// Reports lost data. Parsed from the device, it holds a 16-bit count of missing
            /// samples. Made by the driver, it holds a text and an optional exception.
            /// </summary>
            public class DataLostItem : StreamMessage
            {
                public const byte MessageType = 0x0e;

                private string message;
                private Exception exception;

                public DataLostItem(byte[] bufferData, int offset)
                {
                    offset += 2; // Skip length and DataLostItem

                    // The count is the 2-byte value right after the header. For example, bytes
                    // 0x03 0x00 read on a little-endian host give "Lost vectors: 3".
                    ushort missingSamples = BitConverter.ToUInt16(bufferData, offset);
                    message = string.Format("Lost vectors: {0}", missingSamples);
                    exception = null;
                }

                public DataLostItem(string message, Exception e)
                {
                    this.message = message;
                    this.exception = e;
                }

                public string Message { get { return message; } }
                public Exception Exception { get { return exception; } }
            }

            /// <summary>
            /// Queued just before the vector whose sync ID matched the last one sent. Time is the
            /// host clock reading taken right after that sync ID was sent.
            /// </summary>
            public class Synchronize : StreamMessage
            {
                DateTime time;

                public Synchronize(DateTime time)
                {
                    this.time = time;
                }

                public DateTime Time { get { return time; } }
            }

            /// <summary>
            /// Queued by TestSequenceNumber when a vector's sequence byte is not the one expected.
            /// </summary>
            public class SequenceError : StreamMessage
            {
                public SequenceError() { }
            }

            /// <summary>
            /// Slot size in bytes. Stream blocks are sized in multiples of it and OnServiceDriver
            /// steps through each block by it.
            /// </summary>
            public const int ByteSize = 34;
        }

        public enum Diagnostic
        {
            QueueSize = 0,
            NackIn = 1,
            NackOut = 2
        }

        /// <summary>
        /// The ID goes in the second argument of the transfer, with no data stage. OnServiceDriver
        /// later looks for it in the SyncID byte of incoming vectors.
        /// </summary>
        private bool SendSyncID(byte id)
        {
            return ControlOut((ushort)Requests.SetSyncID, id, 0);
        }

        public byte ReadBits()
        {
            byte[] buffer = ControlIn((ushort)Requests.GetBits, 0, 0, 1);
            if (buffer == null || buffer.Length != 1)
                throw new InvalidOperationException("Unexpected response from the QT hardware.");

            // Only the low four bits of the reply are returned. For example, 0xA7 gives 0x07.
            return (byte)(buffer[0] & 0x0f);
        }

        public bool WriteBits(byte bits)
        {
            return this.ControlOut((ushort)Requests.SetBits, bits, 0);
        }

        public float GetNebulizerEfficiency(int channel)
        {
            byte[] buffer = ControlIn((ushort)Requests.GetNebulizerEfficiency, 0, (ushort)channel, 6);
            // The reply must be 6 bytes, with byte 0 equal to the length and byte 1 equal to 0x26.
            // The float starts at offset 2. Anything else, or a null reply, throws rather than
            // returning a default.
            if (buffer == null || buffer.Length != buffer[0] || buffer[1] != 0x26)
            {
                throw new InvalidOperationException("Unexpected response from the QT hardware.");
            }

            return BitConverter.ToSingle(buffer, 2);
        }

        public bool SetNebulizerEfficiency(int channel, float efficiencymlPerMin)
        {
            byte[] efficiency = BitConverter.GetBytes(efficiencymlPerMin);
            // Same 6-byte layout the getter checks: length, tag 0x26, then the float in host byte
            // order.
            byte[] bytes = new byte[] { 
                6, 0x26, 
                efficiency[0], efficiency[1], efficiency[2], efficiency[3]
            };

            return ControlOut((ushort)Requests.SetNebulizerEfficiency, 0, (ushort)channel, bytes);
        }

        public void GetNebulizerSettings(int channel, out float volumeml, out float durationMins)
        {
            byte[] buffer = ControlIn((ushort)Requests.GetNebulizerSettings, 0, (ushort)channel, 10);
            // Stricter than the efficiency check: the reply must be exactly 10 bytes, and its
            // first byte must also be 10. Volume is the float at offset 2 and duration the float
            // at offset 6.
            if (buffer == null || buffer.Length != 10 || buffer[0] != 10 || buffer[1] != 0x25)
            {
                throw new InvalidOperationException("Unexpected response from the QT hardware.");
            }

            volumeml = BitConverter.ToSingle(buffer, 2);
            durationMins = BitConverter.ToSingle(buffer, 6);
        }

        public bool SetNebulizerSettings(int channel, float volumeml, float durationMins)
        {
            byte[] volume = BitConverter.GetBytes(volumeml);
            byte[] duration = BitConverter.GetBytes(durationMins);
            // Mirrors the getter's 10-byte layout: length 10, tag 0x25, volume float, duration
            // float.
            byte[] bytes = new byte[] { 
                10, 0x25, 
                volume[0], volume[1], volume[2], volume[3],
                duration[0], duration[1], duration[2], duration[3]
            };

            return ControlOut((ushort)Requests.SetNebulizerSettings, 0, (ushort)channel, bytes);
        }

        /// <summary>
        /// The three control calls differ only in the second argument, 2, 1 or 0, sent with the
        /// channel as the third argument.
        /// </summary>
        public bool NebulizerStart(int channel)
        {
            return ControlOut((ushort)Requests.NebulizerControl, 2, (ushort)channel);
        }
        public bool NebulizerOn(int channel)
        {
            return ControlOut((ushort)Requests.NebulizerControl, 1, (ushort)channel);
        }
        public bool NebulizerOff(int channel)
        {
            return ControlOut((ushort)Requests.NebulizerControl, 0, (ushort)channel);
        }

        /// <summary>
        /// Clock used to stamp sync messages. It is called twice around each SendSyncID to bound
        /// how long the send took.
        /// </summary>
        public delegate DateTime SychronizationTimeSource();
        static readonly TimeSpan SynchronizationTolerance = new TimeSpan(10000); /* 1 ms */

        /// <summary>
        /// Guards pipe between the caller's thread (Start/Stop/Dispose) and the service thread
        /// (ServiceWaitHandle, OnServiceDriver).
        /// </summary>
        object pipeSyncRoot = new object();
        WinUsbDevice.AsyncReadWinUsbPipe pipe = null;
        /// <summary>
        /// Host time right after the last successful SendSyncID. It becomes the Time of the next
        /// Synchronize message.
        /// </summary>
        DateTime timeSent = new DateTime();

        SychronizationTimeSource syncTimeSource;
        /// <summary>
        /// Environment.TickCount value, in milliseconds, after which the next sync ID is sent.
        /// </summary>
        int nextLoopBackTest;
        /// <summary>
        /// Sync ID awaited in incoming vectors. 0 means nothing is awaited: a send failed, was too
        /// slow, or its echo has already been seen.
        /// </summary>
        byte currentSyncID = 0;
        /// <summary>
        /// Next ID to send. It cycles 10, 11, … 100 and back to 10, so it is never 0.
        /// </summary>
        byte nextSyncID = 10;
        /// <summary>
        /// Expected sequence byte of the next vector. 0 means unknown, and the next vector's value
        /// is adopted.
        /// </summary>
        byte nextSequenceNumber = 0;

        // User messages are stored in the the messageQueue object.
        List<StreamMessage> messageQueue = new List<StreamMessage>();
        object messageQueueSyncRoot = new object();

        /// <summary>
        /// Four reusable receive buffers handed to the pipe. They are sized on the first
        /// StartSampling after creation and dropped by StopSampling so the next session resizes
        /// them.
        /// </summary>
        WinUsbDevice.AsyncReadWinUsbPipe.Block[] streamBlocks = null;

        /// <summary>
        /// Returns false without opening anything if the rate has no alternate setting for the bus
        /// speed or the setting cannot be selected. Throws if a pipe is already open. Starting also
        /// resets the sync and sequence state.
        /// </summary>
        public bool StartSampling(SychronizationTimeSource syncTimeSource, SampleRate rate)
        {
            if (pipe != null)
                throw new InvalidOperationException();

            // Records left from an earlier session are dropped.
            lock (messageQueueSyncRoot)
                messageQueue.Clear();

            // Default used only as an initial value. Every accepted rate below overwrites it.
            int vectorsPerBlock = 8;
            this.syncTimeSource = syncTimeSource;
            this.currentSyncID = 0;
            this.nextSyncID = 10;
            this.nextLoopBackTest = Environment.TickCount;
            this.nextSequenceNumber = 0;

            IntPtr interfaceHandle = GetAssociatedInterface(0);

            byte alternateSetting = 0;
            int uSecsBetweenBlocks = 0;

            // High speed offers settings 1-8 for 2000 Hz down to 10 Hz. Other speeds offer
            // settings 1-6 for 500 Hz down to 10 Hz. Rates outside these lists return false.
            if (QueryDeviceSpeed() == Speed.High)
            {
                switch (rate)
                {
                    case SampleRate.Rate2000Hz:
                        alternateSetting = 1;
                        uSecsBetweenBlocks = 500;
                        vectorsPerBlock = 10;
                        break;
                    case SampleRate.Rate1000Hz:
                        alternateSetting = 2;
                        vectorsPerBlock = 10;
                        uSecsBetweenBlocks = 1000;
                        break;
                    case SampleRate.Rate500Hz:
                        alternateSetting = 3;
                        uSecsBetweenBlocks = 2000;
                        vectorsPerBlock = 10;
                        break;
                    case SampleRate.Rate200Hz:
                        alternateSetting = 4;
                        uSecsBetweenBlocks = 5000;
                        vectorsPerBlock = 4;
                        break;
                    case SampleRate.Rate100Hz:
                        alternateSetting = 5;
                        uSecsBetweenBlocks = 10000;
                        vectorsPerBlock = 2;
                        break;
                    case SampleRate.Rate50Hz:
                        alternateSetting = 6;
                        uSecsBetweenBlocks = 20000;
                        vectorsPerBlock = 2;
                        break;
                    case SampleRate.Rate20Hz:
                        alternateSetting = 7;
                        uSecsBetweenBlocks = 50000;
                        vectorsPerBlock = 2;
                        break;
                    case SampleRate.Rate10Hz:
                        alternateSetting = 8;
                        uSecsBetweenBlocks = 100000;
                        vectorsPerBlock = 2;
                        break;
                    // On high speed, 2 Hz has no setting either.
                    default:
                        return false;
                }
            }
            else
            {
                switch (rate)
                {
                    case SampleRate.Rate500Hz:
                        alternateSetting = 1;
                        uSecsBetweenBlocks = 2000;
                        vectorsPerBlock = 10;
                        break;
                    case SampleRate.Rate200Hz:
                        alternateSetting = 2;
                        uSecsBetweenBlocks = 5000;
                        vectorsPerBlock = 4;
                        break;
                    case SampleRate.Rate100Hz:
                        alternateSetting = 3;
                        uSecsBetweenBlocks = 10000;
                        vectorsPerBlock = 2;
                        break;
                    case SampleRate.Rate50Hz:
                        alternateSetting = 4;
                        uSecsBetweenBlocks = 20000;
                        vectorsPerBlock = 2;
                        break;
                    case SampleRate.Rate20Hz:
                        alternateSetting = 5;
                        uSecsBetweenBlocks = 50000;
                        vectorsPerBlock = 2;
                        break;
                    case SampleRate.Rate10Hz:
                        alternateSetting = 6;
                        uSecsBetweenBlocks = 100000;
                        vectorsPerBlock = 2;
                        break;
                    default:
                        return false;
                }
            }

            if (!WinUsb_SetCurrentAlternateSetting(interfaceHandle, alternateSetting))
            {
                return false;
            }

            // Existing blocks are reused as they are, so their size comes from the vectorsPerBlock
            // of the session that created them.
            if (streamBlocks == null)
            {
                streamBlocks = new WinUsbDevice.AsyncReadWinUsbPipe.Block[4];
                for (int i = 0; i < streamBlocks.Length; i++)
                    streamBlocks[i] = new WinUsbDevice.AsyncReadWinUsbPipe.Block(vectorsPerBlock * StreamMessage.ByteSize);
            }

            uint timeout;

            // Computes roughly twice the time to fill all four blocks, in thousandths of
            // uSecsBetweenBlocks units, with a floor of 20. For example, 200 Hz gives
            // 4×4×2×5000/1000 = 160, high-speed 2000 Hz gives 10×4×2×500/1000 = 40, and 10 Hz
            // gives 1600.
            timeout = (uint)((vectorsPerBlock * streamBlocks.Length * 2 * uSecsBetweenBlocks) / 1000);
            if (timeout < 20)
                timeout = 20;

            // The pipe is published under the lock so the service thread never sees a half-set
            // field. The driver is added to the service thread only after this.
            lock (pipeSyncRoot)
            {
                pipe = new WinUsbDevice.AsyncReadWinUsbPipe(this,
                    interfaceHandle,
                    alternateSetting,
                    0,
                    PipeType.Interrupt,
                    PipePolicy.RawIO,
                    timeout,
                    streamBlocks
                    );
            }

            WinUsbDevice.AddToServiceThread(this);
            return true;
        }

        /// <summary>
        /// Aborts the pipe while holding the lock, so a concurrent OnServiceDriver either reads
        /// before the abort or finds pipe null. Disposal happens outside the lock. The interface
        /// then returns to alternate setting 0. Messages already queued are not cleared here;
        /// StartSampling clears them.
        /// </summary>
        public void StopSampling()
        {
            WinUsbDevice.AsyncReadWinUsbPipe p = null;
            lock (pipeSyncRoot)
            {
                p = pipe;
                if (p != null)
                {
                    p.Abort();
                }

                pipe = null;
            }

            if (p != null)
                p.Dispose();

            streamBlocks = null;

            IntPtr interfaceHandle = GetAssociatedInterface(0);
            WinUsb_SetCurrentAlternateSetting(interfaceHandle,    // Interface Handle
                0                                                 // Alternate Setting Number
                );
        }

        /// <summary>
        /// Hands the whole queue to the caller and installs a fresh list under the lock. The
        /// returned list is no longer touched by the service thread. While no pipe is open, it
        /// returns an empty array and leaves any queued items in place.
        /// </summary>
        public IEnumerable<StreamMessage> Read()
        {
            if (pipe == null)
                return new StreamMessage[0];

            lock (messageQueueSyncRoot)
            {
                List<StreamMessage> temp = messageQueue;
                messageQueue = new List<StreamMessage>();

                return temp;
            }
        }

        /// <summary>
        /// Wait handle for the base class's service loop: the pipe's NextBlockEvent while sampling,
        /// or null once the pipe is gone.
        /// </summary>
        protected override System.Threading.WaitHandle ServiceWaitHandle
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
        /// Runs on the service thread. It first does the timed sync-ID exchange when a time source
        /// is set, then reads one block from the pipe and turns each 34-byte slot into a queued
        /// message.
        /// </summary>
        protected override void OnServiceDriver()
        {

            // if there is a syntime source
            if (syncTimeSource != null)
            {
                // The subtraction compares TickCount values in a way that still works after
                // TickCount wraps past int.MaxValue. A send happens at most every 5 s while the
                // exchange keeps succeeding.
                if (Environment.TickCount - nextLoopBackTest > 0)
                {
                    nextLoopBackTest = Environment.TickCount + 5000;
                    currentSyncID = nextSyncID;
                    // give ourselves room to grow by using 10-100 as id's;
                    nextSyncID++;
                    if (nextSyncID > 100)
                        nextSyncID = 10;

                    // Reads the clock before and after the send. If the send took more than
                    // SynchronizationTolerance (1 ms), the ID is dropped and a retry is scheduled
                    // in 1 s instead of 5 s, so no Synchronize is issued with an uncertain
                    // timestamp.
                    DateTime sent = syncTimeSource();
                    if (SendSyncID(currentSyncID))
                    {
                        timeSent = syncTimeSource();
                        if (timeSent - sent > SynchronizationTolerance)
                        {
                            nextLoopBackTest = Environment.TickCount + 1000;
                            currentSyncID = 0;
                        }
                    }
                    else
                    {
                        currentSyncID = 0;
                    }
                }
            }

            // The pipe is read under the lock so StopSampling cannot dispose it mid-read. A null
            // or empty block means nothing arrived and the call ends.
            byte[] bufferData = null;
            lock (pipeSyncRoot)
            {
                if (pipe == null)
                    return;

                bufferData = pipe.ReadNext();
            }

            if (bufferData == null)
                return;
            if (bufferData.Length == 0)
                return;

            lock (messageQueueSyncRoot)
            {
                // With more than 10000 unread items, everything is discarded, including this
                // block. A single DataLostItem is left so the reader learns data was lost.
                if (messageQueue.Count > 10000)
                {
                    messageQueue.Clear();
                    messageQueue.Add(new StreamMessage.DataLostItem(
                        string.Format("QT instrument '{0}' queue overflow.", this.InstanceId),
                        null
                        ));

                    return;
                }

                // Each slot's first byte selects the record type: 0x0e, 0x0d and 0x0c are records,
                // and any other value is parsed as a Vector whose first byte is its sequence
                // number.
                for (int i = 0; i < bufferData.Length; i += StreamMessage.ByteSize)
                {
                    StreamMessage message = null;

                    switch (bufferData[i])
                    {
                        case 0x0e:
                            {
                                message = new StreamMessage.DataLostItem(bufferData, i);
                                break;
                            }
                        case 0x0d:
                            {
                                message = new StreamMessage.TnHRecord(bufferData, i);
                                break;
                            }
                        case 0x0c:
                            {

                                message = new StreamMessage.StatusRecord(bufferData, i);
                                break;
                            }
                        default:
                            {
                                StreamMessage.Vector v = new StreamMessage.Vector(bufferData, i);
                                message = v;

                                // Sync is checked before the vector is queued, so a Synchronize
                                // message lands just ahead of the vector that carried the matching
                                // ID.
                                TestSynchronize(v.SyncID);
                                TestSequenceNumber(v.Sequence);
                                break;
                            }
                    }

                    messageQueue.Add(message);
                }
            }
        }

        /// <summary>
        /// Consumes the awaited ID on its first echo. Setting currentSyncID to 0 makes later
        /// vectors with the same ID produce no second Synchronize.
        /// </summary>
        private void TestSynchronize(byte syncId)
        {
            if (currentSyncID != 0 && syncId == currentSyncID)
            {
                currentSyncID = 0;
                messageQueue.Add(new StreamMessage.Synchronize(timeSent));
            }
        }

        /// <summary>
        /// Tracks the expected sequence byte. A mismatch queues a SequenceError and resets to 0, so
        /// the next vector is adopted as the new base. For example, expecting 0x20 and getting 0x22
        /// gives an error, and a following 0x23 sets the expectation to 0x24.
        /// </summary>
        private void TestSequenceNumber(byte sequence)
        {
            if (nextSequenceNumber == 0)
            {
                nextSequenceNumber = sequence;
            }
            else if (nextSequenceNumber != sequence)
            {
                Debug.WriteLine(string.Format("SequenceError Detected : {0}, {1}", nextSequenceNumber, sequence));
                messageQueue.Add(new StreamMessage.SequenceError());
                nextSequenceNumber = 0;
                return;
            }

            // After 0xFF the byte wraps to 0 and is bumped to 0x10. Expected values therefore stay
            // in 0x10-0xFF, above the record type bytes 0x0c-0x0e and never equal to the 0
            // "unknown" marker.
            nextSequenceNumber++;
            if (nextSequenceNumber < 0x10)
                nextSequenceNumber = 0x10;
        }

        /// <summary>
        /// Returns null for a failed transfer or an unknown selector. QueueSize and NackIn read one
        /// byte with index 0 or 1. NackOut sends a fixed data stage and returns 1 if the transfer
        /// succeeded.
        /// </summary>
        public byte? GetDiagnostic(Diagnostic value)
        {
            byte[] rb;
            switch (value)
            {
                case Diagnostic.QueueSize:
                    rb = this.ControlIn(0xc09a, 0, 0, 1);
                    if (rb == null)
                        return null;
                    // A reply of the wrong length is logged together with the last Win32 error
                    // message and returns null rather than a byte.
                    if (rb.Length != 1)
                    {
                        Debug.WriteLine(string.Format(
                            "Last Error: {0}",
                            new System.ComponentModel.Win32Exception().Message));

                        return null;
                    }

                    return rb[0];
                case Diagnostic.NackIn:
                    rb = this.ControlIn(0xc09a, 0, 1, 1);
                    if (rb == null)
                        return null;

                    return rb[0];
                case Diagnostic.NackOut:
                    if (this.ControlOut(0x409a, 0, 1, new byte[] { 0x49, 0x03, 0x02, 0x06, 0x02, 0x04 }))
                        return 1;
                    return null;
                default:
                    return null;
            }
        }
        #endregion
    }
}
