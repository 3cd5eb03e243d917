/*
 * Drives a USB ventilator instrument over WinUSB, where vendor control transfers read and write
 * settings, run calibration and send sync IDs, and an interrupt pipe on alternate setting 1
 * streams 14-byte samples. StartSampling switches the interface, builds the async pipe over
 * reusable blocks and registers the driver with the service thread. The ServiceWaitHandle and
 * OnServiceDriver overrides expose the pipe's event and do the per-block work. OnServiceDriver
 * sends a periodic sync ID, splits each block into Data messages and queues them with Synchronize
 * and SequenceError markers under messageQueueSyncRoot. Read hands the queued list to the caller,
 * and StopSampling aborts and disposes the pipe and selects alternate setting 0 again.
 */
namespace Melvilor.Station.Driver {
    using System;
    using System.IO;
    using System.Threading;
    using System.Collections.Generic;
    using System.Diagnostics;

    public class FinePointeVentilatorDriver : WinUsbDevice {
        public static readonly WindowsDevice.DeviceType DeviceDescription = new WindowsDevice.DeviceType("ca24c467-6f4b-413f-a6d6-bd67389eb4b2", "0008", "FinePointe Ventilator", typeof(FinePointeVentilatorDriver));

        /// <summary>
        /// Accepts only the class GUID from DeviceDescription, and any other typeClass raises
        /// ArgumentException. The 16 * 64 argument goes to the base unchanged.
        /// </summary>
        public FinePointeVentilatorDriver(string path, string deviceInstanceId, Guid typeClass) : base(path, deviceInstanceId, typeClass, 16 * 64)
        {
            if (typeClass != DeviceDescription.ClassID)
                throw new ArgumentException();
        }

        /// <summary>
        /// Supplies the expected class GUID, so the check in the main constructor always passes.
        /// </summary>
        public FinePointeVentilatorDriver(string path, string deviceInstanceId) : this(path, deviceInstanceId, DeviceDescription.ClassID)
        {
        }

        #region Device control

        public override bool Open()
        {
            return base.Open(DevicePath);
        }

        public override BootLoaderInterface CreateBootLoaderInterface()
        {
            return new WindowsDevice.BootLoaderInterfaceV200(this, DeviceDescription);
        }

        #endregion

        #region Device control commands

        /// <summary>
        /// Each SET code has 0x40 in its high byte and its GET partner has 0xC0, with the same low
        /// byte. BEGIN_CALIBRATION, END_CALIBRATION and SetSyncID are writes with no read partner,
        /// and GET_CAL_STATUS is a read with no write.
        /// </summary>
        private enum Requests {
            SET_PRESSURE = 0x4001,
            GET_PRESSURE = 0xC001,
            SET_PEEP = 0x4002,
            GET_PEEP = 0xC002,
            SET_INSP_RATIO = 0x4003,
            GET_INSP_RATIO = 0xC003,
            SET_PRESET = 0x4005,
            GET_PRESET = 0xC005,
            SET_RATE = 0x4006,
            GET_RATE = 0xC006,
            SET_VOLUME = 0x4007,
            GET_VOLUME = 0xC007,
            BEGIN_CALIBRATION = 0x4008,
            END_CALIBRATION = 0x4009,
            GET_CAL_STATUS = 0xC00A,
            SetSyncID = 0x4099
        }

        /// <summary>
        /// Reads four bytes and turns them into a float with BitConverter, so device and host must
        /// agree on byte order. A null or wrong-length reply raises IOException instead of
        /// returning a default. Writes narrow the double to float first, so 12.3 goes out as the
        /// nearest float, 12.30000019.
        /// </summary>
        public double Pressure {
            get {
                Byte[] data = base.ControlIn((int)Requests.GET_PRESSURE, 0, 0, 4);
                if (data == null)
                    throw new IOException("Error in Requests.GET_PRESSURE.");
                if (data.Length != 4)
                    throw new IOException("Invalid return during Requests.GET_PRESSURE.");
                return BitConverter.ToSingle(data, 0);
            }
            set {
                float data = (float)value;
                if (base.ControlOut((int)Requests.SET_PRESSURE, 0, 0, BitConverter.GetBytes(data)) == false)
                    throw new IOException("Error in Requests.SET_PRESSURE.");
            }
        }

