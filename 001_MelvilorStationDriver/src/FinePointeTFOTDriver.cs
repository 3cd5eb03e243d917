/*
 * Drives a two-site USB instrument through WinUSB: control transfers configure each site's
 * hardware, and an interrupt pipe streams 28-byte records while sampling runs. StartSampling
 * switches interface 0 to alternate setting 1, opens the pipe over reusable buffers and registers
 * the driver for servicing. Each OnServiceDriver call may send a timed sync ID, then parses one
 * pipe buffer into StreamMessage objects and appends them to a locked queue that Read hands over
 * whole. StopSampling and Dispose take the pipe out under its lock, dispose it and put the
 * interface back on alternate setting 0. Nested structs and classes pack and unpack the descriptor
 * byte layouts, and PipeFlowCalibration turns a voltage into a flow through a fitted quadratic.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Melvilor.Station.Driver
{
    /// <summary>
    /// Two locks guard the shared state. pipeSyncRoot guards the pipe reference, which the sampling
    /// calls, Dispose and the service callbacks all touch. messageQueueSyncRoot guards the queue
    /// that OnServiceDriver fills and Read empties.
    /// </summary>
    public class FinePointeTFOTDriver : WinUsbDevice
    {
        #region member
        /// <summary>
        /// The constructor throws ArgumentException unless the class ID it is given matches this
        /// description's ClassID.
        /// </summary>
        public static readonly WindowsDevice.DeviceType DeviceDescription = new WindowsDevice.DeviceType("{ca24c467-6f4b-413f-a6d6-bd67389eb4b2}", "0007", "FinePointe Series TFOT", typeof(FinePointeTFOTDriver));

        /// <summary>
        /// Worked value: TimeSpan.TicksPerSecond / 2000.0 = 10,000,000 / 2000 = 5000 ticks, which
        /// is 0.5 ms per sample. SamplingRate is a const, so it already has its value here even
        /// though it is declared below.
        /// </summary>
        public static readonly TimeSpan SamplingPeriod = new TimeSpan((long)Math.Round(TimeSpan.TicksPerSecond / SamplingRate , MidpointRounding.AwayFromZero));

        public const double SamplingRate = 2000.0;

        /// <summary>
        /// Site indexes are 0 and 1. Status parsing loops this many times, and
        /// SignalCalibrationDescriptor.Write rejects any site at or above it.
        /// </summary>
        private const int MaximumSites = 2;

        /// <summary>
        /// Clock reading taken just after a sync ID was sent. It is carried in the SynchronizeItem
        /// queued when a streamed vector echoes that ID.
        /// </summary>
        private DateTime timeSent;

        /// <summary>
        /// Environment.TickCount deadline for the next sync ID. OnServiceDriver compares it by
        /// subtraction so the test keeps working when TickCount wraps, under C#'s default unchecked
        /// arithmetic.
        /// </summary>
        private int nextLoopBackTest;

        /// <summary>
        /// Sequence number expected on the next vector. Zero means not yet known, so the next
        /// vector's value is taken as it comes.
        /// </summary>
        private byte nextSequenceNumber;

        /// <summary>
        /// Read just before and just after SendSyncID to bound when the device received the ID. If
        /// it is null, OnServiceDriver skips synchronization altogether.
        /// </summary>
        private SychronizationTimeSource syncTimeSource;

        /// <summary>
        /// Locks every read and swap of pipe, because the service thread reads it while
        /// StartSampling, StopSampling and Dispose replace it.
        /// </summary>
        private object pipeSyncRoot = new object();

        private AsyncReadWinUsbPipe pipe = null;

        /// <summary>
        /// Sync ID sent and not yet seen echoed in a vector. Zero means none is pending, so a
        /// vector whose SyncID is 0 never triggers a SynchronizeItem.
        /// </summary>
        private byte currentSyncID = 0x00;

        /// <summary>
        /// Next ID to send. It cycles through 10 to 100 and never becomes zero, so it can't collide
        /// with the 'none pending' value.
        /// </summary>
        private byte nextSyncID = 0x0a;

        /// <summary>
        /// Read swaps in a fresh list rather than clearing this one, so the list it returns stays
        /// with the caller.
        /// </summary>
        private List<StreamMessage> messageQueue = new List<StreamMessage>();

        private object messageQueueSyncRoot = new object();

        /// <summary>
        /// Created on the first StartSampling and reused by later sessions. Each block is 560
        /// bytes, room for 20 records of 28 bytes.
        /// </summary>
        private AsyncReadWinUsbPipe.Block[] streamBlocks = null;

        /// <summary>
        /// Site recorded by the last successful OpenCalibration. GetCalibrationStatus only works
        /// for this site. The field starts at 0 and nothing else changes it.
        /// </summary>
        private int signalCalibrationSite;

        /// <summary>
        /// If the clock moves more than this between the readings before and after SendSyncID, the
        /// send time is too uncertain and the pending ID is dropped.
        /// </summary>
        private static readonly TimeSpan SynchronizationTolerance = TimeSpan.FromMilliseconds(1);

        /// <summary>
        /// 6 bytes: size and type bytes followed by one 4-byte float rate.
        /// </summary>
        private byte BiasFlowRatesSize = 0x06;

        /// <summary>
        /// 10 bytes: size and type bytes followed by two 4-byte floats, volume then duration.
        /// </summary>
        private byte nebulizerSettingsSize = 0x0a;

        /// <summary>
        /// 10 bytes: size and type bytes followed by an 8-byte Int64 holding DateTime ticks.
        /// </summary>
        private byte openSignalCalibrationSize = 10;

        /// <summary>
        /// Milliseconds between sync IDs after a send that finished within tolerance, or after a
        /// failed send.
        /// </summary>
        private const int ResyncInterval = 5000;

        /// <summary>
        /// Shorter retry delay in milliseconds, used when a send took longer than
        /// SynchronizationTolerance.
        /// </summary>
        private const int ResyncIntervalRetry = 1000;

        public const int MaximumForcingFunctionValue = 4096;

        public const int MinimumForcingFunctionValue = 0;

        /// <summary>
        /// 2 header bytes plus two lines of 24 UTF-16 characters at 48 bytes each: 2 + 48 + 48 =
        /// 98.
        /// </summary>
        private const int SetDisplayPageDescriptorLength = 98;
        #endregion

        /// <summary>
        /// The fourth argument, 1024, goes to the base constructor unchanged. Passing a class GUID
        /// other than DeviceDescription.ClassID throws ArgumentException.
        /// </summary>
        public FinePointeTFOTDriver(string path, string deviceInstanceId, Guid typeClass)
            : base(path, deviceInstanceId, typeClass, 1024)
        {
            if (typeClass != DeviceDescription.ClassID)
                throw new ArgumentException();
        }
        
        public FinePointeTFOTDriver(string path, string deviceInstanceId)
            : this (path, deviceInstanceId, DeviceDescription.ClassID)
        {
        }

        #region AutoCloseWinUsbDevice
        /// <summary>
        /// The pipe is only disposed when disposing is true. The interface is put back on alternate
        /// setting 0 in both cases, and any exception from that step is written to the debug output
        /// and swallowed so that base.Dispose still runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                AsyncReadWinUsbPipe p = null;

                // The pipe is detached under the lock but disposed outside it. Service callbacks
                // then see null and return, and they don't wait on the lock while the pipe shuts
                // down.
                lock (pipeSyncRoot)
                {
                    p = this.pipe;
                    pipe = null;
                }

                if (p != null)
                {
                   p.Dispose();
                }
            }
            try
            {
                IntPtr hdev = GetAssociatedInterface(0);
                if (hdev != IntPtr.Zero)
                {
                    // Skipped when no interface handle is available (IntPtr.Zero).
                    WinUsb_SetCurrentAlternateSetting(hdev, 0x00);//return to the default setting
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine("Exception during TFOTDriver.Dispose(): " + e.Message);
            }
            base.Dispose(disposing);
        }
        #endregion

        #region WindowsDevice
        public override bool Open()
        {
            return Open(DevicePath);
        }

        public override BootLoaderInterface CreateBootLoaderInterface()
        {
            return new WindowsDevice.BootLoaderInterfaceV200(this , DeviceDescription);
        }

        #endregion

        #region SamplingService

        /// <summary>
        /// Returns false, without creating a pipe, when the interface can't be switched to
        /// alternate setting 1. It throws InvalidOperationException if a pipe already exists, so
        /// StopSampling must run before sampling can start again.
        /// </summary>
        public bool StartSampling(SychronizationTimeSource syncTimeSource)
        {
            if (pipe != null)
                throw new InvalidOperationException();

            // Records left from an earlier session are dropped.
            lock (messageQueueSyncRoot)
                messageQueue.Clear();

            // Clears the synchronization and sequence state from any earlier session, so the first
            // vector sets the expected sequence and no stale sync ID can match.
            currentSyncID = 0x00;

            nextSyncID = 0x0a;

            nextSequenceNumber = 0x00;

            this.syncTimeSource = syncTimeSource;

            // The first sync ID goes out about 500 ms after sampling starts instead of waiting a
            // full ResyncInterval.
            nextLoopBackTest = Environment.TickCount + 500;

            IntPtr hdev = GetAssociatedInterface(0);

            // Alternate setting 1 is the one used while streaming. StopSampling and Dispose return
            // the interface to setting 0.
            if (!WinUsb_SetCurrentAlternateSetting(hdev, 0x01))
            {
                return false;
            }
            uint numBlocks;

            if (streamBlocks == null)
            {
                streamBlocks = new AsyncReadWinUsbPipe.Block[20];
                for (int i = 0; i < streamBlocks.Length; i++)
                    streamBlocks[i] = new AsyncReadWinUsbPipe.Block(560);
            }

            // 40 × 20 blocks = 800, so the floor of 20 on the next line never applies with the
            // current array size.
            numBlocks = (uint)(40 * streamBlocks.Length);
            if (numBlocks < 20)
                numBlocks = 20;
            
            lock (pipeSyncRoot)
            {
                // The pipe reads endpoint 1 of interface 0 as an interrupt pipe. It is published
                // under pipeSyncRoot because the service thread reads the field under the same
                // lock.
                pipe = new AsyncReadWinUsbPipe(this, hdev, 1, 0, PipeType.Interrupt, PipePolicy.RawIO, numBlocks, streamBlocks);
            }           

            // Registration happens only after pipe is set, so ServiceWaitHandle already has a
            // block event to hand out.
            AddToServiceThread(this);

            return true;
        }

        /// <summary>
        /// Abort is called under the lock so that no ReadNext can start on the aborted pipe.
        /// Dispose then runs outside the lock. Calling this while not sampling only resets the
        /// alternate setting.
        /// </summary>
        public void StopSampling()
        {
            AsyncReadWinUsbPipe p = null;

            lock (pipeSyncRoot)
            {
                p = this.pipe;
                if (p != null)
                    p.Abort();
                pipe = null;
            }

            if (p != null)
            {
                p.Dispose(); //stop servicing
            }

            IntPtr hdev = GetAssociatedInterface(0);
            
            WinUsb_SetCurrentAlternateSetting(hdev, 0x00);
        }

        /// <summary>
        /// Gives the pipe's next-block event while sampling, or null once the pipe has been
        /// removed.
        /// </summary>
        protected override WaitHandle ServiceWaitHandle
        {
            get
            {
                lock (pipeSyncRoot)
                {
                    if (this.pipe == null)
                        return null;

                   return this.pipe.NextBlockEvent;
                }
            }
        }

        /// <summary>
        /// Runs once per service wake-up. It first sends a sync ID if one is due, then takes at
        /// most one buffer from the pipe and decodes it record by record into messageQueue. Vectors
        /// also drive the sync matching and the sequence check.
        /// </summary>
        protected override void OnServiceDriver()
        {
            if (syncTimeSource != null)
            {
                // The deadline is rescheduled before the send, so a slow or failing transfer
                // doesn't cause a send on every wake-up.
                if (Environment.TickCount - nextLoopBackTest > 0)
                {
                    nextLoopBackTest = Environment.TickCount + ResyncInterval;

                    // ID cycle: ..., 99, 100, then 101 > 100 resets to 10. A new send replaces any
                    // older ID still pending, so only the newest ID can match.
                    currentSyncID = nextSyncID;
                    nextSyncID ++;
                    if (nextSyncID > 100)
                        nextSyncID = 0x0a;

                    // The clock is read on both sides of the blocking control transfer. The
                    // reading after the send becomes the timestamp of the sync event.
                    DateTime tsendtime = syncTimeSource();
                   
                    if (SendSyncID(currentSyncID))
                    {
                        timeSent = syncTimeSource();

                        // Example: if the readings are 3 ms apart, 3 ms > 1 ms, so the ID is
                        // dropped and the retry comes after 1000 ms instead of 5000 ms.
                        if (timeSent - tsendtime > SynchronizationTolerance)
                        {
                            currentSyncID = 0x00;
                            nextLoopBackTest = Environment.TickCount + ResyncIntervalRetry;
                        }
                    }
                    else
                    {
                        // A failed send leaves nothing to wait for. The retry keeps the full
                        // ResyncInterval that was set above.
                        currentSyncID = 0x00;
                    }
                }
            }

            byte[] bufferData = null;

            // ReadNext runs under the lock so StopSampling can't abort or null the pipe in the
            // middle of the call. Returning when pipe is null ends late wake-ups after a stop.
            lock (pipeSyncRoot)
            {
                if (pipe == null)
                    return;

                bufferData = pipe.ReadNext();
            }

            if (bufferData == null)
                return;

            if (bufferData.Length == 0)
            {
                return;
            }

            lock (messageQueueSyncRoot)
            {
                // Once more than 10,000 messages are waiting unread, the backlog is dropped and
                // replaced by one DataLostItem. The buffer just read is dropped as well.
                if (messageQueue.Count > 10000)
                {
                    messageQueue.Clear();
                    messageQueue.Add(new StreamMessage.DataLostItem(string.Format("FinePointe TFOT instrument '{0}' queue overflow.", InstanceId), null));
                    return;
                }


                // The buffer is a run of fixed 28-byte records. The first byte of each record
                // carries the message type in its top 3 bits.
                for (int ol = 0; ol < bufferData.Length; ol += StreamMessage.ByteSize)
                {
                    StreamMessage item = null;

                    switch (StreamMessage.MessageTypeOf(bufferData, ol))
                    {
                        #region process the descriptor type
                        case StreamMessage.DataOverrun.MessageType:
                            // Overrun and out-of-sync records become DataLostItem messages whose
                            // text holds the Int16 read just after the type byte.
                            item = new StreamMessage.DataLostItem(string.Format("Data Overrun detected: {0}", BitConverter.ToInt16(bufferData, ol + 1)), null);
                            break;
                        case StreamMessage.OutOfSync.MessageType:
                            item = new StreamMessage.DataLostItem(string.Format("Data Out of Sync detected: {0}", BitConverter.ToInt16(bufferData, ol + 1)), null);
                            break;
                        case StreamMessage.Status.MessageType:
                            item = new StreamMessage.Status(bufferData, ol);
                            break;
                        case StreamMessage.Vector.MessageType:
                            StreamMessage.Vector vector = new StreamMessage.Vector(bufferData, ol);
                            item = vector;

                            // When a vector echoes the pending sync ID, a SynchronizeItem carrying
                            // timeSent is queued ahead of that vector. currentSyncID is then
                            // cleared so later vectors with the same ID are ignored.
                            if ((currentSyncID != 0x00) && (vector.SyncID == currentSyncID))
                            {
                                currentSyncID = 0x00;
                                messageQueue.Add(new StreamMessage.SynchronizeItem(timeSent));
                            }
                            
                            // A zero on either side restarts tracking at the received value, e.g.
                            // expected 0 and received 7 makes the next expected value 8.
                            if ((nextSequenceNumber == 0x00) || (vector.Sequence == 0x00))
                            {
                                nextSequenceNumber = vector.Sequence;
                            }
                            else if (nextSequenceNumber != vector.Sequence)
                            {
                                // On a mismatch, a SequenceError is queued ahead of the vector and
                                // tracking resynchronizes to the received value. If no sync ID is
                                // pending, the next wake-up sends a new one right away.
                                Debug.WriteLine(string.Format("SequenceError Detected : {0}, {1}", nextSequenceNumber, vector.Sequence));

                                messageQueue.Add(new StreamMessage.SequenceError());

                                nextSequenceNumber = vector.Sequence;

                                if (currentSyncID == 0x00)
                                    nextLoopBackTest = Environment.TickCount;
                            }
                            // Expected values cycle 1 to 19: after 19 (0x13) comes 20 (0x14),
                            // which wraps to 1. A received 0 leads to an expected 1.
                            nextSequenceNumber++;
                            if (nextSequenceNumber >= 0x14)
                            {
                                nextSequenceNumber = 0x01;
                            }
                            break;
                        default:
                            // An unknown type throws out of this method. Records already added
                            // from this buffer stay in the queue and the rest of the buffer is
                            // lost.
                            throw new Exception(string.Format("Unknown USB Message type: {0}", StreamMessage.MessageTypeOf(bufferData, ol)));
                        #endregion
                    }

                    if (item != null)
                    {
                        messageQueue.Add(item);
                    }
                }
            }
        }


        /// <summary>
        /// Returns everything queued since the last call, in arrival order. When not sampling it
        /// returns an empty array, and any messages still queued stay there until StartSampling
        /// clears them.
        /// </summary>
        public IEnumerable<StreamMessage> Read()
        {
            if (this.pipe == null)
            {
                return new StreamMessage[0];
            }
            
            lock (this.messageQueueSyncRoot)
            {
                // The list is swapped rather than copied, so the caller can enumerate it while
                // OnServiceDriver fills the new list.
                List<StreamMessage> q = messageQueue;

                messageQueue = new List<StreamMessage>();

                return q;
            }


        }

        #endregion

        #region Common driver control
        /// <summary>
        /// Sends the ID as the request value with index 0 and no data. The result is the transfer's
        /// success flag.
        /// </summary>
        private bool SendSyncID(byte id)
        {
            return ControlOut((int)Requests.SetSyncID, id, 0);
        }
        #endregion

        #region Forcing Function

        /// <summary>
        /// divider must be 1 to 16 and site 0 or 1. The divider goes out as the request value and
        /// the site as the index. A failed transfer throws rather than returning false.
        /// </summary>
        public void StartForcingFunction(int site, int divider)
        {
            if ((divider < 0x01) || (divider > 0x10))
                throw new ArgumentOutOfRangeException("divider");

            if (site < 0x00 || site >= 0x02)
                throw new ArgumentOutOfRangeException("site");

            if (!ControlOut((int)Requests.ForcingFunctionControl, Convert.ToUInt16(divider), Convert.ToUInt16(site)))
                throw new Exception("Unable to start forcing function.");
        }

        /// <summary>
        /// Sends a divider of 0 to stop. No range check is made here, but a negative site makes
        /// Convert.ToUInt16 throw OverflowException.
        /// </summary>
        public void StopForcingFunction(int site)
        {
            if (!ControlOut((int)Requests.ForcingFunctionControl, 0, Convert.ToUInt16(site)))
                throw new Exception("Unable to stop forcing function.");
        }

        /// <summary>
        /// The samples are written in blocks of 64. The result is false as soon as any block
        /// transfer fails.
        /// </summary>
        public bool SetForcingFunction(int[] function)
        {
            return ForcingFunctionDescriptor.Write(this, function);
        }

        public int[] GetForcingFunction()
        {
            return ForcingFunctionDescriptor.Read(this);
        }

        /// <summary>
        /// Sets the volume for one site: the byte goes out as the request value and the site as the
        /// index. A failed transfer throws.
        /// </summary>
        public void SetForcingFunctionVolume(int site, byte value)
        {
            if (!ControlOut((int)Requests.SetForcingFunctionVolume, value, (UInt16)site))
                throw new Exception("Unable to set forcing function volume.");
        }

        public byte GetForcingFunctionVolume(int site)
        {
            // Two bytes are requested, but only a reply of exactly one byte is used. Any other
            // reply, or none, gives 0.
            byte[] data = ControlIn((int)Requests.GetForcingFunctionVolume, 0, (UInt16)site, 0x02);

            if (data != null && data.Length == 1)
            {
                return data[0];
            }
            return 0;
        }
        #endregion

        #region Front Panel

        /// <summary>
        /// Each line is padded with spaces or cut to exactly 24 characters, e.g. "Ready" becomes
        /// "Ready" plus 19 spaces. A null line throws NullReferenceException.
        /// </summary>
        public bool SetDisplayPage(int site, int index, string upperLine, string lowerLine)
        {
            string upper = upperLine.PadRight(24, ' ').Substring(0, 24);
            string lower = lowerLine.PadRight(24, ' ').Substring(0, 24);

            byte[] u = Encoding.Unicode.GetBytes(upper);
            Debug.Assert(u.Length == 48);
            byte[] l = Encoding.Unicode.GetBytes(lower);
            Debug.Assert(l.Length == 48);

            // Layout: byte 0 is the length (98), byte 1 the descriptor type 0x40, then the upper
            // line at bytes 2 to 49 and the lower line at bytes 50 to 97.
            byte[] data = new byte[SetDisplayPageDescriptorLength];//header 2 + u + l

            data[0] = SetDisplayPageDescriptorLength;
            data[1] = 0x40;
            Array.Copy(u, 0, data, 2, u.Length);
            Array.Copy(l, 0, data, 2 + u.Length, l.Length);

            // The page index goes out as the request value and the site as the request index.
            return ControlOut((int)Requests.SetDisplayPage, index ,site , data);
        }
        #endregion

        #region Play
        /// <summary>
        /// Bit 0 carries enabled and bit 1 carries state: enabled only gives 1, both give 3,
        /// neither gives 0.
        /// </summary>
        public bool SetPlayState(int siteIndex, bool enabled, bool state)
        {
            int state16 = 0;

            if (enabled)
                state16 += 0x01;
            if (state)
                state16 += 0x02;

            return ControlOut((int)Requests.SetPlayState, state16, siteIndex);
        }
        #endregion

        #region BiasFlow

        /// <summary>
        /// Descriptor bytes: size 6, type 0x42, then the rate as a 4-byte float in machine byte
        /// order. The request value is 1 and the index is the site.
        /// </summary>
        public bool SetBiasFlowRate(int siteIndex, float rate)
        {
            List<byte> data = new List<byte>();
            data.Add(BiasFlowRatesSize);
            byte descType = Convert.ToByte((int)tBiasFlowDescriptorType.SetBiasFlowRate);
            data.Add(descType);
            data.AddRange(BitConverter.GetBytes(rate));

            return ControlOut((int)Requests.SetBiasFlowSettings, 1, siteIndex, data.ToArray());
        }

        /// <summary>
        /// Reads the 6-byte descriptor and takes the float at offset 2. It returns 1.0 when nothing
        /// comes back and doesn't check the header bytes.
        /// </summary>
        public float GetBiasFlowRate(int siteIndex)
        {
            byte[] data = ControlIn((int)Requests.GetBiasFlowSettings, 0, siteIndex, BiasFlowRatesSize);
            
            if (data == null)
                return 1f;

            return BitConverter.ToSingle(data, 2);
        }

        /// <summary>
        /// BiasFlowOn and BiasFlowOff send the same request with the value 1 or 0 for the given
        /// site.
        /// </summary>
        public bool BiasFlowOn(int siteIndex)
        {
            return ControlOut((int)Requests.BiasFlowControl, 1, siteIndex);
        }

        public bool BiasFlowOff(int siteIndex)
        {
            return ControlOut((int)Requests.BiasFlowControl, 0, siteIndex);
        }
        #endregion

        #region Nebulizer
        /// <summary>
        /// The nebulizer requests also use 1 for start and 0 for stop. A negative site throws
        /// OverflowException from Convert.ToUInt16.
        /// </summary>
        public bool StartNebulizer(int site)
        {
            return ControlOut((int)Requests.NebulizerControl, 1, Convert.ToUInt16(site));
        }

        public bool StopNebulizer(int site)
        {
            return ControlOut((int)Requests.NebulizerControl, 0, Convert.ToUInt16(site));
        }

        /// <summary>
        /// Descriptor bytes: size 10, type 0x30, then volume at offset 2 and duration at offset 6
        /// as floats. GetNebulizerSettings reads the same layout.
        /// </summary>
        public bool SetNebulizerSettings(int site, float volume, float duration)
        {
            List<byte> data = new List<byte>();
            byte descType = Convert.ToByte((int)tNebulizerDescriptorType.NebulizerSettings);
            data.Add(nebulizerSettingsSize);
            data.Add(descType);
            data.AddRange(BitConverter.GetBytes(volume));
            data.AddRange(BitConverter.GetBytes(duration));

            return ControlOut((int)Requests.SetNebulizerSettings, 0x00, (UInt16)site , data.ToArray());
        }

        /// <summary>
        /// Returns true or throws; it never returns false. The reply must be exactly 10 bytes, with
        /// its own size byte equal to 10 and a type byte of 0x30.
        /// </summary>
        public bool GetNebulizerSettings(int site , out float volume , out float duration)
        {
            byte[] data = ControlIn((int)Requests.GetNebulizerSettings, 0x00, site , nebulizerSettingsSize);

            if ((data == null) || (data.Length != nebulizerSettingsSize) || (data[0] != nebulizerSettingsSize) || (data[1] != (byte)tNebulizerDescriptorType.NebulizerSettings))
            {
                throw new InvalidOperationException("Unexpected response from the FinePointe TFOT hardware when getting Nebulizer settings.");
            }

            volume = BitConverter.ToSingle(data, 2);
            duration = BitConverter.ToSingle(data, 6);
            return true;
        }
        #endregion

        #region  Signal Calibrator
        /// <summary>
        /// set the voltage mode during a calibration.
        /// </summary>
        /// <param name="mode">true = volts, false = counts. </param>
        public bool SetVoltageMode(int site, bool mode)
        {
            // The bool becomes 1 or 0 as the request value, with the site as the index. A negative
            // site throws OverflowException.
            return ControlOut((int)Requests.SetVoltageMode, Convert.ToUInt16(mode), Convert.ToUInt16(site));
        }

        /// <summary>
        /// get a bool which indicated the volage mode of the Fine Pointe TFOT unit.
        /// </summary>
        public bool GetVoltageMode(int site)
        {
            // Only a single-byte reply is used. Any nonzero byte reads as true, and a missing or
            // differently sized reply gives false.
            byte[] data = ControlIn((int)Requests.GetVoltageMode, 0, Convert.ToUInt16(site), 1);

            if (data != null && data.Length == 1)
            {
                return BitConverter.ToBoolean(data, 0);
            }
            return false;
        }

        /// <summary>
        /// Reads the committed calibration (request value 0). If the read returns nothing it falls
        /// back to a fresh default SiteCalibration, so a caller can't tell the two apart from the
        /// result.
        /// </summary>
        public SiteCalibration GetCalibration(int site)
        {
             SignalCalibrationDescriptor? descriptor = SignalCalibrationDescriptor.Read(this, (UInt16)site);

             if (descriptor.HasValue)
                 return descriptor.Value.ToSiteCalibration();

            return SiteCalibration.Default;
        }

        /// <summary>
        /// Converts the calibration into the 110-byte descriptor and writes it. Sites of 2 or more
        /// throw from the descriptor's Write.
        /// </summary>
        public bool SetCalibration(SiteCalibration calibration, int site)
        {
            return SignalCalibrationDescriptor.FromSiteCalibration(calibration).Write(this, (UInt16)site);
        }

        /// <summary>
        /// Both outputs stay 0.0 when the descriptor can't be read, and the return value says which
        /// case happened.
        /// </summary>
        public bool GetSignalCalibratorInformation(out float calibratorVolume, out float calibratorPressure)
        {
            calibratorPressure = 0.0f;
            calibratorVolume = 0.0f;

            SignalCalibratorInformationDescriptor? descriptor = SignalCalibratorInformationDescriptor.Read(this);
            if (descriptor.HasValue)
            {
                calibratorVolume = descriptor.Value.CalibratorVolume;
                calibratorPressure = descriptor.Value.CalibratorPressure;

                return true;
            }
            return false;
        }

        /// <summary>
        /// The size and type header bytes are filled in by the descriptor's Write, not here.
        /// </summary>
        public bool SetSignalCalibratorInformation(float calibratorVolume, float calibratorPressure)
        {
            SignalCalibratorInformationDescriptor descriptor = new SignalCalibratorInformationDescriptor();
            descriptor.CalibratorPressure = calibratorPressure;
            descriptor.CalibratorVolume = calibratorVolume;

            return descriptor.Write(this);
        }

        /// <summary>
        /// Sends the date as DateTime ticks. The site is remembered only after a successful
        /// transfer, and GetCalibrationStatus depends on it.
        /// </summary>
        public bool OpenCalibration(int site , DateTime date)
        {
            List<byte> data = new List<byte>();
            data.Add(openSignalCalibrationSize);
            byte descType = Convert.ToByte((int)tSignalCalibratorDescriptorType.OpenCalibration);
            data.Add(descType);
            data.AddRange(BitConverter.GetBytes(date.Ticks));
            
            if (ControlOut((int)Requests.OpenSignalCalibration, 1, site, data.ToArray()))
            {
                signalCalibrationSite = site;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sends save as 1 or 0 for the site. signalCalibrationSite is left unchanged.
        /// </summary>
        public bool CloseCalibration(int site , bool save)
        {
            return ControlOut((int)Requests.CloseSignalCalibration, Convert.ToUInt16(save ? 1 : 0 ), Convert.ToUInt16(site));
        }

        /// <summary>
        /// Sent as the request value of SignalCalibrationControl. AbortCalibration sends 0, which
        /// none of these members use.
        /// </summary>
        public enum Procedure
        {
            Pressure = 0x01,
            Flow = 0x02,
            StandardImpedance = 0x03,
            Impedance = 0x04
        }

        public bool StartCalibration(int site , Procedure p)
        {
            return ControlOut((int)Requests.SignalCalibrationControl, (int)p, Convert.ToUInt16(site));
        }

        public bool AbortCalibration(int site)
        {
            return ControlOut((int)Requests.SignalCalibrationControl, 0, Convert.ToUInt16(site));
        }

        /// <summary>
        /// Throws unless site matches the site recorded by OpenCalibration. The request itself goes
        /// out with index 0, so the site isn't sent to the device.
        /// </summary>
        public CalibrationStatus GetCalibrationStatus(int site)
        {
            if (!(signalCalibrationSite == site))
            {
                throw new Exception("Site not calibrating");
            }

            // Reply layout: [0] length, [1] type 0x22, [2] state code, [3] status string index,
            // [4] detail string index, [5] percent complete.
            byte[] data = ControlIn((int)Requests.GetCalibratorStatus, 0, 0, 6);
            if (data == null)
                return null;

            // The length byte must equal the number of bytes actually received. A short reply
            // therefore fails here before the fixed indexes below are read.
            if ((data[0] != data.Length) || (data[1] != (byte)tSignalCalibratorDescriptorType.CalibrationStatus))
                throw new Exception("Unexpected data returned from FinePointe TFOT unit");

            // A string index of 0 means the device sent no text, so the fixed text or the empty
            // string is kept and no string descriptor is fetched.
            string status = "Wait to begin";
            if (data[3] != 0)
                status = GetStringDescriptor(data[3]);

            string detail = "";
            if (data[4] != 0)
                detail = GetStringDescriptor(data[4]);

            CalibrationStatus.CalibrationState state = CalibrationStatus.CalibrationState.WaitingToBegin;

            // Codes 1 to 7 match the CalibrationState values one to one. Any other code, including
            // 0, reads as WaitingToBegin.
            switch (data[2])
            {
                case 1:
                    state = CalibrationStatus.CalibrationState.Running;
                    break;
                case 2:
                    state = CalibrationStatus.CalibrationState.Cancelled;
                    break;
                case 3:
                    state = CalibrationStatus.CalibrationState.Failed;
                    break;
                case 4:
                    state = CalibrationStatus.CalibrationState.PressuresComplete;
                    break;
                case 5:
                    state = CalibrationStatus.CalibrationState.FlowsComplete;
                    break;
                case 6:
                    state = CalibrationStatus.CalibrationState.StandardImpedanceComplete;
                    break;
                case 7:
                    state = CalibrationStatus.CalibrationState.Complete;
                    break;
                default:
                    state = CalibrationStatus.CalibrationState.WaitingToBegin;
                    break;
            }

            return new CalibrationStatus(state, status, detail, data[5]);
        }

        /// <summary>
        /// Same transfer as GetCalibration but with request value 1. Unlike GetCalibration, it
        /// returns null when nothing can be read.
        /// </summary>
        public SiteCalibration GetInterimCalibration(int site)
        {
            SignalCalibrationDescriptor? descriptor = SignalCalibrationDescriptor.ReadInterim(this, (UInt16)site);

            if (descriptor.HasValue)
                return descriptor.Value.ToSiteCalibration();

            return null;
        }

        /// <summary>
        /// Immutable snapshot built by GetCalibrationStatus from one status reply.
        /// </summary>
        public class CalibrationStatus
        {
            private CalibrationState state;

            private string status;

            private string detail;

            private int percentComplete;

            public CalibrationStatus(CalibrationState state, string status, string detail, int percentComplete)
            {
                this.state = state;
                this.status = status;
                this.detail = detail;
                this.percentComplete = percentComplete;
            }

            public CalibrationState State
            {
                get
                {
                    return state;
                }
            }

            public string Status
            {
                get
                {
                    return status;
                }
            }

            public string Detail
            {
                get
                {
                    return detail;
                }
            }

            public int PercentComplete
            {
                get
                {
                    return percentComplete;
                }
            }

            /// <summary>
            /// The numbers match the state codes in byte 2 of the status reply.
            /// </summary>
            public enum CalibrationState
            {
                WaitingToBegin = 0,
                Running = 1,
                Cancelled = 2,
                Failed = 3,
                PressuresComplete = 4,
                FlowsComplete = 5,
                StandardImpedanceComplete = 6,
                Complete = 7,
            }
        }

        /// <summary>
        /// Packed wire image of a site calibration, 110 bytes: 2 header bytes, four 16-byte
        /// SignalCalibration blocks, a 32-byte PipeFlowCalibration, an 8-byte date and a 4-byte
        /// impedance. FromArray and ToBinaryArray must keep exactly this field order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential , Pack = 1)]
        private struct SignalCalibrationDescriptor
        {
            private byte size;
            private byte descriptorType;

            [StructLayout(LayoutKind.Sequential , Pack = 1)]
            public struct SignalCalibration
            {
                public float Voltage0;
                public float Unit0;
                public float Voltage1;
                public float Unit1;
            }
            
            [StructLayout(LayoutKind.Sequential , Pack = 1)]
            public struct PipeFlowCalibration
            {
                public float ZeroPressureVoltage;
                public float Sample1DeltaVoltage;
                public float Sample1Flow;
                public float Sample2DeltaVoltage;
                public float Sample2Flow;
                public float maxVoltage;
                public float minVoltage;
                public float QuantumVoltage;
            }
            
            public SignalCalibration NasalFlow;
            public SignalCalibration NasalPressure;
            public SignalCalibration ThoracicPressure;
            public PipeFlowCalibration NasalBiasFlow;
            public SignalCalibration ReservoirPressure;
            public Int64 CalibrationDate;
            public float StandardImpedance;

            private static byte SignalCalibrationSize = 110;
            /// <summary>
            /// Requests up to 110 bytes for the site. FromArray throws if the reply's size byte is
            /// not 110 or its type is not 0x23.
            /// </summary>
            public static SignalCalibrationDescriptor? Read(FinePointeTFOTDriver dev , UInt16 site)
            {
                byte[] data = dev.ControlIn((int)Requests.GetSignalCalibration, 0 , site , SignalCalibrationSize);

                if (data == null)
                {
                    Debug.WriteLine("the signal calibration can not be read.");
                    return null;
                }

                return FromArray(data);
            }

            public static SignalCalibrationDescriptor? ReadInterim(FinePointeTFOTDriver dev, UInt16 site)
            {
                byte[] data = dev.ControlIn((int)Requests.GetSignalCalibration, 1, site, SignalCalibrationSize);

                if (data == null)
                {
                    Debug.WriteLine("the interim signal calibration can not be read.");
                    return null;
                }

                return FromArray(data);
            }


            /// <summary>
            /// conver the SignalCalibrationDescriptor to a SiteCalibration object.
            /// </summary>
            public SiteCalibration ToSiteCalibration()
            {
                // Starts from a default SiteCalibration and overwrites only the two samples of
                // each linear signal. Voltage limits are set to ±2.048, and QuantizationVoltage
                // keeps its default. CalibrationDate is not carried over.
                SiteCalibration site = new SiteCalibration();

                site.NasalFlow.Samples[0].Unit = NasalFlow.Unit0;
                site.NasalFlow.Samples[0].Voltage = NasalFlow.Voltage0;
                site.NasalFlow.Samples[1].Unit = NasalFlow.Unit1;
                site.NasalFlow.Samples[1].Voltage = NasalFlow.Voltage1;
                site.NasalFlow.MaximumVoltage = 2.048f;
                site.NasalFlow.MinimumVoltage = -2.048f;

                site.NasalPressure.Samples[0].Unit = NasalPressure.Unit0;
                site.NasalPressure.Samples[0].Voltage = NasalPressure.Voltage0;
                site.NasalPressure.Samples[1].Unit = NasalPressure.Unit1;
                site.NasalPressure.Samples[1].Voltage = NasalPressure.Voltage1;
                site.NasalPressure.MaximumVoltage = 2.048f;
                site.NasalPressure.MinimumVoltage = -2.048f;

                site.ThoracicPressure.Samples[0].Unit = ThoracicPressure.Unit0;
                site.ThoracicPressure.Samples[0].Voltage = ThoracicPressure.Voltage0;
                site.ThoracicPressure.Samples[1].Unit = ThoracicPressure.Unit1;
                site.ThoracicPressure.Samples[1].Voltage = ThoracicPressure.Voltage1;
                site.ThoracicPressure.MaximumVoltage = 2.048f;
                site.ThoracicPressure.MinimumVoltage = -2.048f;

                // Only the zero voltage, the two samples and the quantum come from the device. The
                // limits are fixed at -2.048 and 2.048, and the stored maxVoltage and minVoltage
                // are ignored. The constructor also computes the curve coefficients.
                site.NasalBiasFlow = new FinePointeTFOTDriver.PipeFlowCalibration(NasalBiasFlow.ZeroPressureVoltage ,
                    NasalBiasFlow.Sample1DeltaVoltage , NasalBiasFlow.Sample1Flow , NasalBiasFlow.Sample2DeltaVoltage , NasalBiasFlow.Sample2Flow,
                    -2.048f, 2.048f , NasalBiasFlow.QuantumVoltage);

                site.ReservoirPressure.Samples[0].Unit = ReservoirPressure.Unit0;
                site.ReservoirPressure.Samples[0].Voltage = ReservoirPressure.Voltage0;
                site.ReservoirPressure.Samples[1].Unit = ReservoirPressure.Unit1;
                site.ReservoirPressure.Samples[1].Voltage = ReservoirPressure.Voltage1;
                site.ReservoirPressure.MaximumVoltage = 2.048f;
                site.ReservoirPressure.MinimumVoltage = -2.048f;

                site.StandardImpedance = StandardImpedance;

                return site;
            }

            /// <summary>
            /// The calibration date is not copied and stays zero.
            /// </summary>
            public static SignalCalibrationDescriptor FromSiteCalibration(SiteCalibration site)
            {
                // For the four linear signals only the sample pairs are copied; their voltage
                // limits and quantization are not. The bias flow block also copies its limits and
                // quantum.
                SignalCalibrationDescriptor descriptor = new SignalCalibrationDescriptor();

                descriptor.size = SignalCalibrationSize;
                descriptor.descriptorType = (byte)tSignalCalibratorDescriptorType.ChamberCalibration;

                descriptor.NasalFlow.Unit0 = site.NasalFlow.Samples[0].Unit;
                descriptor.NasalFlow.Voltage0 = site.NasalFlow.Samples[0].Voltage;
                descriptor.NasalFlow.Unit1 = site.NasalFlow.Samples[1].Unit;
                descriptor.NasalFlow.Voltage1 = site.NasalFlow.Samples[1].Voltage;

                descriptor.NasalPressure.Unit0 = site.NasalPressure.Samples[0].Unit;
                descriptor.NasalPressure.Voltage0 = site.NasalPressure.Samples[0].Voltage;
                descriptor.NasalPressure.Unit1 = site.NasalPressure.Samples[1].Unit;
                descriptor.NasalPressure.Voltage1 = site.NasalPressure.Samples[1].Voltage;

                descriptor.ThoracicPressure.Unit0 = site.ThoracicPressure.Samples[0].Unit;
                descriptor.ThoracicPressure.Voltage0 = site.ThoracicPressure.Samples[0].Voltage;
                descriptor.ThoracicPressure.Unit1 = site.ThoracicPressure.Samples[1].Unit;
                descriptor.ThoracicPressure.Voltage1 = site.ThoracicPressure.Samples[1].Voltage;

                descriptor.NasalBiasFlow.ZeroPressureVoltage = site.NasalBiasFlow.ZeroPressureVoltage;
                descriptor.NasalBiasFlow.Sample1Flow = site.NasalBiasFlow.Samples[0].Flow;
                descriptor.NasalBiasFlow.Sample1DeltaVoltage = site.NasalBiasFlow.Samples[0].DeltaVoltage;
                descriptor.NasalBiasFlow.Sample2Flow = site.NasalBiasFlow.Samples[1].Flow;
                descriptor.NasalBiasFlow.Sample2DeltaVoltage = site.NasalBiasFlow.Samples[1].DeltaVoltage;
                descriptor.NasalBiasFlow.maxVoltage = site.NasalBiasFlow.MaximumVoltage;
                descriptor.NasalBiasFlow.minVoltage = site.NasalBiasFlow.MinimumVoltage;
                descriptor.NasalBiasFlow.QuantumVoltage = site.NasalBiasFlow.QuantumVoltage;

                descriptor.ReservoirPressure.Unit0 = site.ReservoirPressure.Samples[0].Unit;
                descriptor.ReservoirPressure.Voltage0 = site.ReservoirPressure.Samples[0].Voltage;
                descriptor.ReservoirPressure.Unit1 = site.ReservoirPressure.Samples[1].Unit;
                descriptor.ReservoirPressure.Voltage1 = site.ReservoirPressure.Samples[1].Voltage;

                descriptor.StandardImpedance = site.StandardImpedance;

                return descriptor;
            }

            /// <summary>
            /// The site must be 0 or 1, otherwise it throws. Size and type are set on this copy of
            /// the struct just before serializing, so a descriptor from FromSiteCalibration or
            /// FromArray goes out the same way.
            /// </summary>
            public bool Write(FinePointeTFOTDriver device , UInt16 site)
            {
                if (site >= MaximumSites)
                {
                    throw new Exception("Unexpected site index.");
                }

                // The size is recomputed from the packed struct, which is 110 bytes, the length
                // ToBinaryArray writes.
                size = Convert.ToByte(Marshal.SizeOf(this));
                descriptorType = (byte)tSignalCalibratorDescriptorType.ChamberCalibration;

                return device.ControlOut((int)Requests.SetSignalCalibration, 0x00, site, ToBinaryArray());
            }

            /// <summary>
            /// Reads fields in the struct's order using machine byte order. The header is checked
            /// first, and a reply shorter than 110 bytes makes BitConverter throw partway through.
            /// </summary>
            private static SignalCalibrationDescriptor? FromArray(byte[] data)
            {
                SignalCalibrationDescriptor descriptor = new SignalCalibrationDescriptor();

                int index = 0;

                descriptor.size = data[index++];

                if (descriptor.size != SignalCalibrationSize)
                    throw new Exception(string.Format("The size is not expected {0}.", descriptor.size));

                descriptor.descriptorType = data[index++];

                if (descriptor.descriptorType != Convert.ToByte((int)tSignalCalibratorDescriptorType.ChamberCalibration))
                    throw new Exception(string.Format("The description type is not expected {0}.", descriptor.descriptorType));

                // Each SignalCalibration block goes voltage then unit for sample 0, then voltage
                // and unit for sample 1, 16 bytes per block.
                descriptor.NasalFlow.Voltage0 = BitConverter.ToSingle(data, index);
                index += 4;
                descriptor.NasalFlow.Unit0 = BitConverter.ToSingle(data, index);
                index += 4;
                descriptor.NasalFlow.Voltage1 = BitConverter.ToSingle(data, index);
                index += 4;
                descriptor.NasalFlow.Unit1 = BitConverter.ToSingle(data, index);
                index += 4;

                descriptor.NasalPressure.Voltage0 = BitConverter.ToSingle(data, index);
                index += 4;
                descriptor.NasalPressure.Unit0 = BitConverter.ToSingle(data, index);
                index += 4;
                descriptor.NasalPressure.Voltage1 = BitConverter.ToSingle(data, index);
                index += 4;
                descriptor.NasalPressure.Unit1 = BitConverter.ToSingle(data, index);
                index += 4;

                descriptor.ThoracicPressure.Voltage0 = BitConverter.ToSingle(data, index);
                index += 4;
                descriptor.ThoracicPressure.Unit0 = BitConverter.ToSingle(data, index);
                index += 4;
                descriptor.ThoracicPressure.Voltage1 = BitConverter.ToSingle(data, index);
                index += 4;
                descriptor.ThoracicPressure.Unit1 = BitConverter.ToSingle(data, index);
                index += 4;

                descriptor.NasalBiasFlow.ZeroPressureVoltage = BitConverter.ToSingle(data, index);
                index += 4;
                descriptor.NasalBiasFlow.Sample1DeltaVoltage = BitConverter.ToSingle(data, index);
                index += 4;
                descriptor.NasalBiasFlow.Sample1Flow = BitConverter.ToSingle(data, index);
                index += 4;
                descriptor.NasalBiasFlow.Sample2DeltaVoltage = BitConverter.ToSingle(data, index);
                index += 4;
                descriptor.NasalBiasFlow.Sample2Flow = BitConverter.ToSingle(data, index);
                index += 4;
                descriptor.NasalBiasFlow.maxVoltage = BitConverter.ToSingle(data, index);
                index += 4;
                descriptor.NasalBiasFlow.minVoltage = BitConverter.ToSingle(data, index);
                index += 4;
                descriptor.NasalBiasFlow.QuantumVoltage = BitConverter.ToSingle(data, index);
                index += 4;

                descriptor.ReservoirPressure.Voltage0 = BitConverter.ToSingle(data, index);
                index += 4;
                descriptor.ReservoirPressure.Unit0 = BitConverter.ToSingle(data, index);
                index += 4;
                descriptor.ReservoirPressure.Voltage1 = BitConverter.ToSingle(data, index);
                index += 4;
                descriptor.ReservoirPressure.Unit1 = BitConverter.ToSingle(data, index);
                index += 4;

                // The Int64 date sits at offset 2 + 64 + 32 = 98, and the impedance float at 106
                // ends the 110 bytes.
                descriptor.CalibrationDate = BitConverter.ToInt64(data, index);
                index += 8;
                descriptor.StandardImpedance = BitConverter.ToSingle(data, index);

                return descriptor;
            }

            /// <summary>
            /// Serializes field by field in the same order FromArray reads, giving 110 bytes. The
            /// header values set by Write come first.
            /// </summary>
            private byte[] ToBinaryArray()
            {
                List<byte> data = new List<byte>();

                data.Add(size);
                data.Add(descriptorType);
                data.AddRange(BitConverter.GetBytes(NasalFlow.Voltage0));
                data.AddRange(BitConverter.GetBytes(NasalFlow.Unit0));
                data.AddRange(BitConverter.GetBytes(NasalFlow.Voltage1));
                data.AddRange(BitConverter.GetBytes(NasalFlow.Unit1));
                data.AddRange(BitConverter.GetBytes(NasalPressure.Voltage0));
                data.AddRange(BitConverter.GetBytes(NasalPressure.Unit0));
                data.AddRange(BitConverter.GetBytes(NasalPressure.Voltage1));
                data.AddRange(BitConverter.GetBytes(NasalPressure.Unit1));
                data.AddRange(BitConverter.GetBytes(ThoracicPressure.Voltage0));
                data.AddRange(BitConverter.GetBytes(ThoracicPressure.Unit0));
                data.AddRange(BitConverter.GetBytes(ThoracicPressure.Voltage1));
                data.AddRange(BitConverter.GetBytes(ThoracicPressure.Unit1));
                data.AddRange(BitConverter.GetBytes(NasalBiasFlow.ZeroPressureVoltage));
                data.AddRange(BitConverter.GetBytes(NasalBiasFlow.Sample1DeltaVoltage));
                data.AddRange(BitConverter.GetBytes(NasalBiasFlow.Sample1Flow));
                data.AddRange(BitConverter.GetBytes(NasalBiasFlow.Sample2DeltaVoltage));
                data.AddRange(BitConverter.GetBytes(NasalBiasFlow.Sample2Flow));
                data.AddRange(BitConverter.GetBytes(NasalBiasFlow.maxVoltage));
                data.AddRange(BitConverter.GetBytes(NasalBiasFlow.minVoltage));
                data.AddRange(BitConverter.GetBytes(NasalBiasFlow.QuantumVoltage));
                data.AddRange(BitConverter.GetBytes(ReservoirPressure.Voltage0));
                data.AddRange(BitConverter.GetBytes(ReservoirPressure.Unit0));
                data.AddRange(BitConverter.GetBytes(ReservoirPressure.Voltage1));
                data.AddRange(BitConverter.GetBytes(ReservoirPressure.Unit1));
                data.AddRange(BitConverter.GetBytes(CalibrationDate));
                data.AddRange(BitConverter.GetBytes(StandardImpedance));

                return data.ToArray();
            }
        }

        /// <summary>
        /// Packed 10-byte descriptor: size, type 0x20, calibrator volume and calibrator pressure.
        /// It is read and written whole through the struct-typed ControlIn and ControlOut
        /// overloads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential , Pack = 1)]
        private struct SignalCalibratorInformationDescriptor
        {
            private byte Size;

            private byte DescriptorType;

            public float CalibratorVolume;
            
            public float CalibratorPressure;

            public static SignalCalibratorInformationDescriptor? Read(FinePointeTFOTDriver dev)
            {
                // The reply is returned as a boxed struct, or null when the transfer fails. The
                // header bytes are not checked.
                object obj = dev.ControlIn((int)Requests.GetCalibratorInformation, 0, 0, typeof(SignalCalibratorInformationDescriptor));

                if (obj == null)
                    return null;

                return (SignalCalibratorInformationDescriptor)obj;
            }

            /// <summary>
            /// Write fills in Size from the packed layout (10) and the type before sending the
            /// whole struct.
            /// </summary>
            public bool Write(FinePointeTFOTDriver dev)
            {
                Size = Convert.ToByte(System.Runtime.InteropServices.Marshal.SizeOf(this));
                DescriptorType = (byte)tSignalCalibratorDescriptorType.CalibratorInformation;

                return dev.ControlOut((int)Requests.SetCalibratorInformation, 0, 0, this);
            }
        }
        #endregion

        #region useful members
        /// <summary>
        /// Selects what GetDiagnostic does. QueueSize and NackIn read a byte, and NackOut sends a
        /// fixed payload.
        /// </summary>
        public enum Diagnostic
        {
            QueueSize = 0x00,
            NackIn = 0x01,
            NackOut = 0x02
        }

        /// <summary>
        /// Returns null when a transfer fails or the value is not handled. QueueSize also needs a
        /// reply of exactly one byte; otherwise it writes the last Win32 error message to the debug
        /// output.
        /// </summary>
        public Nullable<byte> GetDiagnostic(Diagnostic value)
        {
            byte[] data = null;
            switch (value)
            {
                case Diagnostic.NackIn:
                    data = ControlIn((int)Requests.GetDiagnostics, 0x00, 0x01, 0x01);
                    if (data == null)
                        return null;
                    return data[0];
                case Diagnostic.QueueSize:
                    data = ControlIn((int)Requests.GetDiagnostics, 0x00, 0x00, 0x01);
                    if (data == null)
                        return null;
                    if (data.Length != 1)
                    {
                        Debug.WriteLine(string.Format("Last Error: {0}", new System.ComponentModel.Win32Exception().Message));
                        return null;
                    }
                    return data[0];
                case Diagnostic.NackOut:
                    // Sends a fixed six-byte payload with request index 1. It returns 1 when the
                    // transfer succeeds.
                    if (ControlOut((int)Requests.SetDiagnostics, 0x00, 0x01, new byte[] { 0x49, 0x03, 0x02, 0x06, 0x02, 0x04 }))
                        return 1;
                    return null;
                default:
                    return null;
            }
        }
        #endregion

        #region GetSet

        /// <summary>
        /// In-memory calibration of one site. The descriptor converts it to and from the 110-byte
        /// wire form. The parameterless constructor builds the defaults, and each access to Default
        /// or DemoDevice returns a new instance.
        /// </summary>
        public class SiteCalibration
        {
            public SignalCalibration ThoracicPressure;

            public SignalCalibration NasalFlow;

            public SignalCalibration NasalPressure;

            public PipeFlowCalibration NasalBiasFlow;
            
            public SignalCalibration ReservoirPressure;
            
            /// <summary>
            /// Kept unless a caller or ToSiteCalibration overwrites it. FromSiteCalibration sends
            /// it to the device.
            /// </summary>
            public float StandardImpedance = 0.214f;
            
            public SiteCalibration(SignalCalibration thoracic, SignalCalibration nasal, SignalCalibration nasalPressure,
                 PipeFlowCalibration nasalBiasFlow, SignalCalibration reservoirPressure)
            {
                ThoracicPressure = thoracic;
                NasalFlow = nasal;
                NasalPressure = nasalPressure;
                NasalBiasFlow = nasalBiasFlow;
                ReservoirPressure = reservoirPressure;
            }

            public SiteCalibration()
            {
                // Each default linear signal maps 0 V to 0 and 1 V to 1, with limits 0 to 5 V and
                // the same quantization.
                ThoracicPressure = new SignalCalibration(new SignalCalibration.Pair[] { new SignalCalibration.Pair(0.0f, 0.0f), new SignalCalibration.Pair(1.0f, 1.0f) }, 0.0f, 5.0f, 0.00007629395f);

                NasalFlow = new SignalCalibration(new SignalCalibration.Pair[] { new SignalCalibration.Pair(0.0f, 0.0f), new SignalCalibration.Pair(1.0f, 1.0f) }, 0.0f, 5.0f, 0.00007629395f);

                NasalPressure = new SignalCalibration(new SignalCalibration.Pair[] { new SignalCalibration.Pair(0.0f, 0.0f), new SignalCalibration.Pair(1.0f, 1.0f) }, 0.0f, 5.0f, 0.00007629395f);

                // The default bias flow samples are symmetric (-2.048 V at -2500, 2.048 V at
                // 2500), which makes the fitted coefficient a exactly zero and the conversion
                // linear.
                NasalBiasFlow = new PipeFlowCalibration(0.0f, -2.048f, -2500.0f, 2.048f, 2500.0f, -2.048f, 2.048f, 0.00007629395f);

                ReservoirPressure = new SignalCalibration(new SignalCalibration.Pair[] { new SignalCalibration.Pair(0.0f, 0.0f), new SignalCalibration.Pair(1.0f, 1.0f) }, 0.0f, 5.0f, 0.00007629395f);
            }

            public static SiteCalibration Default
            {
                get
                {
                    return new SiteCalibration();
                }
            }

            /// <summary>
            /// Constructor argument order is thoracic, nasal flow, nasal pressure, bias flow,
            /// reservoir. Each linear signal maps ±2.048 V to a symmetric range such as ±70 for
            /// thoracic pressure.
            /// </summary>
            public static SiteCalibration DemoDevice
            {
                get
                {
                    return new SiteCalibration(new SignalCalibration(new SignalCalibration.Pair[] { new SignalCalibration.Pair(-2.048f, -70), new SignalCalibration.Pair(2.048f, 70) }, -2.048f, 2.048f, 0.0021362305f),
                        new SignalCalibration(new SignalCalibration.Pair[] { new SignalCalibration.Pair(-2.048f, -10), new SignalCalibration.Pair(2.048f, 10) }, -2.048f, 2.048f, 0.00030517578f),
                        new SignalCalibration(new SignalCalibration.Pair[] { new SignalCalibration.Pair(-2.048f, -5), new SignalCalibration.Pair(2.048f, 5) }, -2.048f, 2.048f, 0.00015258789f),
                        new PipeFlowCalibration(0f, -2.048f, -2500, 2.048f, 2500, -2.048f, 2.048f, 0.00007629395f),
                        new SignalCalibration(new SignalCalibration.Pair[] { new SignalCalibration.Pair(-2.048f, -200f), new SignalCalibration.Pair(2.048f, 200f) }, -2.048f, 2.048f, 0.0061035156f));
                }
            }
        }

        /// <summary>
        /// Linear mapping defined by its sample pairs. ToSiteCalibration and FromSiteCalibration
        /// use exactly the first two samples.
        /// </summary>
        public class SignalCalibration
        {
            public Pair[] Samples;

            public float MinimumVoltage;

            public float MaximumVoltage;

            public float QuantizationVoltage;

            public SignalCalibration(Pair[] samples, float minVoltage, float maxVoltage, float quantVoltage)
            {
                Samples = samples;
                MinimumVoltage = minVoltage;
                MaximumVoltage = maxVoltage;
                QuantizationVoltage = quantVoltage;
            }

            public class Pair
            {
                public float Voltage;
                public float Unit;

                public Pair(float voltage, float unit)
                {
                    Voltage = voltage;
                    Unit = unit;
                }
            }
        }

        /// <summary>
        /// Bias flow calibration as the quadratic deltaVoltage = a·flow² + b·flow, which passes
        /// through the origin. It is fitted to two samples when constructed and inverted by
        /// DeltaVoltageToFlow. The fields are read-only after construction.
        /// </summary>
        public class PipeFlowCalibration
        {
            private float zeroPressureVoltage;

            private Pair[] samples;

            private float maximumVoltage;

            private float minimumVoltage;

            private float quantumVoltage;

            //deltaVoltage = a*flow^2 + b*flow
            private double a;

            private double b;

            public PipeFlowCalibration(float zeroPressureVoltage, float deltaVoltage1, float flow1, float deltaVoltage2, float flow2, float minVoltage, float maxVoltage, float quantVoltage)
            {
                this.zeroPressureVoltage = zeroPressureVoltage;
                samples =
                    new PipeFlowCalibration.Pair[]
                    {
                        new PipeFlowCalibration.Pair(deltaVoltage1, flow1),
                        new PipeFlowCalibration.Pair(deltaVoltage2, flow2)
                    };
                maximumVoltage = maxVoltage;
                minimumVoltage = minVoltage;
                quantumVoltage = quantVoltage;
                // Coefficients are computed once here. Samples returns the live array, so changing
                // a Pair later would not refit the curve.
                ComputeCoefficients();
            }

            public float ZeroPressureVoltage
            {
                get
                {
                    return zeroPressureVoltage;
                }
            }

            public Pair[] Samples
            {
                get
                {
                    return samples;
                }
            }

            public float MaximumVoltage
            {
                get
                {
                    return maximumVoltage;
                }
            }

            public float MinimumVoltage
            {
                get
                {
                    return minimumVoltage;
                }
            }

            public float QuantumVoltage
            {
                get
                {
                    return quantumVoltage;
                }
            }

            /// <summary>
            /// Cramer's rule for a·f² + b·f = v through both samples. The determinant is f1·f2·(f1
            /// − f2). It is zero when either flow is 0 or both flows are equal, and then the float
            /// division gives infinity or NaN rather than throwing.
            /// </summary>
            private void ComputeCoefficients()
            {
                // Worked default: f1 = -2500, v1 = -2.048, f2 = 2500, v2 = 2.048. The numerator of
                // a is -5120 + 5120 = 0, and b = 2.56e7 / 3.125e10 = 0.0008192.
                float den = Samples[0].Flow * Samples[0].Flow * Samples[1].Flow - Samples[1].Flow * Samples[1].Flow * Samples[0].Flow;
                a = (Samples[0].DeltaVoltage * Samples[1].Flow - Samples[0].Flow * Samples[1].DeltaVoltage) / den;
                b = (Samples[0].Flow * Samples[0].Flow * Samples[1].DeltaVoltage - Samples[1].Flow * Samples[1].Flow * Samples[0].DeltaVoltage) / den;
            }

            public double VoltageToFlow(double voltage)
            {
                return DeltaVoltageToFlow(voltage - ZeroPressureVoltage);
            }

            /// <summary>
            /// Subtracting ZeroPressureVoltage first, as VoltageToFlow does, gives the deltaVoltage
            /// expected here. With the default b = 0.0008192, a delta of 1.024 V gives a flow of
            /// 1250.
            /// </summary>
            public double DeltaVoltageToFlow(double deltaVoltage)
            {
                // When a is exactly zero, as with the default linear samples, the curve is the line
                // deltaVoltage = b*flow.
                if (a == 0.0)
                    return deltaVoltage / b;
                // Every branch is arranged so that the value under the square root is b² +
                // 4·|a|·|deltaVoltage|, so Math.Sqrt never gets a negative number. The signs of a,
                // b and the delta pick which quadratic is solved and which root is taken.
                if ((a >= 0.0) && (b >= 0))
                {
                    if (deltaVoltage < 0)
                    {
                        // Solves −a·f² + b·f = deltaVoltage, which gives a negative flow. Example:
                        // a = 1, b = 0, delta = -4 gives (0 + 4) / -2 = -2.
                        return ((-1.0 * b) + (Math.Sqrt((b * b) - (4.0 * a * deltaVoltage)))) / (-2.0 * a);
                    }
                    else
                    {
                        // Solves a·f² + b·f = deltaVoltage on the positive side. Example: a = 1, b
                        // = 0, delta = 4 gives (0 + 4) / 2 = 2.
                        return ((-1.0 * b) + (Math.Sqrt((b * b) + (4.0 * a * deltaVoltage)))) / (2.0 * a);
                    }
                }
                else if ((a >= 0.0) && (b < 0))
                {
                    // With b negative, the root with the minus sign in front of the square root is
                    // taken instead.
                    if (deltaVoltage < 0.0)
                    {
                        return ((-1.0 * b) - (Math.Sqrt((b * b) - (4.0 * a * deltaVoltage)))) / (-2.0 * a);
                    }
                    else
                    {
                        return ((-1.0 * b) - (Math.Sqrt((b * b) + (4.0 * a * deltaVoltage)))) / (2.0 * a);
                    }
                }
                else if ((a < 0.0) && (b >= 0))
                {
                    // When a is negative the sign tests on deltaVoltage flip. A positive delta
                    // then takes the −a form, so the value under the root stays non-negative.
                    if (deltaVoltage > 0.0)
                    {
                        return ((-1.0 * b) + (Math.Sqrt((b * b) - (4.0 * a * deltaVoltage)))) / (-2.0 * a);
                    }
                    else
                    {
                        return ((-1.0 * b) + (Math.Sqrt((b * b) + (4.0 * a * deltaVoltage)))) / (2.0 * a);
                    }
                }
                else
                {
                    // a < 0 and b < 0: the same sign flip as the branch above, combined with the
                    // minus-root choice used for negative b.
                    if (deltaVoltage > 0.0)
                    {
                        return ((-1.0 * b) - (Math.Sqrt((b * b) - (4.0 * a * deltaVoltage)))) / (-2.0 * a);
                    }
                    else
                    {
                        return ((-1.0 * b) - (Math.Sqrt((b * b) + (4.0 * a * deltaVoltage)))) / (2.0 * a);
                    }
                }
            }

            /// <summary>
            /// One calibration point: the voltage difference from the zero-pressure voltage, and
            /// its flow.
            /// </summary>
            public class Pair
            {
                private float deltaVoltage;

                private float flow;

                public Pair(float deltaVoltage, float flow)
                {
                    this.deltaVoltage = deltaVoltage;
                    this.flow = flow;
                }

                public float DeltaVoltage
                {
                    get
                    {
                        return deltaVoltage;
                    }
                }

                public float Flow
                {
                    get
                    {
                        return flow;
                    }
                }
            }
        }
        #endregion

        #region Forcing Function Member

        /// <summary>
        /// Wire form of one page of the forcing function. It has an 8-byte header (size 0x08, type
        /// 0x21, total byte length, total sample count, first sample index) followed by Int16
        /// samples.
        /// </summary>
        private class ForcingFunctionDescriptor
        {
            private short TotalSamples;

            private short FirstIndex;

            private short[] Samples;

            #region private operation

            /// <summary>
            /// Samples per written page. A full page is 8 + 64·2 = 136 bytes.
            /// </summary>
            private const int BlockSize = 0x40;

            private ForcingFunctionDescriptor(short totalSamples, short firstIndex, short[] samples)
            {
                TotalSamples = totalSamples;
                FirstIndex = firstIndex;
                Samples = samples;
            }

            /// <summary>
            /// Throws ArgumentException when the reply is shorter than 8 bytes, has the wrong
            /// header size or type, or its total length doesn't match the bytes consumed.
            /// </summary>
            private ForcingFunctionDescriptor(byte[] data)
            {
                if (data.Length < 8)
                    throw new ArgumentException("data array is too small for the ForcingFunctionDescriptor.");

                int index = 0;

                byte headerSize = data[index++];

                if (headerSize != 0x08)
                    throw new ArgumentException("data array has an invalid HeaderSize for the ForcingFunctionDescriptor.");

                byte descriptorType = data[index++];

                if (descriptorType != 0x21)
                    throw new ArgumentException("data array has an invalid DescriptorType for the ForcingFunctionDescriptor.");

                // Total byte length of this page, header included. It is checked against the
                // parsed length at the end.
                short totalSize = BitConverter.ToInt16(data, index);
                index += 0x02;
                TotalSamples = BitConverter.ToInt16(data, index);
                index += 0x02;
                FirstIndex = BitConverter.ToInt16(data, index);
                index += 0x02;
                // Every byte after the header becomes an Int16 sample. A 136-byte reply gives 64
                // samples and leaves index at 136, matching a total size of 136.
                Samples = new short[(data.Length - index) / 2];

                for (int i = 0; i < Samples.Length; i++ , index += 2)
                {
                    Samples[i] = BitConverter.ToInt16(data, index);
                }

                // With an odd trailing byte, index stops one byte short of the data length. The
                // check compares against bytes consumed, not the array length.
                if (totalSize != index)
                    throw new ArgumentException( string.Format("data array has an invalid TotalSize for the ForcingFunctionDescriptor T: {0} I: {1}.", totalSize , index));
            }


            private byte[] ToBinary() 
            {
                List<byte> data = new List<byte>();

                data.Add(0x08);
                data.Add(0x21);

                // Example: 22 samples give 8 + 44 = 52 bytes.
                short totalSize = (short)(0x08 + (2 * Samples.Length));

                data.AddRange(BitConverter.GetBytes(totalSize));
                data.AddRange(BitConverter.GetBytes(this.TotalSamples));
                data.AddRange(BitConverter.GetBytes(this.FirstIndex));
                
                for(int i = 0 ; i < Samples.Length ; i ++)
                    data.AddRange(BitConverter.GetBytes(Samples[i]));

                return data.ToArray();
            }
            #endregion

            #region public
            /// <summary>
            /// Example with 150 samples: pages start at offsets 0, 64 and 128 and hold 64, 64 and
            /// 22 samples. Each page repeats the total of 150 and gives its own offset. An empty
            /// array sends nothing and returns true.
            /// </summary>
            public static bool Write(FinePointeTFOTDriver dev, int[] samples)
            {
                for (int offset = 0; offset < samples.Length; offset += BlockSize)
                {
                    short[] b;
                            
                    if ((offset + BlockSize) <= samples.Length)
                        b = new short[BlockSize];
                    else
                        b = new short[samples.Length - offset];

                    // The cast to short keeps the low 16 bits, so values outside the Int16 range
                    // wrap. Values from 0 to 4096 pass through unchanged.
                    for (int i = 0; i < b.Length; i++)
                        b[i] = (short)samples[offset + i];

                    // The total and the offset are also cast to short, so more than 32767 samples
                    // wrap.
                    ForcingFunctionDescriptor ffs = new ForcingFunctionDescriptor((short)samples.Length, (short)offset, b);

                    if (!dev.ControlOut((int)Requests.SetForcingFunction, 0, 0, ffs.ToBinary()))
                        return false;
                }

                return true;
            }

            /// <summary>
            /// Reads the first page (offset 0) to learn the total, then asks for later pages by
            /// offset until the total is reached. A failed or empty page ends the read early with
            /// what was collected so far. A malformed reply throws.
            /// </summary>
            public static int[] Read(FinePointeTFOTDriver dev)
            {
                List<int> samples = new List<int>();

                // Asks for at most 512 bytes, i.e. up to 252 samples after the 8-byte header.
                byte[] data = dev.ControlIn((int)Requests.GetForcingFunction, 0x0000, 0, 512);

                if (data == null)
                    return samples.ToArray();

                ForcingFunctionDescriptor ffs = new ForcingFunctionDescriptor(data);

                foreach (short s in ffs.Samples)
                    samples.Add(s);

                int totalSamples = ffs.TotalSamples;

                // The step is the sample count of the latest page. Example: a total of 150 read in
                // pages of 64, 64 and 22 requests offsets 64 and 128, then stops at 150.
                for (int offset = ffs.Samples.Length; offset < totalSamples; offset += ffs.Samples.Length)
                {
                    data = dev.ControlIn((int)Requests.GetForcingFunction, (UInt16)offset, 0, 512);

                    if (data == null)
                        return samples.ToArray();

                    ffs = new ForcingFunctionDescriptor(data);


                    // An empty page would leave the offset stuck, so the loop returns instead of
                    // repeating the request.
                    if (ffs.Samples.Length == 0)
                    {
                        return samples.ToArray();
                    }

                    foreach (short s in ffs.Samples)
                        samples.Add(s);
                }

                return samples.ToArray();
            }
            #endregion
        }
        #endregion

        #region enum

        /// <summary>
        /// Request codes passed as the first argument of every ControlIn and ControlOut call in
        /// this class.
        /// </summary>
        private enum Requests : ushort
        {
            SetSyncID = 0x4099,
            GetCalibratorInformation = 0xC020,
            SetCalibratorInformation = 0x4020,
            GetCalibratorStatus = 0xC022,
            SetVoltageMode = 0x4024,
            GetVoltageMode = 0xC024,
            OpenSignalCalibration = 0x4026,
            CloseSignalCalibration = 0x4027,
            SignalCalibrationControl = 0x4025,
            GetSignalCalibration = 0xC423,
            SetSignalCalibration = 0x4423,
            GetNebulizerCalibratorInformation = 0xC031,
            SetNebulizerCalibratorInformation = 0x4031,
            GetNebulizerSettings = 0xC430,
            SetNebulizerSettings = 0x4430,
            NebulizerControl = 0x4432,
            SetDisplayPage = 0x4440,
            GetPlayState = 0xC441,
            SetPlayState = 0x4441,
            GetBiasFlowSettings = 0xC442,
            SetBiasFlowSettings = 0x4442,
            BiasFlowControl = 0x4443,
            GetChamberInformation = 0xC444,
            GetForcingFunction = 0xC448,
            SetForcingFunction = 0x4448,
            ForcingFunctionControl = 0x4449,
            GetForcingFunctionVolume = 0xC44A,
            SetForcingFunctionVolume = 0x444A,
            GetDiagnostics = 0xC09A,
            SetDiagnostics = 0x409A,
        }

        /// <summary>
        /// Descriptor type bytes written into byte 1 of the nebulizer, bias flow and calibration
        /// descriptors, and checked in replies.
        /// </summary>
        private enum tNebulizerDescriptorType
        {
            NebulizerSettings = 0x30,
        }

        private enum tBiasFlowDescriptorType
        {
            SetBiasFlowRate = 0x42,
        }

        private enum tSignalCalibratorDescriptorType
        {
            CalibratorInformation = 0x20,
            CalibrationStatus = 0x22,
            ChamberCalibration = 0x23,
            OpenCalibration = 0x26,
        }

        /// <summary>
        /// Flag values read straight from the per-site bytes of a Status record.
        /// </summary>
        [Flags]
        public enum ChamberState
        {
            Connected = 0x01,
        }

        [Flags]
        public enum AcknowledgeButtonState
        {
            Enabled = 0x01,
            Acknowledged = 0x02,
        }
        [Flags]
        public enum BiasFlowStatus
        {
            Nasal = 0x01,
            Thoracic = 0x02,
        }

        [Flags]
        public enum NebulizerState
        {
            On = 0x01,
        }
        #endregion

        #region StreamMessage
        /// <summary>
        /// Base of everything Read returns. Decoded records (Vector, Status) sit alongside events
        /// the driver makes itself: data loss, sync, sequence error.
        /// </summary>
        public abstract class StreamMessage
        {
            /// <summary>
            /// Length of every record in a pipe buffer. OnServiceDriver steps through each buffer
            /// by this amount.
            /// </summary>
            public const int ByteSize = 28;

            internal static byte MessageTypeOf(byte[] data, int offset)
            {
                // The top 3 bits of the record's first byte, a value from 0 to 7. In a vector the
                // low 5 bits hold the sequence number.
                return (byte)(data[offset] >> 5);
            }

            protected StreamMessage()
            {
            }

            /// <summary>
            /// One record carrying two consecutive samples each of nasal flow, nasal pressure and
            /// thoracic pressure, plus the sequence and sync ID used by OnServiceDriver.
            /// </summary>
            public class Vector : StreamMessage
            {
                public const byte MessageType = 0x00;

                private byte sequence;

                private byte syncID;

                private byte[] epochCounter;

                private float[] nasalPressure;

                private float[] nasalFlow;

                private float[] thoracicPressure;

                public Vector(float[] thoracicPressure, float[] nasalFlow, float[] nasalPressure)
                {
                    this.thoracicPressure = thoracicPressure;
                    this.nasalFlow = nasalFlow;
                    this.nasalPressure = nasalPressure;

                    sequence = 0;
                    syncID = 0;
                    epochCounter = new byte[2];
                }

                /// <summary>
                /// Layout: byte 0 holds the sequence in its low 5 bits, byte 1 the sync ID, then
                /// two 13-byte groups of three floats and an epoch byte. 2 + 2·13 = 28 = ByteSize.
                /// </summary>
                public Vector(byte[] bufferData, int offset)
                {
                    Debug.Assert(bufferData.Length >= StreamMessage.ByteSize + offset);
                    
                    sequence = (byte)(bufferData[offset++] & 0x1F);
                    syncID = bufferData[offset++];
                    thoracicPressure = new float[2];
                    nasalPressure = new float[2];
                    nasalFlow = new float[2];
                    epochCounter = new byte[2];

                    // Within each group the order is nasal flow, nasal pressure, thoracic
                    // pressure, epoch counter. The array constructor instead takes thoracic
                    // pressure first.
                    for (int i = 0; i < 2; i++)
                    {
                        nasalFlow[i] = BitConverter.ToSingle(bufferData, offset);
                        offset += sizeof(Single);
                        nasalPressure[i] = BitConverter.ToSingle(bufferData, offset);
                        offset += sizeof(Single);
                        thoracicPressure[i] = BitConverter.ToSingle(bufferData, offset);
                        offset += sizeof(Single);
                        epochCounter[i] = bufferData[offset++];
                    }
                }

                public Vector(byte[] bufferData) : this(bufferData, 0)
                {
                }

                public float[] ThoracicPressure
                {
                    get
                    {
                        return thoracicPressure;
                    }
                }

                public float[] NasalFlow
                {
                    get
                    {
                        return nasalFlow;
                    }
                }

                public float[] NasalPressure
                {  
                    get
                    {
                        return nasalPressure;
                    }
                }

                public byte[] EpochCounter
                {
                    get
                    {
                        return epochCounter;
                    }
                }

                public byte Sequence
                {
                    get
                    {
                        return sequence;
                    }
                }

                public byte SyncID
                {
                    get
                    {
                        return syncID;
                    }
                }

                /// <summary>
                /// Replaces the array references, not their contents. The parameter order starts
                /// with nasal flow, unlike the array constructor.
                /// </summary>
                public void ChangeSignals(float[] nasalflow, float[] nasalPressure, float[] thoracicPressure)
                {
                    this.thoracicPressure = thoracicPressure;
                    this.nasalFlow = nasalflow;
                    this.nasalPressure = nasalPressure;
                }
            }

            /// <summary>
            /// Per-site instrument state from one record. After the type byte come two 8-byte site
            /// groups (four flag bytes and a bias flow float), then reservoir and atmospheric
            /// pressure. That is 1 + 16 + 8 = 25 of the 28 bytes.
            /// </summary>
            public class Status : StreamMessage
            {
                public const byte MessageType = 0x02;
                
                private BiasFlowStatus[] biasFlowState;

                private AcknowledgeButtonState[] acknowledgeButtonState;

                private NebulizerState[] nebulizer;

                private ChamberState[] chamber;

                private float[] biasFlow;

                private float reservoirPressure;

                private float pAtm;

                public Status(byte[] bufferData, int offset)
                {
                    biasFlowState = new BiasFlowStatus[2];
                    acknowledgeButtonState = new AcknowledgeButtonState[2];
                    nebulizer = new NebulizerState[2];
                    chamber = new ChamberState[2];
                    biasFlow = new float[2];

                    offset ++; //skip the status box

                    // Each site group reads acknowledge button, bias flow state, nebulizer,
                    // chamber, then the bias flow float, in that order.
                    for (int i = 0; i < MaximumSites; i++)
                    {
                        acknowledgeButtonState[i] = (AcknowledgeButtonState)bufferData[offset++];
                        biasFlowState[i] = (BiasFlowStatus)bufferData[offset++];
                        nebulizer[i] = (NebulizerState)bufferData[offset++];
                        chamber[i] = (ChamberState)bufferData[offset++];
                        biasFlow[i] = BitConverter.ToSingle(bufferData, offset);
                        offset += sizeof(Single);
                    }

                    reservoirPressure = BitConverter.ToSingle(bufferData, offset);
                    offset += sizeof(Single);

                    pAtm = BitConverter.ToSingle(bufferData, offset);
                }

                public Status(BiasFlowStatus[] biasFlowState, AcknowledgeButtonState[] acknowledgeButton, NebulizerState[] nebulizer,
                    ChamberState[] chamber, float[] biasFlow, float reservoirPressure, float pAtm)

                {
                    this.biasFlowState = biasFlowState;
                    this.acknowledgeButtonState = acknowledgeButton;
                    this.nebulizer = nebulizer;
                    this.chamber = chamber;
                    this.biasFlow = biasFlow;
                    this.reservoirPressure = reservoirPressure;
                    this.pAtm = pAtm;
                }

                public BiasFlowStatus[] BiasFlowState
                {
                    get
                    {
                        return biasFlowState;
                    }
                }

                public float[] BiasFlow
                {
                    get
                    {
                        return this.biasFlow;
                    }
                }

                public float ReservoirPressure
                {
                    get
                    {
                        return reservoirPressure;
                    }
                }

                public AcknowledgeButtonState[] AcknowledgeButton
                {
                    get
                    {
                        return acknowledgeButtonState;
                    }
                }

                public NebulizerState[] Nebulizer
                {
                    get
                    {
                        return nebulizer;
                    }
                }

                public ChamberState[] Chamber
                {
                    get
                    {
                        return chamber;
                    }
                }

                public float AtmospherePressure
                {
                    get
                    {
                        return pAtm;
                    }
                }
            }

            /// <summary>
            /// Record holding a 16-bit count right after the type byte. OnServiceDriver matches its
            /// type code but reports it as a DataLostItem.
            /// </summary>
            public class DataOverrun : StreamMessage
            {
                public const byte MessageType = 0x03;

                private UInt16 lostSamples;

                public DataOverrun(byte[] bufferData, int offset)
                {

                    offset++; //skip the status box

                    lostSamples = BitConverter.ToUInt16(bufferData, offset);
                }

                public DataOverrun(UInt16 lostSamples)
                {
                    this.lostSamples = lostSamples;
                }

                public UInt16 LostSamples
                {
                    get
                    {
                        return lostSamples;
                    }
                }
            }

            /// <summary>
            /// Same layout as DataOverrun under type code 4. OnServiceDriver also reports it as a
            /// DataLostItem.
            /// </summary>
            public class OutOfSync : StreamMessage
            {
                public const byte MessageType = 0x04;

                private UInt16 lostSamples;

                public OutOfSync(byte[] bufferData, int offset)
                {

                    offset++; //skip the status box

                    lostSamples = BitConverter.ToUInt16(bufferData, offset);
                }

                public OutOfSync(UInt16 lostSamples)
                {
                    this.lostSamples = lostSamples;
                }

                public UInt16 LostSamples
                {
                    get
                    {
                        return lostSamples;
                    }
                }
            }

            /// <summary>
            /// Made by the driver for queue overflow, overrun and out-of-sync records. The
            /// exception is null in every case built here.
            /// </summary>
            public class DataLostItem : StreamMessage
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
                    get
                    {
                        return message;
                    }
                }

                public Exception Exception
                {
                    get
                    {
                        return exception;
                    }
                }
            }


            /// <summary>
            /// Event to notify when the synchronization has happend after beginning or rolling over the sync counter.
            /// </summary>
            public class SynchronizeItem : StreamMessage
            {
                /// <summary>
                /// The timeSent reading from the send whose ID a vector echoed back.
                /// </summary>
                private DateTime time;
                public SynchronizeItem(DateTime time)
                {
                    this.time = time;
                }

                public DateTime Time
                {
                    get
                    {
                        return time;
                    }
                }
            }

            /// <summary>
            /// Event to notify when the Vector sequence breaks
            /// </summary>
            public class SequenceError : StreamMessage
            {
                public SequenceError()
                {
                }
            }
        }
        #endregion

        #region Delegate

        /// <summary>
        /// Called twice around each sync ID send. Its readings must be comparable so their
        /// difference can be checked against SynchronizationTolerance.
        /// </summary>
        public delegate DateTime SychronizationTimeSource();
        #endregion
    }
}
