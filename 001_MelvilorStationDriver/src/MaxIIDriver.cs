/*
 * Drives a WinUSB acquisition device: control transfers read and write its serial number, port
 * byte, diagnostics and sampling settings. StartSampling picks a USB alternate setting and block
 * size from the sample period and firmware, then opens an asynchronous interrupt pipe over 20
 * reusable blocks. OnServiceDriver reads one block per call, drops the first two, splits the rest
 * into 34-byte Vectors and appends them to a shared message queue, along with sequence errors,
 * sync markers and overflow notices. Read hands that queue to the caller by swapping in an empty
 * list. Pipe and queue each have their own lock, and StopSampling undoes StartSampling.
 */
using System;
using System.Collections.Generic;

using System.Runtime.InteropServices;
using System.Threading;

namespace Melvilor.Station.Driver
{
    public class MaxIIDriver : WinUsbDevice
    {
        public static readonly WindowsDevice.DeviceType DeviceDescription 
            = new WindowsDevice.DeviceType("ca24c467-6f4b-413f-a6d6-bd67389eb4b2", "0001", "Max Modular System", typeof(MaxIIDriver));
        /// <summary>
        /// 10 * 1000 ticks is 1 ms; a sync ID whose send takes longer than this, by the sync time
        /// source, is discarded.
        /// </summary>
        private static readonly TimeSpan SynchronizationTolerance = new TimeSpan(10 * 1000);

        public class Vector
        {
            /// <summary>
            /// One record is a sequence byte, a sync byte, then 16 two-byte lead samples: 2 + 16 *
            /// 2 = 34.
            /// </summary>
            public const int ByteSize = 34;

            public readonly byte SequenceNumber;
            public readonly byte SyncID;
            public readonly short[] Leads;

            /// <summary>
            /// Builds a vector from leads that are already decoded; SyncID is 0, the value the
            /// driver uses for no pending sync.
            /// </summary>
            public Vector( short[] leads, byte seq )
            {
                this.Leads = leads;
                this.SequenceNumber = seq;

                this.SyncID = 0;
            }

            /// <summary>
            /// Decodes ByteSize bytes at byteOffset and throws ArgumentException when fewer remain.
            /// When isVersion103 is false, the SyncID byte from the data is replaced by
            /// currentSyncID, so a pending sync matches on the first vector decoded after it is
            /// armed.
            /// </summary>
            public Vector(byte[] data, int byteOffset, byte currentSyncID, bool isVersion103)
            {
                if (data.Length - byteOffset < ByteSize)
                    throw new ArgumentException(string.Format("Vector size too small: {0}", data.Length - byteOffset));

                short[] ar = new short[16];

                this.SequenceNumber = data[byteOffset];
                this.SyncID = data[byteOffset + 1];

                if (!isVersion103)
                    this.SyncID = currentSyncID;

                byteOffset += 2;
                for (int i = 0; i < ar.Length; i++, byteOffset += 2)
                {
                    // Each sample is read in machine byte order. Shifting left 4 and truncating to
                    // short drops the top 4 bits and puts bit 11 in the sign bit, and the
                    // arithmetic shift right by 1 leaves the signed 12-bit value times 8. E.g. raw
                    // 0x0FFF becomes -16, then -8; raw 0x0001 becomes 16, then 8.
                    short sh = (short)(BitConverter.ToInt16(data, byteOffset) << 4);
                    ar[i] = (Convert.ToInt16(sh >> 1));
                }

                this.Leads = ar;
            }
        }

        /// <summary>
        /// Queue item reporting lost data; OnServiceDriver adds one with a null exception when the
        /// queue overflows.
        /// </summary>
        public class DataLostItem
        {
            private string message;
            private Exception exception;

            public DataLostItem(string message, Exception e)
            {
                this.message = message;
                this.exception = e;
            }

            public string Message
            {
                get { return  this.message;}
            }

            public Exception Exception
            {
                get { return exception ;}
            }
        }

        /// <summary>
        /// Queue item carrying the sync time source reading taken just after a sync ID was sent; it
        /// is queued immediately before the vector that returned that ID.
        /// </summary>
        public class SynchronizeItem
        {
            private DateTime time;
            