        /// <summary>
        /// Same four-byte float exchange and the same errors as Pressure.
        /// </summary>
        public double Peep {
            get {
                Byte[] data = base.ControlIn((int)Requests.GET_PEEP, 0, 0, 4);
                if (data == null)
                    throw new IOException("Error in Requests.GET_PEEP.");
                if (data.Length != 4)
                    throw new IOException("Invalid return during Requests.GET_PEEP.");
                return BitConverter.ToSingle(data, 0);
            }
            set {
                float data = (float)value;
                if (base.ControlOut((int)Requests.SET_PEEP, 0, 0, BitConverter.GetBytes(data)) == false)
                    throw new IOException("Error in Requests.SET_PEEP.");
            }
        }

        /// <summary>
        /// Unlike the float settings, the write carries the value in the request's value field with
        /// no data stage, while the read returns two bytes as a signed 16-bit number. The int is
        /// cut to short and then to ushort, so -1 is sent as 0xFFFF and 70000 wraps to 4464.
        /// </summary>
        public int InspirationRatio {
            get {
                Byte[] data = base.ControlIn((int)Requests.GET_INSP_RATIO, 0, 0, 2);
                if (data == null)
                    throw new IOException("Error in Requests.GET_INSP_RATIO.");
                if (data.Length != 2)
                    throw new IOException("Invalid return during Requests.GET_INSP_RATIO.");
                return BitConverter.ToInt16(data, 0);
            }
            set {
                short data = (short)value;
                if (base.ControlOut((int)Requests.SET_INSP_RATIO, (ushort)data, 0) == false)
                    throw new IOException("Error in Requests.SET_INSP_RATIO.");
            }
        }

        /// <summary>
        /// The read returns a single unsigned byte, 0 to 255. The write puts the value in the
        /// request's value field, so only its low 16 bits are sent.
        /// </summary>
        public int Preset {
            get {
                Byte[] data = base.ControlIn((int)Requests.GET_PRESET, 0, 0, 1);
                if (data == null)
                    throw new IOException("Error in Requests.GET_PRESET.");
                if (data.Length != 1)
                    throw new IOException("Invalid return during Requests.GET_PRESET.");
                return (data[0]);
            }
            set {
                if (base.ControlOut((int)Requests.SET_PRESET, (ushort)value, 0) == false)
                    throw new IOException("Error in Requests.SET_PRESET.");
            }
        }

        /// <summary>
        /// Same four-byte float exchange and the same errors as Pressure.
        /// </summary>
        public double Rate {
            get {
                Byte[] data = base.ControlIn((int)Requests.GET_RATE, 0, 0, 4);
                if (data == null)
                    throw new IOException("Error in Requests.GET_RATE.");
                if (data.Length != 4)
                    throw new IOException("Invalid return during Requests.GET_RATE.");
                return BitConverter.ToSingle(data, 0);
            }
            set {
                float data = (float)value;
                if (base.ControlOut((int)Requests.SET_RATE, 0, 0, BitConverter.GetBytes(data)) == false)
                    throw new IOException("Error in Requests.SET_RATE.");
            }
        }

        /// <summary>
        /// Same four-byte float exchange and the same errors as Pressure.
        /// </summary>
        public double Volume {
            get {
                Byte[] data = base.ControlIn((int)Requests.GET_VOLUME, 0, 0, 4);
                if (data == null)
                    throw new IOException("Error in Requests.GET_VOLUME.");
                if (data.Length != 4)
                    throw new IOException("Invalid return during Requests.GET_VOLUME.");
                return BitConverter.ToSingle(data, 0);
            }
            set {
                float data = (float)value;
                if (base.ControlOut((int)Requests.SET_VOLUME, 0, 0, BitConverter.GetBytes(data)) == false)
                    throw new IOException("Error in Requests.SET_VOLUME.");
            }
        }

