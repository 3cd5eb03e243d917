using System;
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Melvilor.Station.Driver;

namespace Melvilor.Station.Driver
{
    /// <summary>
    /// Controller for the FinePointe Wireless Telemetry Unit.
    /// </summary>
    public class TRInterfaceDriver
        : WinUsbDevice
    {
        /// <summary>
        /// Signal Maximum number of plates
        /// </summary>
        private const int MaximumPlates = 4;

        /// <summary>
        /// Gets the device type for the TRInterfaceDriver
        /// 
        /// Class GUID : {CA24C467-6F4B-413f-A6D6-BD67389EB4b2}
        /// </summary>
        public static readonly WindowsDevice.DeviceType DeviceDescription =
            new WindowsDevice.DeviceType(
                "{ca24c467-6f4b-413f-a6d6-bd67389eb4b2}",
                "000B",
                "Telemetry Research Interface",
                typeof(TRInterfaceDriver)
                );


        /// <summary>
        /// Requests are identified by a Setup Packet which is a specific unmanaged structure 
        /// </summary>
        private enum Requests : ushort
        {
            // Non Standard requests

            SetSyncIDRequest = 0x4099,

            SetSampleRates = 0x4020,

            GetSystemInformation = 0xC044,

            SetSystemInformation = 0x4044,
        }

        /// <summary>
        /// Defines the general content sample rates for a TRDevice
        /// </summary>
        public enum ChannelRate
        {
            /// <summary>
            /// 2 kHz operation. (Default)
            /// </summary>
            Hz2000,

            /// <summary>
            /// 1 kHz operation.
            /// </summary>
            Hz1000,

            /// <summary>
            /// 500 Hz operation.
            /// </summary>
            Hz500,

            /// <summary>
            /// 200 Hz operation.
            /// </summary>
            Hz200,

            /// <summary>
            /// 100 Hz operation.
            /// </summary>
            Hz100,

            /// <summary>
            /// 50 Hz operation.
            /// </summary>
            Hz50,

            /// <summary>
            /// 20 Hz operation.
            /// </summary>
            Hz20,

            /// <summary>
            /// 10 Hz operation.
            /// </summary>
            Hz10,

            /// <summary>
            /// No operation (No active sampling will occur on this channel).
            /// </summary>
            Hz0,
        }

        /// <summary>
        /// Gets the actual sample rate in Hertz for a specified ChannelRate.
        /// </summary>
        /// <param name="rate"></param>
        public static double ToHz(ChannelRate rate)
        {
            switch (rate)
            {
                case ChannelRate.Hz0:
                    return 0.0;
                case ChannelRate.Hz10:
                    return 10.0;
                case ChannelRate.Hz100:
                    return 100.0;
                case ChannelRate.Hz1000:
                    return 1000.0;
                case ChannelRate.Hz20:
                    return 20.0;
                case ChannelRate.Hz200:
                    return 200.0;
                case ChannelRate.Hz2000:
                    return 2000.0;
                case ChannelRate.Hz50:
                    return 50.0;
                case ChannelRate.Hz500:
                    return 500.0;
            }

            // Values outside the defined ChannelRate members throw.
            throw new ArgumentOutOfRangeException();
        }

        /// <summary>
        /// Represents a message from the FinePointe.
        /// </summary>
        public abstract class StreamMessage
        {
            /// <summary>
            /// Size of a packet going from FinePointe to system.
            /// </summary>
            public const int ByteSize = 0x12; // 18

            /// <summary>
            /// Message representing the current status of the FinePointe unit such as the barometric pressure.
            /// </summary>
            public class Status
                : StreamMessage
            {
                /// <summary>
                /// Stream message type sent from the FinePointe.
                /// </summary>
                public const byte MessageType = 2;

                /// <summary>
                /// Local stored value for <see cref="BarometricPressure"/>.
                /// </summary>
                private float barometricPressure;

                /// <summary>
                /// Initializes a new instance of the <see cref="Status"/> class.
                /// </summary>
                /// <param name="bufferData">The buffer data.</param>
                /// <param name="offset">The offset.</param>
                public Status(byte[] bufferData, int offset)
                {
                    // move past the message type
                    offset += 2;
                    // The pressure float starts two bytes into the message, right after the type
                    // byte and the following byte.
                    barometricPressure = BitConverter.ToSingle(bufferData, offset); offset += 4;
                }

                /// <summary>
                /// Initializes a new instance of the <see cref="Status"/> class.
                /// </summary>
                /// <param name="barometricPressure">The barometric pressure.</param>
                public Status(float barometricPressure)
                {
                    this.barometricPressure = barometricPressure;
                }

                /// <summary>
                /// Gets a value indicating the current BarometricPressure reading.
                /// </summary>
                public float BarometricPressure
                {
                    get { return barometricPressure; }
                }
            }

            /// <summary>
            /// Stream message representing a dump of the content of the bi-directional FinePointe telemetry.
            /// </summary>
            /// <remarks>
            /// Each <see cref="ChannelData"/> message can each contain a maximum
            /// of 4 plates signal from one of the three recievers connected to
            /// a unit.
            /// </remarks>
            public class ChannelData
                : StreamMessage
            {
                /// <summary>
                /// Local stored value for <see cref="Plates"/>.
                /// </summary>
                private float[] voltage;

                /// <summary>
                /// Local stored value for <see cref="Sequence"/>.
                /// </summary>
                private byte sequence;

                /// <summary>
                /// Local stored value for <see cref="SyncID"/>.
                /// </summary>
                private byte syncID;

                /// <summary>
                /// Local storage for <see cref="Channel"/>
                /// </summary>
                private byte channel;

                /// <summary>
                /// Determines if a message buffer is the start of a packet.
                /// </summary>
                /// <param name="firstByte">The first byte.</param>
                /// <returns></returns>
                public static bool IsMessageType(byte firstByte)
                {
                    // A top-two-bits value of 10 marks channel data. The same byte holds the
                    // receiver in bits 4-5 and the sequence in bits 0-3. For example, 0x93 gives
                    // receiver 1, sequence 3.
                    return (firstByte & 192) == 128;
                }

                /// <summary>
                /// Initializes a new instance of the <see cref="ChannelData" /> class.
                /// </summary>
                /// <param name="channel">The channel.</param>
                /// <param name="voltage">The plates.</param>
                public ChannelData(byte channel, float[] voltage)
                {
                    this.voltage = voltage;
                    this.sequence = 0;
                    this.syncID = 0;
                    this.channel = channel;
                }

                /// <summary>
                /// Initializes a new instance of the <see cref="ChannelData"/> class.
                /// </summary>
                /// <param name="bufferData">The buffer data.</param>
                /// <param name="offset">The offset.</param>
                public ChannelData(byte[] bufferData, int offset)
                {
                    // This check only runs in debug builds. A short buffer in a release build
                    // throws from BitConverter instead.
                    Debug.Assert(bufferData.Length >= ByteSize + offset);
                    // Every channel message always carries four plates, whatever rates are active.
                    voltage = new float[MaximumPlates];

                    // Pull out the Sequence number(4 bits).
                    this.sequence = (byte)(bufferData[offset] & 0x0f);
                    // Pull out the receiver (2 bits).
                    this.channel = (byte)((bufferData[offset] & 0x30) >> 4);
                    offset += 1;

                    // Pull out the Sync  ID
                    this.syncID = bufferData[offset++];

                    // Extract each plates signal level.
                    for (int i = 0; i < MaximumPlates; i++)
                    {
                        voltage[i] = BitConverter.ToSingle(bufferData, offset);
                        offset += 4;
                    }
                }

                /// <summary>
                /// Initializes a new instance of the <see cref="ChannelData"/> class.
                /// </summary>
                /// <param name="bufferData">The buffer data.</param>
                public ChannelData(byte[] bufferData)
                    : this(bufferData, 0)
                {
                }

                /// <summary>
                /// Gets the read voltage for each plate.
                /// </summary>
                /// <value>The voltages.</value>
                public float[] Plates
                {
                    get { return voltage; }
                }

                /// <summary>
                /// Gets a value indicating the Sequence number of this message.
                /// </summary>
                /// <remarks>The <see cref="Sequence"/> cycles through values of 1 to 15 absent
                /// of a '0'.  If messages are received out of Sequence a sequence error message
                /// will be sent to alert the application of the potential.</remarks>
                public byte Sequence
                {
                    get { return sequence; }
                }

                /// <summary>
                /// Gets the sync ID.
                /// </summary>
                /// <remarks>This value is non zero if this packet is to be used for synchronization.
                /// The value can be cross linked to a SynchronizeMessage.</remarks>
                public byte SyncID
                {
                    get { return syncID; }
                }

                /// <summary>
                /// Gets the index of the receiver this message holds plates for.
                /// </summary>
                public byte Channel
                {
                    get { return channel; }
                }

                /// <summary>
                /// Changes the signals for this message allowing a single message
                /// yet not knowning the meaning of those signals 'change.
                /// </summary>
                /// <param name="voltage">The new signals</param>
                /// <remarks>The signals must be the exact same size.</remarks>
                public void ChangeSignals(float[] voltage)
                {
                    this.voltage = voltage;
                }
            }

            /// <summary>
            /// Message designating that data has been lost.  Is sent on a 
            /// sequence error or overflow condition.
            /// </summary>
            public class DataLost
                : StreamMessage
            {
                /// <summary>
                /// Stream message type sent from the FinePointe.
                /// </summary>
                public const byte MessageType = 3;

                /// <summary>
                /// Local stored value for <see cref="Message"/>.
                /// </summary>
                private string message;

                /// <summary>
                /// Local stored value for <see cref="Exception"/>.
                /// </summary>
                private Exception exception;

                /// <summary>
                /// Initializes a new instance of the <see cref="DataLost"/> class.
                /// </summary>
                /// <param name="message">The message.</param>
                /// <param name="e">Exception</param>
                public DataLost(string message, Exception e)
                {
                    this.message = message;
                    exception = e;
                }

                /// <summary>
                /// Gets a value of the message.
                /// </summary>
                public string Message
                {
                    get { return message; }
                }

                /// <summary>
                /// Gets the exception.
                /// </summary>
                public Exception Exception
                {
                    get { return exception; }
                }
            }

            /// <summary>
            /// Message designating that a message with a sync ID has arrived.
            /// </summary>
            public class Synchronize
                : StreamMessage
            {
                /// <summary>
                /// Local stored value for <see cref="Time"/>.
                /// </summary>
                private DateTime time;

                /// <summary>
                /// Initializes a new instance of the <see cref="Synchronize"/> class.
                /// </summary>
                public Synchronize(DateTime time)
                {
                    this.time = time;
                }

                /// <summary>
                /// Gets the time of the synchronization.
                /// </summary>
                public DateTime Time
                {
                    get { return time; }
                }
            }

            /// <summary>
            /// Status that indicates an error in sequence in the input stream.
            /// </summary>
            public class SequenceError
                : StreamMessage
            {
            }
        }

        /// <summary>
        /// Delegate that is called to get the current time offset for start of a synchronization
        /// operation.  This value is passed directly into the <see cref="StreamMessage.Synchronize"/> stream message.
        /// </summary>
        /// <returns></returns>
        public delegate DateTime SychronizationTimeSource();

        private object pipeSyncRoot = new object();

        private WinUsbDevice.AsyncReadWinUsbPipe pipe = null;

        private SychronizationTimeSource syncTimeSource;

        private DateTime timeSent;

        /// <summary>
        /// Stores the current SyncID 
        /// </summary>
        private byte currentSyncID = 0;

        /// <summary>
        /// Stores the next SyncID 
        /// </summary>
        private byte nextSyncID = 10;

        private int nextLoopBackTest;

        /// <summary>
        /// List of messages queued 
        /// </summary>
        private List<StreamMessage> messageQueue = new List<StreamMessage>();

        private object messageQueueSyncRoot = new object();

        private byte nextSequenceNumber;

        private WinUsbDevice.AsyncReadWinUsbPipe.Block[] streamBlocks = null;

        /// <summary>
        /// Estimate of the latency between when data is acquired and delivered for a broadcast event.
        /// </summary>
        private readonly TimeSpan TelemetryLatency = TimeSpan.FromMilliseconds(20);

        private static readonly TimeSpan SynchronizationTolerance = new TimeSpan(TimeSpan.TicksPerMillisecond); // 1 ms to send a packet

        /// <summary>
        /// Creates a <see cref="TRInterfaceDriver"/> class and opens <see cref="TRInterfaceDriver"/> and verifies the right driver is on the otherside.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="deviceInstanceId">The device instance id.</param>
        /// <param name="typeClass">The type class.</param>  
        public TRInterfaceDriver(string path, string deviceInstanceId, Guid typeClass)
            : base(path, deviceInstanceId, typeClass, 1024)
        {
            // Only the telemetry class GUID is accepted, so the driver cannot be bound to another
            // device type.
            if (typeClass != DeviceDescription.ClassID)
                throw new ArgumentException();
        }


        public TRInterfaceDriver(string path, string deviceInstanceId)
            : this(path, deviceInstanceId, DeviceDescription.ClassID)
        {
        }

        public override bool Open()
        {
            return Open(this.DevicePath);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                WinUsbDevice.AsyncReadWinUsbPipe p = null;
                // The pipe is taken under the lock and disposed outside it, so the service thread
                // never sees a disposed pipe.
                lock (pipeSyncRoot)
                {
                    p = pipe;
                    pipe = null;
                }
                if (p != null)
                {
                    p.Dispose();
                }
            }

            // Reset the alternate interface back to 0
            try
            {
                // Any failure while resetting the interface is only logged, so base.Dispose always
                // runs.
                IntPtr hLibrary = GetAssociatedInterface(0);
                if (hLibrary != IntPtr.Zero)
                {
                    WinUsb_SetCurrentAlternateSetting(hLibrary, 0);
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine("Exception during TRInterfaceDriver.Dispose(): " + e.Message);
            }
            base.Dispose(disposing);
        }

        public override BootLoaderInterface CreateBootLoaderInterface()
        {
            return new WindowsDevice.BootLoaderInterfaceV200(this, DeviceDescription);
        }

        /// <summary>
        /// Represents calibration data for the connected FinePointe Unit.
        /// </summary>
        /// <remarks>
        /// <para>The <see cref="Calibrations"/> class is a high level structure of two outter classes,
        /// <see cref="Receiver"/> and <see cref="Signal"/>.</para>
        /// <para>Diagram:</para>
        /// <blockquote class='mermaid'>
        /// sequenceDiagram;
        ///     Calibrations -- Receiver : Each Calibration<br/>Contains 4<br/>Receivers;
        ///     Receiver -- Signal : Each Receiver<br/>Has 3<br/>Signals;
        /// </blockquote>
        /// </remarks>
        /// <seealso cref="Receiver"/>
        /// <seealso cref="Signal"/>
        public class Calibrations
        {
            /// <summary>
            /// Size in bytes of the class in it's fixed state.
            /// </summary>
            public const int ByteSize = 204;

            private Receiver[] receivers;

            private DateTime calibrationDate;

            /// <param name="receiver0"></param>
            /// <param name="receiver1"></param>
            /// <param name="receiver2"></param>
            /// <param name="receiver3"></param>
            /// <param name="calibrationDate"></param>
            public Calibrations(Receiver receiver0, Receiver receiver1, Receiver receiver2, Receiver receiver3, DateTime calibrationDate)
            {
                receivers = new TRInterfaceDriver.Calibrations.Receiver[] { receiver0, receiver1, receiver2, receiver3 };
                this.calibrationDate = calibrationDate;
            }

            public Calibrations(byte[] data, int offset)
            {
                // The layout is 2 length bytes, 1 type byte, 1 unused byte, an 8-byte date, and
                // four 48-byte receivers: 2+1+1+8+192 = 204.
                ushort length = BitConverter.ToUInt16(data, offset);
                if (length != ByteSize)
                {
                    throw new InvalidOperationException("Invalid calibration data response (Incorrect descriptor length).");
                }
                offset += 2;
                // Only the type byte is checked. The byte after it is skipped here and written as
                // 0.
                if (data[offset] != 20)
                {
                    throw new InvalidOperationException("Invalid calibration data response (Incorrect descriptor type).");
                }
                offset += 2;
                // ToBinary and FromBinary keep the DateTime Kind across the device round trip.
                this.calibrationDate = DateTime.FromBinary(BitConverter.ToInt64(data, offset));
                offset += 8;
                this.receivers = new Receiver[]
                {
                    new Receiver(data, offset),
                    new Receiver(data, offset + 48),
                    new Receiver(data, offset + 96),
                    new Receiver(data, offset + 144)
                };
            }

            /// <summary>
            /// Gets the receivers.
            /// </summary>
            public Receiver[] Receivers
            {
                get { return this.receivers; }
            }

            /// <summary>
            /// Gets the value of the calibration date.
            /// </summary>
            public DateTime CalibrationDate
            {
                get { return this.calibrationDate; }
            }

            /// <summary>
            /// The write order must match the parsing constructor byte for byte, or the length
            /// check in WriteCalibrations fails.
            /// </summary>
            internal void Write(BinaryWriter writer)
            {
                writer.Write((ushort)ByteSize);
                writer.Write((byte)20);
                writer.Write((byte)0);
                writer.Write(calibrationDate.ToBinary());

                receivers[0].Write(writer);
                receivers[1].Write(writer);
                receivers[2].Write(writer);
                receivers[3].Write(writer);
            }

            /// <summary>
            /// Represents the smallest subset of calibration factors where the signals are describe
            /// as both the signals read against the sensor as well as the actual physical 
            /// force of that signal.
            /// </summary>
            public class Sample
            {
                /// <summary>
                /// Two 4-byte floats, voltage first, then the calibrated value.
                /// </summary>
                public const int ByteSize = 8;


                /// <summary>
                /// Voltage representation of the force signal.
                /// </summary>
                private float voltage;

                /// <summary>
                /// Calibrated representation of the force signal.
                /// </summary>
                private float calibrated;

                /// <summary>
                /// Initializes a new instance of the <see cref="Sample"/> class.
                /// </summary>
                /// <param name="voltage">The voltage.</param>
                /// <param name="calibrated">The calibrated.</param>
                public Sample(float voltage, float calibrated)
                {
                    this.voltage = voltage;
                    this.calibrated = calibrated;
                }

                public Sample(byte[] data, int offset)
                {
                    this.voltage = BitConverter.ToSingle(data, offset);
                    this.calibrated = BitConverter.ToSingle(data, offset + 4);
                }

                /// <summary>
                /// Gets the value of the XVoltage.
                /// </summary>
                public float Voltage
                {
                    get { return this.voltage; }
                }

                /// <summary>
                /// Gets the value of the calibrated.
                /// </summary>
                public float Calibrated
                {
                    get { return this.calibrated; }
                }

                internal void Write(BinaryWriter writer)
                {
                    writer.Write(this.voltage);
                    writer.Write(this.calibrated);
                }
            }

            /// <summary>
            /// Represents a high level organization of calibration factors to explain a degree
            /// of atmospheric change.
            /// </summary>
            public class Signal
            {
                /// <summary>
                /// 2 samples * 8 bytes = 16.
                /// </summary>
                public const int ByteSize = 16;

                private Sample[] samples;

                /// <param name="sample0"></param>
                /// <param name="sample1"></param>
                public Signal(Sample sample0, Sample sample1)
                {
                    samples = new Sample[] { sample0, sample1 };
                }

                /// <param name="data"></param>
                /// <param name="offset"></param>
                public Signal(byte[] data, int offset)
                    : this(new Sample(data, offset), new Sample(data, offset + 8))
                {
                }

                /// <summary>
                /// Gets the samples.
                /// </summary>
                public Sample[] Samples
                {
                    get { return samples; }
                }

                internal void Write(BinaryWriter writer)
                {
                    samples[0].Write(writer);
                    samples[1].Write(writer);
                }
            }

            /// <summary>
            /// Represents a collection of <see cref="Signal"/>  classes that described
            /// one FinePointe Receiver
            /// </summary>
            public class Receiver
            {
                /// <summary>
                /// 3 signals * 16 bytes = 48.
                /// </summary>
                public const int ByteSize = 48;

                private Signal[] signals;

                /// <summary>
                /// Initializes a new instance of the <see cref="Receiver"/> class.
                /// </summary>
                /// <param name="signal0">The signal0.</param>
                /// <param name="signal1">The signal1.</param>
                /// <param name="signal2">The signal2.</param>
                public Receiver(Signal signal0, Signal signal1, Signal signal2)
                {
                    signals = new Signal[] { signal0, signal1, signal2 };
                }

                /// <summary>
                /// Initializes a new instance of the <see cref="Receiver"/> class.
                /// </summary>
                /// <param name="data">The data.</param>
                /// <param name="offset">The offset.</param>
                public Receiver(byte[] data, int offset)
                    : this(new Signal(data, offset), new Signal(data, offset + 16), new Signal(data, offset + 32))
                {
                }

                /// <summary>
                /// Gets a value indicating these Receiver Signals.
                /// </summary>
                public Signal[] Signals
                {
                    get { return this.signals; }
                }

                internal void Write(BinaryWriter writer)
                {
                    this.signals[0].Write(writer);
                    this.signals[1].Write(writer);
                    this.signals[2].Write(writer);
                }
            }
        }

        /// <summary>
        /// Starts sampling of each channel with the specified samples rate and with that synchronization method.
        /// </summary>
        /// <param name="channel1Rate"></param>
        /// <param name="channel2Rate"></param>
        /// <param name="channel3Rate"></param>
        /// <param name="syncTimeSource">Provides the time offset of the moment the time is initiatlized.</param>
        public bool StartSampling(SychronizationTimeSource syncTimeSource, ChannelRate channel1Rate, ChannelRate channel2Rate, ChannelRate channel3Rate)
        {
            // A non-null pipe means sampling is already running, so StopSampling must run before
            // sampling can be started again.
            if (pipe != null)
                throw new InvalidOperationException();

            // Records left from an earlier session are dropped.
            lock (messageQueueSyncRoot)
                messageQueue.Clear();

            // Estimate the number of blocks needed to keep the pipes from overflowing....
            //     The number of blocks = average block injestion rate * pipe processing latency.
            //
            //     These are the buckets for samples in 60 packet line.
            //        5 packets = 2000 hz receiver
            //       10 packets = 1000 hz receiver
            //       20 packets =  500 hz receiver
            //       50 packets =  200 hz receiver
            //      100 packets =  100 hz receiver
            //     Note: If any receiver is set to 0, it does not contribute to the bucket size.
            //     Note: No receivers set to non zero bit-rate results in bucket size 0
            int blockSize = 5;

            // Channel 1's rate index goes in the high byte and channel 2's in the low byte of the
            // request value; channel 3 goes in the index. For example, Hz1000 (1) and Hz500 (2)
            // give 0x0102.
            int rate = ((int)channel1Rate << 8) + (int)channel2Rate;
            int rate2 = (int)channel3Rate;

            if (!this.ControlOut((ushort)Requests.SetSampleRates,
                                 rate,
                                 rate2))
            {
                return false;
            }

            // Determine the recommended alternate setting interface for those bitrates
            double totalHz = ToHz(channel1Rate) + ToHz(channel2Rate) + ToHz(channel3Rate) + 20d;

            // Only reaches here when every channel is Hz0. The device has already been sent the
            // rates at this point, but no pipe is opened.
            if (totalHz <= 20)
                return false;

            byte rateAlternateSetting;

            if (totalHz < 50)
                rateAlternateSetting = 1;
            else if (totalHz < 100)
                rateAlternateSetting = 2;
            else if (totalHz < 200)
                rateAlternateSetting = 3;
            else if (totalHz < 500)
                rateAlternateSetting = 4;
            else if (totalHz < 1000)
            {
                blockSize = 10;
                rateAlternateSetting = 5;
            }
            else if (totalHz < 2000)
            {
                blockSize = 20;
                rateAlternateSetting = 6;
            }
            else if (totalHz < 5000)
            {
                blockSize = 50;
                rateAlternateSetting = 7;
            }
            else
            {
                blockSize = 100;
                rateAlternateSetting = 8;
            }

            // Resets sync and sequence state so nothing from an earlier session is matched. A
            // sequence number of 0 makes the first packet set the expected sequence.
            this.currentSyncID = 0;
            this.nextSyncID = 10;
            this.nextSequenceNumber = 0;

            this.syncTimeSource = syncTimeSource;
            // delay the next loop back test 
            this.nextLoopBackTest = Environment.TickCount;

            IntPtr hLibrary = this.GetAssociatedInterface(0);

            if (!WinUsb_SetCurrentAlternateSetting(hLibrary, rateAlternateSetting))
                return false;

            // Blocks are sized only when none exist. StopSampling clears them, so the next start
            // sizes them for its own rates. For example, 20 packets * 18 bytes gives 360 bytes per
            // block, with four blocks.
            if (this.streamBlocks == null)
            {
                this.streamBlocks = new WinUsbDevice.AsyncReadWinUsbPipe.Block[4];

                for (int i = 0; i < this.streamBlocks.Length; i++)
                    this.streamBlocks[i] = new WinUsbDevice.AsyncReadWinUsbPipe.Block(blockSize * StreamMessage.ByteSize);
            }

            // Depending on the block size and rates, we can process pretty fast... 
            // Start with a 200ms process delay, adjust for faster streams
            uint blockProcessDelay = (uint)(blockSize * streamBlocks.Length * 1000 * 3 / totalHz);

            if (blockProcessDelay < 200)
                blockProcessDelay = 200;

            // The pipe is always created with a zero delay, whatever value was computed above.
            blockProcessDelay = 0u;
            // The pipe is published under the lock so the service handle and OnServiceDriver never
            // see a half-set pipe.
            lock (pipeSyncRoot)
            {
                this.pipe = new WinUsbDevice.AsyncReadWinUsbPipe(this, hLibrary, rateAlternateSetting, 0, WinUsbDevice.PipeType.Interrupt, WinUsbDevice.PipePolicy.RawIO,
                    blockProcessDelay,
                    this.streamBlocks);
            }

            WinUsbDevice.AddToServiceThread(this);

            return true;
        }

        /// <summary>
        /// Halts all data acquisition.
        /// </summary>
        public void StopSampling()
        {
            // Clearing the pending sync ID stops a late echo from being taken as a
            // synchronization.
            this.currentSyncID = 0;

            WinUsbDevice.AsyncReadWinUsbPipe p = null;
            lock (pipeSyncRoot)
            {
                p = pipe;
                // Abort runs under the lock so no ReadNext can start on the pipe while it stops.
                // Dispose runs outside the lock.
                if (p != null)
                    p.Abort();
                pipe = null;
            }
            if (p != null)
            {
                p.Dispose();
            }

            // Dropping the blocks forces StartSampling to resize them for the next rates.
            this.streamBlocks = null;

            // Set the interface back to normal.
            IntPtr lib = this.GetAssociatedInterface(0);
            WinUsb_SetCurrentAlternateSetting(lib, 0);
        }

        /// <summary>
        /// Returns all the messages that have arrived since the last call.
        /// </summary>
        public IEnumerable<StreamMessage> Read()
        {
            // While not sampling, queued messages are left in place and an empty set is returned.
            if (pipe == null)
                return new StreamMessage[0];

            lock (messageQueueSyncRoot)
            {
                // The list is swapped rather than copied, so the caller owns the returned list and
                // the service thread only fills the new one.
                IEnumerable<StreamMessage> r = messageQueue;
                messageQueue = new List<StreamMessage>();
                return r;
            }
        }

        /// <summary>
        /// Gets the service wait handle for used to hook the pipe into the service loop.
        /// </summary>
        protected override System.Threading.WaitHandle ServiceWaitHandle
        {
            get
            {
                lock (pipeSyncRoot)
                {
                    // A null handle takes this device out of the service wait while no pipe
                    // exists.
                    if (pipe == null)
                        return null;

                    return pipe.NextBlockEvent;
                }
            }
        }

        override protected void OnServiceDriver()
        {
            if (syncTimeSource != null)
            {
                if (Environment.TickCount - nextLoopBackTest > 0)
                {
                    // Sync pings run every 5 seconds when a time source was given.
                    nextLoopBackTest = Environment.TickCount + 5000;

                    // ping the device...  
                    currentSyncID = nextSyncID;
                    // Sync IDs cycle from 10 to 100 and are never 0, because 0 means no sync is
                    // pending.
                    nextSyncID++;
                    if (nextSyncID > 100)
                        nextSyncID = 10;

                    DateTime startRequest = syncTimeSource();
                    if (SendSyncID(currentSyncID))
                    {
                        timeSent = syncTimeSource();

                        // If the send took more than 1 ms, the send time is too uncertain to use.
                        // The ping is dropped and retried after 1 second.
                        if ((timeSent - startRequest) > SynchronizationTolerance)
                        {
                            // Try again the synchronization failed since it was above suggested time frame...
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

            byte[] data = null;
            // ReadNext runs under the pipe lock so StopSampling or Dispose cannot remove the pipe
            // in the middle of a read.
            lock (pipeSyncRoot)
            {
                if (pipe == null)
                    return;

                data = pipe.ReadNext();
            }

            if (data == null)
                return;

            if (data.Length == 0)
                return;

            lock (messageQueueSyncRoot)
            {
                // The queue is capped at 10000 messages. When the cap is passed, everything queued
                // and this whole block are thrown away, leaving a single DataLost notice.
                if (messageQueue.Count > 10000)
                {
                    messageQueue.Clear();

                    messageQueue.Add(new StreamMessage.DataLost(String.Format("FinePointe WBP instrument '{0}' queue overflow.", InstanceId), null));
                    // Drop the data
                    return;
                }

                // The block is read as back-to-back 18-byte messages, each identified by its first
                // byte.
                for (int i = 0; i < data.Length; i += StreamMessage.ByteSize)
                {
                    StreamMessage m = null;

                    if (StreamMessage.ChannelData.IsMessageType(data[i]))
                    {
                        StreamMessage.ChannelData c = new StreamMessage.ChannelData(data, i);
                        m = c;

                        // special case, check for time synchronizations
                        this.TestSynchronize(c.SyncID);
                        // special case, sequence check
                        this.TestSequenceNumber(c.Sequence);
                    }
                    else
                    {
                        switch (data[i])
                        {
                            case StreamMessage.Status.MessageType:
                                m = new StreamMessage.Status(data, i);
                                break;
                            case StreamMessage.DataLost.MessageType:
                                // The lost-data count is a 16-bit value that follows the type
                                // byte.
                                m = new StreamMessage.DataLost(String.Format("Data Lost in FinePointe WBP Unit : {0}", BitConverter.ToUInt16(data, i + 1)), null);
                                break;
                            default:
                                // Unknown message types are skipped without adding anything to the
                                // queue.
                                System.Diagnostics.Debug.WriteLine(String.Format("Unknown Stream Message Detected : {0}", data[i]));
                                break;
                        }
                    }

                    if (m != null)
                        messageQueue.Add(m);
                }
            }
        }

        /// <param name="syncId"></param>
        private void TestSynchronize(byte syncId)
        {
            // Only the first packet echoing the pending ID counts. Clearing the ID stops any
            // repeats from creating more Synchronize messages.
            if (currentSyncID != 0
                && syncId == currentSyncID)
            {
                currentSyncID = 0;

                // The reported time is the send time less the 20 ms latency estimate. This method
                // runs while the caller holds the queue lock.
                messageQueue.Add(new StreamMessage.Synchronize(timeSent - this.TelemetryLatency));
            }
        }

        /// <param name="sequence"></param>
        private void TestSequenceNumber(byte sequence)
        {
            // A value of 0 means the sequence is not yet known, so the received sequence is
            // adopted as the expected one.
            if (nextSequenceNumber == 0)
                nextSequenceNumber = sequence;
            else
            {
                if (nextSequenceNumber != sequence)
                {
                    System.Diagnostics.Debug.WriteLine(String.Format("SequenceError Detected : {0}, {1}", nextSequenceNumber, sequence));

                    // After a mismatch the counter is reset, so the next packet sets the sequence
                    // again. A sync ping is brought forward if none is pending.
                    messageQueue.Add(new StreamMessage.SequenceError());

                    // Resync the sequence numbers
                    nextSequenceNumber = 0;

                    // Test the synchronization
                    if (currentSyncID == 0)
                        nextLoopBackTest = Environment.TickCount;

                    return;
                }
            }

            // One counter is shared by all channels. It steps 1 to 15 and wraps to 1, skipping 0:
            // after 15, a value of 1 is expected.
            nextSequenceNumber++;
            if (nextSequenceNumber > 0xf)
                nextSequenceNumber = 1;
        }

        /// <param name="id"></param>
        /// <returns></returns>
        private bool SendSyncID(byte id)
        {
            return ControlOut((ushort)Requests.SetSyncIDRequest, id, 0);
        }

        /// <returns></returns>
        public Calibrations ReadCalibrations()
        {
            // The reply is parsed as a full 204-byte calibration table. A null reply gives null.
            byte[] data = ControlIn(0xC010,
                            0,
                            0,
                            Calibrations.ByteSize
                );

            if (data == null)
                return null;

            return new Calibrations(data, 0);
        }

        public bool WriteCalibrations(TRInterfaceDriver.Calibrations calibration)
        {
            using (MemoryStream m = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(m))
            {
                calibration.Write(w);

                byte[] data = m.ToArray();
                // Checks that the serialized layout matches the descriptor length the device
                // expects.
                if (data.Length != Calibrations.ByteSize)
                {
                    throw new InvalidOperationException("Generated message length is invalid.");
                }
                return ControlOut(0x4010,
                                 0,
                                 0,
                                 data);
            }
        }

        public enum Diagnostic
        {
            QueueSize,

            NackIn,

            NackOut,
        }

        /// <summary>
        /// Gets a diagnostic value from the unit.
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public byte? GetDiagnostic(Diagnostic value)
        {
            byte[] data;
            

            switch(value)
            {
                case Diagnostic.QueueSize:
                    data =  ControlIn(0xC09A,
                            0,
                            0,
                            1
                             );

                    if (data == null)
                        return null;
                    // The queue-size reply must be exactly one byte. Any other length is logged
                    // and treated as having no value.
                    if (data.Length != 1)
                    {
                        System.Diagnostics.Debug.WriteLine(String.Format("Last Error: {0}", new System.ComponentModel.Win32Exception().Message));
                        return null;
                    }
                    return data[0];

                case Diagnostic.NackIn:
                    data = ControlIn(0xC09A,
                            0,
                            0x001, // Nacked in
                            1);

                    if (data == null || data.Length == 0)
                        return null;

                    return data[0];

                case Diagnostic.NackOut:
                    if (ControlOut(0x409A,
                        0,
                        0x001, // Nacked Out
                        new byte[] 
                        { 
                            (byte)'I',
                            0x03, 
                            0x02, 
                            0x06, 
                            0x02, 
                            0x04 }
                        ))
                        return 1;
                    else
                        return null;

                // Values not listed in the enum give no reading.
                default:
                    return null;
            }
        }
    }
}