            public SynchronizeItem( DateTime time)
            {
                this.time = time;
            }

            public DateTime Time
            {
                get { return this.time ;}
            }
        }

        /// <summary>
        /// Queue item marking a break in vector sequence numbers; it is queued before the vector
        /// that broke the sequence.
        /// </summary>
        public class SequenceError
            {
            }

        /// <summary>
        /// Time source reading taken after the last successful SendSyncID; it is copied into the
        /// next SynchronizeItem.
        /// </summary>
        private DateTime timeSent;
        /// <summary>
        /// Environment.TickCount value after which the next loop-back sync is sent.
        /// </summary>
        int nextLoopBackTest;
        /// <summary>
        /// Sequence number expected on the next vector; 0 means any number is accepted.
        /// </summary>
        private byte nextSequenceNumber;
        /// <summary>
        /// Blocks still to discard after a start; StartSampling sets it to 2.
        /// </summary>
        private byte blocksToSkip;

        SychronizationTimeSource syncTimeSource;
        /// <summary>
        /// Null until the first StartSampling, which reads the firmware version once and keeps the
        /// result for this instance.
        /// </summary>
        bool? isVersion103 = null;

        public delegate DateTime SychronizationTimeSource();
             
        public enum Descriptors
        {
            USB_AD_SampleSettings = 0x00,
            USB_AD_PortSettings = 0x01,
            USB_AD_Diagnostic = 0x02,
            USB_AD_SerialNumber = 0x03
        };

        public enum Features
        {
            USB_Sampling = 0x100,
            USB_DIAGNOSTICS = 0x101
        }

        /// <summary>
        /// Length holds the marshaled size and DescriptorType the matching Descriptors value, as in
        /// the other settings structs; Value is sent as exactly eight characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ADCardSerialNumber
        {
            public byte Length;
            public byte DescriptorType;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public char[] Value;
        }

        /// <summary>
        /// Pack=1 makes this 6 bytes: two header bytes, then the period, which StartSampling fills
        /// in microseconds.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct ADCardSamplingSettings
        {
            public byte Length;
            public byte DescriptorType;
            public int SamplePeriod;
        }

        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct ADCardPortSettings
        {
            public byte Length;
            public byte DescriptorType;
            public byte Port;
        }

        /// <summary>
        /// Pack=1 gives a 25-byte layout with no padding, so field order decides how the reply
        /// bytes are read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        public struct ADCardDiagnostic
        {
            public byte Length;
            public byte DescriptorType;
            public ushort FIFOCount;
            public ushort MaxFIFOCount;
            public ushort ADSynchValue;
            public ushort FIFOFullCount;
            public int   DmaTransferCount;
            public byte  IsSampling;
            public byte IsHighSpeed;
            public byte ISPIRQ0;
            public byte ISPDMAIRQREASON0;
            public byte ISPDMAIRQREASON1;
            public byte EPCONTROL;
            public int ISPDMATRANSFERCOUNT;
            public byte Packets;
        }

        public class Diagnostics
        {
            public readonly ushort FIFOCount;
            public readonly ushort MaxFIFOCount;
            public readonly ushort ADSynchValue;
            public readonly ushort FIFOFullCount;
            public readonly byte IsSampling;
            public readonly bool IsHighSpeed;

            public readonly byte ISPDMAIRQREASON0;
            public readonly byte ISPDMAIRQREASON1;
            public readonly int ISPDMATRANSFERCOUNT;
            public readonly byte ISPIRQ0;
            public readonly byte EPCONTROL;
            public readonly byte Packets;
            public readonly int DmaTransferCount;

            /// <summary>
            /// Copies the marshaled struct into read-only fields; IsHighSpeed becomes true for any
            /// nonzero byte, while IsSampling stays the raw byte.
            /// </summary>
            public Diagnostics(ADCardDiagnostic val)
            {
                this.FIFOCount = val.FIFOCount;
                this.FIFOFullCount = val.FIFOFullCount;
                this.ADSynchValue = val.ADSynchValue;
                this.IsHighSpeed = (val.IsHighSpeed != 0);
                this.IsSampling = val.IsSampling;
                this.MaxFIFOCount = val.MaxFIFOCount;
                this.ISPDMAIRQREASON0 = val.ISPDMAIRQREASON0;
                this.ISPDMAIRQREASON1 = val.ISPDMAIRQREASON1;
                this.ISPDMATRANSFERCOUNT = val.ISPDMATRANSFERCOUNT;
                this.ISPIRQ0 = val.ISPIRQ0;
                this.EPCONTROL = val.EPCONTROL;

                this.DmaTransferCount = val.DmaTransferCount;
                this.Packets = val.Packets;
            }
        }