        public void CalibrateBegin()
        {
            if (base.ControlOut((int)Requests.BEGIN_CALIBRATION, 0, 0) == false)
                throw new IOException("Error in Requests.BEGIN_CALIBRATION.");
        }

        /// <summary>
        /// The save flag travels in the value field as 1 or 0, and no data bytes follow.
        /// </summary>
        public void CalibrateEnd(bool save)
        {
            if (base.ControlOut((int)Requests.END_CALIBRATION, (ushort)(save ? 1 : 0), 0) == false)
                throw new IOException("Error in Requests.END_CALIBRATION.");
        }

        /// <summary>
        /// Returns the device's two-byte status as a signed 16-bit value without interpreting it.
        /// </summary>
        public int CalibrationStatus()
        {
            Byte[] data = base.ControlIn((int)Requests.GET_CAL_STATUS, 0, 0, 2);
            if (data == null)
                throw new IOException("Error in Requests.GET_CAL_STATUS.");
            if (data.Length != 2)
                throw new IOException("Invalid return during Requests.GET_CAL_STATUS.");
            return BitConverter.ToInt16(data, 0);
        }

        #endregion

        #region Stream control

        public delegate DateTime SychronizationTimeSource();
        /// <summary>
        /// 10000 ticks of 100 ns is one millisecond. A SetSyncID send that takes longer than this
        /// is too loose to serve as a sync point.
        /// </summary>
        private static readonly TimeSpan SynchronizationTolerance = new TimeSpan(10000L);

        /// <summary>
        /// Host time taken right after a successful SetSyncID send. It is stamped into the
        /// Synchronize message once a sample echoes the ID.
        /// </summary>
        DateTime timeSent;
        /// <summary>
        /// TickCount value after which OnServiceDriver sends the next sync ID.
        /// </summary>
        int nextLoopBackTest = 0;
        /// <summary>
        /// Raises InvalidOperationException while a pipe exists, so StopSampling must come between
        /// sessions. Returns false if the streaming alternate setting cannot be selected; the queue
        /// and counters are already reset by then, but no pipe exists, so Read returns nothing.
        /// </summary>
        public bool StartSampling(SychronizationTimeSource syncTimeSource)
        {
            #region verify the driver state

            if (pipe != null)
                throw new System.InvalidOperationException();

            // Records left from an earlier session are dropped.
            lock (messageQueueSyncRoot)
                messageQueue.Clear();

            #endregion

            #region initialize synchronize and sequence testing

            currentSyncID = 0;
            nextSyncID = 0x0A;
            nextSequenceNumber = 0;
            this.syncTimeSource = syncTimeSource;

            // Makes the first sync ID go out on the first service pass after the tick count moves
            // on.
            nextLoopBackTest = Environment.TickCount;

            #endregion

            #region Switch to streaming interface and stream parameter checkings

            IntPtr handle = base.GetAssociatedInterface(0);
            if (WinUsb_SetCurrentAlternateSetting(handle, 1) == false)
                return false;

            // The blocks are allocated once and reused across sessions: 50 blocks of 140 bytes,
            // each with room for ten 14-byte samples.
            if (streamBlocks == null) {
                streamBlocks = new WinUsbDevice.AsyncReadWinUsbPipe.Block[50];
                for (int i = 0; i < streamBlocks.Length; i++)
                    streamBlocks[i] = new WinUsbDevice.AsyncReadWinUsbPipe.Block(10 * 14);
            }

            // With the fixed 50 blocks this is 10 * 50 * 4 = 2000.
            uint size = (uint)(10 * streamBlocks.Length * 4);
            if (size < 20)
                size = 20;
            // The pipe is published under pipeSyncRoot because ServiceWaitHandle and
            // OnServiceDriver read it from the service thread.
            lock (pipeSyncRoot) {
                pipe = new WinUsbDevice.AsyncReadWinUsbPipe(
                    this, handle, 1, 0, WinUsbDevice.PipeType.Interrupt,
                    WinUsbDevice.PipePolicy.RawIO, size, streamBlocks);
            }

            WinUsbDevice.AddToServiceThread(this);

            #endregion

            #region return success

            return true;

            #endregion
        }