        Dictionary<int, string> bufferedStrings = new Dictionary<int, string>();

        public MaxIIDriver(string path, string deviceInstanceId, Guid typeClass)
            : base(path, deviceInstanceId, typeClass, 1000)
        {
        }

        /// <summary>
        /// Takes the class ID from DeviceDescription.
        /// </summary>
        public MaxIIDriver(string path, string deviceInstanceId)
            : this( path, deviceInstanceId, DeviceDescription.ClassID)
        {
        }

        public override bool Open()
        {
            return Open(DevicePath);
        }

        #region Device Control
        
        /// <summary>
        /// Sampling is stopped and the blocks released before the base class disposes; any
        /// exception there is swallowed so base.Dispose still runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    StopSampling();
                    if (streamBlocks != null)
                        foreach (AsyncReadWinUsbPipe.Block bk in streamBlocks)
                            bk.Dispose();
                }
                catch { }
            }

            base.Dispose(disposing);
        }

        public string GetSerialNumber()
        {
            return this.GetStringDescriptor(1);
        }

        /// <summary>
        /// The string is padded with spaces or cut to exactly 8 characters, e.g. "AB12" is sent as
        /// "AB12    "; a null string throws before any transfer.
        /// </summary>
        public bool SetSerialNumber(string sn)
        {
            ADCardSerialNumber val = new ADCardSerialNumber();
            val.Length = (byte)Marshal.SizeOf(val);
            val.DescriptorType = (byte)Descriptors.USB_AD_SerialNumber;
            val.Value = sn.PadRight(8).Substring(0, 8).ToCharArray();

            return base.ControlOut(0x4007, 0x03, 0, val);
        }

        /// <summary>
        /// Returns null when the control transfer yields nothing; otherwise it wraps the 25-byte
        /// reply.
        /// </summary>
        public Diagnostics GetDiagnostics()
        {
            object val = base.ControlIn(0xC006, 0x02, 0, typeof(ADCardDiagnostic));
            if (val == null)
                return null;

            ADCardDiagnostic diag = (ADCardDiagnostic)val;
            return new Diagnostics(diag);
        }

        public bool ResetDiagnostics()
        {
            return base.ControlOut(0x01, 0x101, 0);
        }

        public override Version FirmwareVersion
        {
            get
            {
                return GetDeviceVersion();
            }
        }

        /// <summary>
        /// Returns null when the transfer yields nothing; otherwise it returns the Port byte from
        /// the reply.
        /// </summary>
        public byte? ReadPort()
        {
            object val = base.ControlIn(0xC006, 0x01, 0, typeof(ADCardPortSettings));
            if (val == null)
                return null;

            ADCardPortSettings settings = (ADCardPortSettings)val;
            return settings.Port;
        }

        public bool WritePort(byte value)
        {
            ADCardPortSettings settings = new ADCardPortSettings();
            settings.DescriptorType = (byte)Descriptors.USB_AD_PortSettings;
            settings.Length = (byte)Marshal.SizeOf(settings);
            settings.Port = value;

            return ControlOut(0x4007, 0x01, 0, settings);
        }

        /// <summary>
        /// The ID is sent only to firmware with isVersion103 set. Otherwise, including before any
        /// StartSampling, it reports success without contacting the device.
        /// </summary>
        private bool SendSyncID( byte id)
        {
            if (this.isVersion103.GetValueOrDefault(false))
                return ControlOut(0x4099, id, 0);
            
            return true;
        }

        /// <summary>
        /// Throws InvalidOperationException while a pipe exists, that is until StopSampling runs.
        /// Returns false if the settings transfer or the alternate setting fails, leaving no pipe;
        /// if the start request fails after the pipe is built, StopSampling tears it down. Before
        /// any of that, the same request StopSampling sends is issued.
        /// </summary>
        public bool StartSampling(SychronizationTimeSource syncTimeSource,  TimeSpan samplePeriod)
        {
            if (pipe != null)
                throw new InvalidOperationException();

            // Records left from an earlier session are dropped.
            lock (messageQueueSyncRoot)
                messageQueue.Clear();

            //ok clear any sampling first incase one is running...
            ControlOut(0x01, 0x100, 0);

            //Decide the best option based on the sample period
            //sample periods is converted to microseconds
            int period = (int)(samplePeriod.Ticks / 10);
            byte altSetting = 0;
            int vectorsPerBlock = 10;

            //initial we skip 2 bad blocks
            this.blocksToSkip = 2;
            if (this.isVersion103 == null)
                this.isVersion103 = this.GetDeviceVersion() > new Version(0, 1, 0,3);

            // The tables are keyed by period in microseconds (ticks / 10). E.g. a 1 ms period,
            // 10000 / 10 = 1000, picks 5 vectors per block and alternate setting 10 on high-speed
            // newer firmware, 5 and 11 on full speed, and 12 and 6 on older firmware.
            if (this.isVersion103.Value)
            {
                if (QueryDeviceSpeed() == WinUsbDevice.Speed.Full)
                {
                    if (period < 2000)//>500hz
                    {
                        //full speed.....still
                        vectorsPerBlock = 5;
                        altSetting = 11;
                    }
                    else if (period < 5000)//200-500hz
                    {
                        vectorsPerBlock = 4;
                        altSetting = 10;
                    }
                    else if (period < 18000)//55-200hz
                    {
                        vectorsPerBlock = 4;
                        altSetting = 9;
                    }
                    else//<55hz
                    {
                        vectorsPerBlock = 1;
                        altSetting = 8;
                    }
                }
                else
                { //high speed
                    if (period < 500)//>2000hz
                    {
                        vectorsPerBlock = 10;
                        altSetting = 11;
                    }
                    else if (period < 5000)//200-2000hz
                    {
                        vectorsPerBlock = 5;
                        altSetting = 10;
                    }
                    else if (period < 10000)//100-200hz
                    {
                        vectorsPerBlock = 4;
                        altSetting =9;
                    }
                    else if (period < 18000)
                    {
                        vectorsPerBlock = 1;
                        altSetting = 9;
                    }
                    else//<55hz
                    {
                        vectorsPerBlock = 1;
                        altSetting = 8;
                    }
                }
            }
            else //older firmware version
            { 
                if (period <= 500)//>=2000hz
                {
                    vectorsPerBlock = 20;
                    altSetting = 7;
                }
                else if (period <=2000)//500-2000hz
                {
                    vectorsPerBlock = 12;
                    altSetting = 6;
                }
                else if (period < 10000)//100-500hz
                {
                    vectorsPerBlock = 5;
                    altSetting = 5;
                }
                else
                {
                    //basically the same for <= 100hz
                    vectorsPerBlock = 1;
                    altSetting = 5;
                }
            }

            // Resets sync and sequence tracking: no sync is pending, IDs restart at 10, and the
            // first vector sets the expected sequence number.
            this.currentSyncID = 0;
            this.nextSyncID = 0x0a;
            nextSequenceNumber = 0;

            this.syncTimeSource = syncTimeSource;
            // Making the next loop-back due now means the first sync goes out as soon as the
            // skipped blocks are gone.
            this.nextLoopBackTest = Environment.TickCount;

            IntPtr h = GetAssociatedInterface(0);

            //put the device into sampling mode
            ADCardSamplingSettings settings = new ADCardSamplingSettings();
            settings.Length = (byte)Marshal.SizeOf(settings);
            settings.DescriptorType = (byte)Descriptors.USB_AD_SampleSettings;
            settings.SamplePeriod = period;

            if (!ControlOut(0x4007, 0x00, 0, settings))
            {
                return false;
            }

            //set an alternative setting of the device so we can start streaming data
            if (!WinUsb_SetCurrentAlternateSetting(h, altSetting)) 
            {
                return false;
            }

                // Any blocks from an earlier run are disposed, so a fresh set of 20 is made on
                // each start, each sized to one block of vectors, e.g. 5 * 34 = 170 bytes.
                if (this.streamBlocks != null)
                {
                    foreach (AsyncReadWinUsbPipe.Block bk in streamBlocks)
                        bk.Dispose();
                    streamBlocks = null;
                }

                if (streamBlocks == null)
                {
                    streamBlocks = new AsyncReadWinUsbPipe.Block[20];
                    for (int i = 0; i < streamBlocks.Length; i++)
                        streamBlocks[i] = new AsyncReadWinUsbPipe.Block(vectorsPerBlock * MaxIIDriver.Vector.ByteSize);
                }

            uint secondsOfDataToBuffer;
            // The cast to long happens before multiplying by period, so the product does not
            // overflow int; e.g. 5 vectors, 20 blocks and a 1000 microsecond period give 5 * 20 *
            // 2 * 1000 / 1000 = 200.
            secondsOfDataToBuffer = (uint)((long)(vectorsPerBlock * streamBlocks.Length * 2) * period / 1000);
            
            // The pipe is assigned under pipeSyncRoot because ServiceWaitHandle, OnServiceDriver
            // and StopSampling use it under the same lock.
            lock (pipeSyncRoot)
            {
                pipe = new AsyncReadWinUsbPipe(
                    this, 
                    h, 
                    altSetting,
                    0,
                    PipeType.Interrupt,
                    PipePolicy.RawIO,
                    secondsOfDataToBuffer,
                    streamBlocks);
            }

            //start the streaming...
            if (!ControlOut(0x03, 0x100, 0))
            {
                StopSampling();
                return false;
            }

            // Registration comes last, once the pipe exists and streaming has been requested.
            AddToServiceThread(this);
            return true;
        }

        public void StopSampling()
        {
            //ok, stop the sampling on the device....
            currentSyncID = 0;
            // currentSyncID was cleared first so any pending sync is dropped; a failing stop
            // request is ignored so the pipe is still released.
            try
            {
                ControlOut(0x01, 0x100, 0);
            }
            catch { /*OK*/ }

            AsyncReadWinUsbPipe p = null;
            // The pipe is aborted and cleared under the lock, so ServiceWaitHandle returns null
            // and OnServiceDriver returns early; disposal happens after the lock is released.
            lock (pipeSyncRoot)
            {
                p = pipe;
                if (p != null)
                    p.Abort();
                pipe = null;
            }

            if (p != null)
            {
                 p.Dispose();
            }

            // Alternate setting 0 is restored even when no pipe existed.
            IntPtr h = GetAssociatedInterface(0);

            //Now abort back to the standard setting
            WinUsb_SetCurrentAlternateSetting(h, 0);
        }

        /// <summary>
        /// Null while not sampling; otherwise the pipe's NextBlockEvent, read under the pipe lock.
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
        /// 0 means no sync is pending; the IDs sent cycle through 10 to 100.
        /// </summary>
        byte currentSyncID = 0;
        byte nextSyncID = 10;

        /// <summary>
        /// Each call may first send a loop-back sync ID. It then reads one block from the pipe and,
        /// unless the block is skipped or empty, decodes it into vectors on the message queue under
        /// the queue lock.
        /// </summary>
        protected override void  OnServiceDriver()
        {
            if (syncTimeSource != null)
            {
                //to work out the time shift from the PC/USB to the actual 
                //hardware device, we send a signal....in this case an optocoupler 
                if ((Environment.TickCount - nextLoopBackTest > 0) && (this.blocksToSkip == 0))
                {
                    //loop back test every 4 seconds

                    nextLoopBackTest = Environment.TickCount + 4000;

                    // Reached when the due time has passed, a difference test that stays correct
                    // across Environment.TickCount wrap, and no blocks remain to skip. The pending
                    // ID is taken and nextSyncID advances, wrapping past 100: after 100 is used,
                    // the next is 10.
                    currentSyncID = this.nextSyncID;

                    this.nextSyncID++;
                    if (this.nextSyncID > 100)
                        this.nextSyncID = 10;

                    // The time source is read before and after the send. If the gap exceeds
                    // SynchronizationTolerance (1 ms), the sync is cancelled and retried in 1 s
                    // instead of 4 s; a failed send also cancels it but keeps the 4 s wait.
                    DateTime textStart = this.syncTimeSource.Invoke();
                    if (SendSyncID(currentSyncID))
                    {
                        //ok we sent a command to the device so the next 1/12 (hopefully)  vectors
                        //we receive will probably contain the link back
                        timeSent = this.syncTimeSource();
                        if (timeSent - textStart > SynchronizationTolerance)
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

            byte[] data = null;
            // Returns early once StopSampling has cleared the pipe; holding the lock keeps the
            // pipe from being aborted during ReadNext.
            lock (this.pipeSyncRoot)
            {
                if (pipe == null)
                    return;
                data = pipe.ReadNext();
            }

            // While the counter is nonzero, the block just read is dropped and counted off.
            if (blocksToSkip != 0)
            {
                // Decremented even when the read returned null, so the first two calls are
                // discarded, not necessarily two full blocks.
                blocksToSkip--;
                return;
            }

            if (data == null)
                return;

            if (data.Length == 0)
                return;

            lock (messageQueueSyncRoot)
            {
                // Past 10000 items, the whole backlog is dropped and replaced by one DataLostItem,
                // and the current block is lost too.
                if (messageQueue.Count > 10000)
                {
                    messageQueue.Clear();
                    messageQueue.Add(new DataLostItem(string.Format("Max II instrument '{0}' queue overflow.",InstanceId), null));
                    return;
                }

                // Steps through the block one 34-byte record at a time.
                for (int leadIndex = 0; leadIndex < data.Length; leadIndex += Vector.ByteSize)
                {
                    Vector v = new Vector(data, leadIndex, currentSyncID, this.isVersion103.GetValueOrDefault(false));
                    // A vector returning the pending ID closes the sync: a SynchronizeItem with
                    // the send time is queued just before that vector, and currentSyncID goes back
                    // to 0.
                    if (currentSyncID != 0 && v.SyncID == currentSyncID)
                    {
                        currentSyncID = 0;

                        messageQueue.Add(new SynchronizeItem(timeSent));
                    }


                    // An expected or received 0 resynchronizes without an error. Otherwise a
                    // mismatch queues a SequenceError and adopts the received number; e.g.
                    // expecting 5 and receiving 7 reports an error and then expects 8. With no
                    // sync pending, it also makes a loop-back test due at once.
                    if (nextSequenceNumber == 0 || v.SequenceNumber == 0 )
                    {
                        nextSequenceNumber = v.SequenceNumber;
                    }
                    else if (nextSequenceNumber != v.SequenceNumber)
                    {
                        nextSequenceNumber = v.SequenceNumber;
                        messageQueue.Add(new SequenceError());

                        if (currentSyncID == 0)
                            this.nextLoopBackTest = Environment.TickCount;
                    }

                    // The byte counter wraps from 255 to 0. On newer firmware 0 is skipped so the
                    // next expected number is 1; on older firmware the 0 lets the next vector
                    // through unchecked.
                    nextSequenceNumber++;
                    if (isVersion103.GetValueOrDefault(false))
                    {
                        if (nextSequenceNumber == 0)
                            nextSequenceNumber = 1;
                    }

                    messageQueue.Add(v);
                }
            }
        }

        object pipeSyncRoot = new object();
        AsyncReadWinUsbPipe pipe = null;
        List<Object> messageQueue = new List<object>();
        object messageQueueSyncRoot = new object();

        /// <summary>
        /// Returns an empty array, leaving the queue untouched, when no pipe exists. Otherwise the
        /// caller takes the whole list in arrival order, and later items go to a fresh list, so the
        /// driver no longer adds to the returned one.
        /// </summary>
        public IEnumerable<object> Read()
        {
            if (pipe == null)
                return new object[0];

            lock (messageQueueSyncRoot)
            {
                IEnumerable<object> res = messageQueue;
                messageQueue = new List<object>();

                return res;
            }
        }

        #endregion
        
        /// <summary>
        /// Twenty read buffers held by the driver and passed to the pipe; they are recreated on
        /// each start and disposed in Dispose.
        /// </summary>
        AsyncReadWinUsbPipe.Block[] streamBlocks = null;
         
    
    }
}