        public void StopSampling()
        {
            #region Disable synchronize

            // Clearing the pending ID keeps a late echo from producing a Synchronize message.
            currentSyncID = 0;

            #endregion

            #region dispose the pipe

            WinUsbDevice.AsyncReadWinUsbPipe p = null;
            // Abort and clearing happen under the lock so the service thread cannot start ReadNext
            // on a pipe being torn down. Dispose runs after the lock is released.
            lock (pipeSyncRoot) {
                p = pipe;
                if (p != null)
                    p.Abort();
                pipe = null;
            }

            if (p != null) {
                p.Dispose();
            }

            #endregion

            #region Switch back to the configuration interface

            IntPtr handle = base.GetAssociatedInterface(0);
            // The result is ignored, so stopping still completes if the interface cannot switch
            // back.
            FinePointeVentilatorDriver.WinUsb_SetCurrentAlternateSetting(handle, 0);

            #endregion
        }

        #endregion

        #region Stream public messages definitions

        #region class StreamMessage

        public abstract class StreamMessage
        {
            /// <summary>
            /// One sequence byte, one sync ID byte and three 4-byte floats.
            /// </summary>
            public const int ByteSize = 14;

            protected StreamMessage()
            {
            }

            public class Data : StreamMessage
            {
                private byte sequence;
                private byte syncID;
                private float reservoirPressure;
                private float expirationPressure;
                private float inspirationFlow;

                /// <summary>
                /// Parses one sample at offset in wire order: sequence, sync ID, then reservoir
                /// pressure, expiration pressure and inspiration flow. The buffer must hold 14
                /// bytes from offset.
                /// </summary>
                public Data(byte[] data, int offset)
                {
                    sequence = data[offset++];
                    syncID = data[offset++];
                    reservoirPressure = BitConverter.ToSingle(data, offset);
                    offset += 4;
                    expirationPressure = BitConverter.ToSingle(data, offset);
                    offset += 4;
                    inspirationFlow = BitConverter.ToSingle(data, offset);
                    offset += 4;
                }

                /// <summary>
                /// Builds a sample whose Sequence and SyncID stay 0.
                /// </summary>
                public Data(float reservoirPressure, float expirationPressure, float inspirationFlow)
                {
                    this.reservoirPressure = reservoirPressure;
                    this.expirationPressure = expirationPressure;
                    this.inspirationFlow = inspirationFlow;
                }

                public float ReservoirPressure {
                    get {
                        return reservoirPressure;
                    }
                }

                public float ExpirationPressure {
                    get {
                        return expirationPressure;
                    }
                }

                public float InspirationFlow {
                    get {
                        return inspirationFlow;
                    }
                }

                public byte Sequence {
                    get {
                        return sequence;
                    }
                }

                public byte SyncID {
                    get {
                        return syncID;
                    }
                }

                /// <summary>
                /// Replaces the three signals in place and leaves sequence and sync ID unchanged.
                /// </summary>
                public void ChangeSignals(float reservoirPressure, float expirationPressure, float inspirationFlow)
                {
                    this.reservoirPressure = reservoirPressure;
                    this.expirationPressure = expirationPressure;
                    this.inspirationFlow = inspirationFlow;
                }
            }

            /// <summary>
            /// Queued in place of everything pending when the queue overflows. It carries a text
            /// and an optional exception, which is null for an overflow.
            /// </summary>
            public class DataLost : StreamMessage
            {
                public const byte MessageType = 3;
                private string message;
                private Exception exception;

                public DataLost(string message, Exception e)
                {
                    this.message = message;
                    this.exception = e;
                }

                public string Message {
                    get {
                        return message;
                    }
                }

                public Exception Exception {
                    get {
                        return exception;
                    }
                }
            }

            /// <summary>
            /// Marks where in the stream the device echoed the pending sync ID. Time is the host
            /// time taken right after that ID was sent.
            /// </summary>
            public class Synchronize : StreamMessage
            {
                private DateTime time;

                public Synchronize(DateTime time)
                {
                    this.time = time;
                }

                public DateTime Time {
                    get {
                        return time;
                    }
                }
            }

            /// <summary>
            /// Marks a break in the sample sequence and is queued just ahead of the sample that
            /// broke it.
            /// </summary>
            public class SequenceError : StreamMessage
            {
                public SequenceError()
                {
                }
            }
        }

        #endregion

        /// <summary>
        /// Swaps the queued list for a fresh one under the lock, so the caller owns the list it
        /// gets and later samples go into the new one. With no pipe it returns an empty array, even
        /// if messages from before StopSampling are still queued; the next StartSampling discards
        /// them.
        /// </summary>
        public IEnumerable<StreamMessage> Read()
        {
            if (pipe == null) {
                StreamMessage[] empty = new StreamMessage[0];
                return empty;
            }

            lock (messageQueueSyncRoot) {
                IEnumerable<StreamMessage> m = messageQueue;
                messageQueue = new List<StreamMessage>();
                return m;
            }
        }

        #endregion

        #region Service stream private members

        private object pipeSyncRoot = new Object();
        private WinUsbDevice.AsyncReadWinUsbPipe pipe = null;

        private SychronizationTimeSource syncTimeSource;
        /// <summary>
        /// 0 means no loopback is pending; any other value is the ID still waiting for its echo in
        /// a sample.
        /// </summary>
        private byte currentSyncID = 0;
        private byte nextSyncID = 0x0A;
        /// <summary>
        /// 0 means nothing is expected yet, so the next sample's sequence number is adopted.
        /// </summary>
        private byte nextSequenceNumber = 0;

        private List<StreamMessage> messageQueue = new List<StreamMessage>();
        private object messageQueueSyncRoot = new Object();

        private WinUsbDevice.AsyncReadWinUsbPipe.Block[] streamBlocks = null;

        #endregion

        #region Service stream private methods

        /// <summary>
        /// Returns null when not streaming, otherwise the pipe's NextBlockEvent. It is read under
        /// pipeSyncRoot because StopSampling may clear pipe concurrently.
        /// </summary>
        protected override WaitHandle ServiceWaitHandle {
            get {
                lock (pipeSyncRoot) {
                    if (pipe == null)
                        return null;
                    return pipe.NextBlockEvent;
                }
            }
        }

        /// <summary>
        /// Each pass may send a sync ID, then takes at most one block from the pipe and turns it
        /// into queued messages.
        /// </summary>
        protected override void OnServiceDriver()
        {
            #region Synchronize loop back test

            if (syncTimeSource != null) {
                // The difference compare stays right when TickCount wraps about every 24.9 days.
                if (Environment.TickCount - nextLoopBackTest > 0) {
                    // By default the next attempt comes in 5 s; the slow-send path below shortens
                    // this to 1 s.
                    nextLoopBackTest = Environment.TickCount + 5000;
                    currentSyncID = nextSyncID;
                    // After 100 the ID goes 101 and then back to 10, so IDs stay within 10 to 100
                    // and never equal 0, the value meaning none pending.
                    nextSyncID++;
                    if (nextSyncID > 100)
                        nextSyncID = 0x0A;
                    // Host time is taken before and after the send to bound when the device got
                    // the ID.
                    DateTime timeRequested = syncTimeSource();
                    if (SendSyncID(currentSyncID)) {
                        timeSent = syncTimeSource();
                        // A send slower than 1 ms drops the ID and retries in 1 s.
                        if (timeSent - timeRequested > SynchronizationTolerance) {
                            nextLoopBackTest = Environment.TickCount + 1000;
                            currentSyncID = 0;
                        }
                    }
                    else {
                        // The send failed, so nothing is pending and the 5 s schedule stands.
                        currentSyncID = 0;
                    }
                }
            }

            #endregion

            #region Get stream data

            byte[] rawData = null;

            // ReadNext runs under pipeSyncRoot so StopSampling cannot abort or clear the pipe in
            // the middle of a read.
            lock (pipeSyncRoot) {
                if (pipe == null)
                    return;
                rawData = pipe.ReadNext();
            }
            if (rawData == null)
                return;
            if (rawData.Length == 0)
                return;

            #endregion

            #region Split Data Samples

            lock (messageQueueSyncRoot) {
                // Past 10000 unread messages, the queue and this block are both dropped for a
                // single DataLost. The check runs once per block, so the count can pass 10000 by
                // one block's messages.
                if (messageQueue.Count > 10000) {
                    messageQueue.Clear();
                    messageQueue.Add(new StreamMessage.DataLost(
                        String.Format("FinePointe Ventilator instrument '{0}' queue overflow.", InstanceId), 
                        null));
                }
                else {
                    // Steps through the block 14 bytes at a time, so a 140-byte block gives ten
                    // samples. TestSynchronize and TestSequenceNumber write to messageQueue
                    // without their own lock and rely on this one being held.
                    for (int rawDataOffset = 0; rawDataOffset < rawData.Length; rawDataOffset += StreamMessage.ByteSize) {
                        StreamMessage.Data sample = new StreamMessage.Data(rawData, rawDataOffset);
                        TestSynchronize(sample.SyncID);
                        TestSequenceNumber(sample.Sequence);
                        if (sample != null)
                            messageQueue.Add(sample);
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// Only the first sample carrying the pending ID counts, because clearing currentSyncID
        /// turns later matches into no-ops.
        /// </summary>
        private void TestSynchronize(byte syncId)
        {
            if (currentSyncID != 0) {
                if (syncId == currentSyncID) {
                    currentSyncID = 0;
                    messageQueue.Add(new StreamMessage.Synchronize(timeSent));
                }

            }
        }

        /// <summary>
        /// After each increment, any value below 0x0F becomes 0x10, so 0xFF wraps to 0x00 and then
        /// 0x10 is expected. On a mismatch it queues SequenceError and forgets the expectation, so
        /// the next sample is adopted rather than reported again. If no sync ID is pending, it also
        /// asks for one on the next pass.
        /// </summary>
        private void TestSequenceNumber(byte sequence)
        {
            if (nextSequenceNumber == 0)
                nextSequenceNumber = sequence;
            else {
                if (nextSequenceNumber != sequence) {
                    Debug.WriteLine(String.Format("SequenceError Detected : {0}, {1}",
                        nextSequenceNumber, sequence));
                    messageQueue.Add(new StreamMessage.SequenceError());
                    nextSequenceNumber = 0;
                    if (currentSyncID == 0)
                        nextLoopBackTest = Environment.TickCount;
                    return;
                }
            }
            nextSequenceNumber++;
            if (nextSequenceNumber < 0x0F)
                nextSequenceNumber = 0x10;
        }

        /// <summary>
        /// Sends the ID in the request's value field with no data stage, and returns whether the
        /// control transfer succeeded.
        /// </summary>
        private bool SendSyncID(byte id)
        {
            return ControlOut((int)Requests.SetSyncID, id, 0);
        }

        #endregion
    }
}
