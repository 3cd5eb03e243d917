/*
 * Drives a multi-site instrument over WinUSB. Control transfers configure and query the device,
 * and an interrupt pipe on alternate setting 1 streams fixed 18-byte records that are decoded into
 * typed StreamMessage objects. StartSampling clears the queue, resets the sync and sequence state,
 * selects alternate setting 1 and creates the pipe under pipeSyncRoot, then registers the driver
 * for servicing. ServiceWaitHandle exposes the pipe's next-block event, and OnServiceDriver runs
 * periodic sync rounds, reads one block, checks sequence numbers and appends messages to a queue
 * shared under _messageQueueSyncRoot. Read hands that queue to the caller by swapping in a new
 * list, and StopSampling aborts and disposes the pipe and returns the interface to alternate
 * setting 0. Nested classes pack and unpack the request payloads, whose first two bytes are a
 * total length and a type byte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;

using WindowsDevice = Melvilor.Station.Driver.WindowsDevice;

namespace Melvilor.Station.Driver
{
    /// <summary>
    /// Builds on WinUsbDevice, which supplies ControlIn/ControlOut, GetAssociatedInterface, Open,
    /// the service registration and the asynchronous pipe type used for streaming.
    /// </summary>
    public class FinePointeWBPDriver : WinUsbDevice   
    {
        #region DeviceDescription
        /// <summary>
        /// Both constructors compare against this entry's ClassID, so it must name the same
        /// interface class GUID the device enumerates with.
        /// </summary>
        public static readonly WindowsDevice.DeviceType DeviceDescription = new WindowsDevice.DeviceType(
            "{ca24c467-6f4b-413f-a6d6-bd67389eb4b2}", "0009", "FinePointe Series WBP", typeof(FinePointeWBPDriver));

        /// <summary>
        /// Four sites per record: e.g. a BoxFlow record is 1 type/sequence byte + 1 sync byte + 4
        /// floats × 4 bytes = 18 bytes, which matches StreamMessage.ByteSize.
        /// </summary>
        private const int MaximumSites = 4;
        #endregion

        /// <summary>
        /// Null means not sampling: Read returns an empty array, ServiceWaitHandle returns null and
        /// OnServiceDriver returns before touching the queue; StartSampling throws if it is already
        /// set.
        /// </summary>
        private WinUsbDevice.AsyncReadWinUsbPipe _pipe;
        /// <summary>
        /// Clock value read just after a sync ID request completes; copied into the Synchronize
        /// message when a stream record echoes that ID.
        /// </summary>
        private DateTime _timeSent;
        /// <summary>
        /// Environment.TickCount deadline for the next sync round, compared by subtraction
        /// (TickCount - deadline &gt; 0) so the check still works when TickCount wraps past
        /// int.MaxValue.
        /// </summary>
        private int _nextLoopBackTest;
        /// <summary>
        /// Expected 5-bit sequence of the next BoxFlow or Bp record; 0 means "unknown", so the next
        /// record's value is accepted as the new starting point.
        /// </summary>
        private byte _nextSequenceNumber;
        /// <summary>
        /// Null disables sync rounds entirely; OnServiceDriver then only reads blocks.
        /// </summary>
        private SychronizationTimeSource _syncTimeSource;
        /// <summary>
        /// Allocated on the first StartSampling and reused by later sessions, since the null check
        /// prevents reallocation.
        /// </summary>
        private WinUsbDevice.AsyncReadWinUsbPipe.Block[] _streamBlocks;

        /// <summary>
        /// Every descriptor's first byte equals its total length: 6 = length byte + type byte + one
        /// 4-byte float.
        /// </summary>
        private const int CalibratorVolumeDescriptorLength = 6;
        /// <summary>
        /// 10 = 2 header bytes + a volume float + a duration float.
        /// </summary>
        private const int NebulizerSettingsDescriptorLength = 10;
        /// <summary>
        /// 98 = 2 header bytes + two display lines of 24 UTF-16 characters (48 bytes each).
        /// </summary>
        private const int SetDisplayPageDescriptorLength = 98;
        /// <summary>
        /// 6 = 2 header bytes + one rate float.
        /// </summary>
        private const int BiasFlowDescriptorLength = 6;
        /// <summary>
        /// 7 = 2 header bytes + a pressure float + one mode byte.
        /// </summary>
        private const int RegulatorSettingsDescriptorLength = 7;


        /// <summary>
        /// Sum of the lost-record counts the device reports in DataLost stream records;
        /// BeginCalibration resets it so the count covers one calibration.
        /// </summary>
        public int TotalDataLost
        {
            get;
            private set;
        }

        #region Construction

        /// <summary>
        /// Rejects any typeClass other than DeviceDescription.ClassID with an ArgumentException
        /// after the base constructor has already run.
        /// </summary>
        public FinePointeWBPDriver(string path, string deviceInstanceId, Guid typeClass)
            :
            base(path, deviceInstanceId, typeClass, 1024)
        {
            if (typeClass != DeviceDescription.ClassID)
                throw new System.ArgumentException();

        }

        /// <summary>
        /// Convenience form that always passes the expected class ID, so the check in the other
        /// constructor cannot fail.
        /// </summary>
        public FinePointeWBPDriver(string path, string deviceInstanceId)
            : this(path, deviceInstanceId, DeviceDescription.ClassID)
        {
        }
        #endregion

        #region Public members
        public override bool Open()
        {
            // The basic Open is sufficient, no special steps are required for the
            // system the driver is connected to.
            return Open(DevicePath);
        }

        /// <summary>
        /// Detaches the pipe under pipeSyncRoot and disposes it outside the lock, so the service
        /// loop, which reads _pipe under the same lock, sees null and stops using it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Local copy lets the dispose happen after the lock is released.
                AsyncReadWinUsbPipe pipe = null;
                lock (pipeSyncRoot)
                {
                    pipe = _pipe;
                    _pipe = null;
                }
                if ( pipe != null )
                {
                    pipe.Dispose();
                }
            }

            // Runs whether or not disposing is true, returning the interface to alternate setting
            // 0 so the stream transfer stops.
            try
            {
                // A zero handle means no interface is available, in which case the setting call is
                // skipped.
                IntPtr usbInterface = GetAssociatedInterface(0);
                if ( usbInterface != IntPtr.Zero)
                {
                    WinUsbDevice.WinUsb_SetCurrentAlternateSetting( usbInterface, 0);
                }
            }
            catch (Exception ex)
            {
                // Failures are only written to debug output so that base.Dispose below still runs.
                System.Diagnostics.Debug.WriteLine("Exception during WBPDriver.Dispose(): " + ex.Message);
            }

            // Called last because the interface handle used above must still be valid.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Hands the device description to the boot loader so it can identify this device type.
        /// </summary>
        public override BootLoaderInterface CreateBootLoaderInterface()
        {
            return new WindowsDevice.BootLoaderInterfaceV200(this, DeviceDescription);
        }

        /// <summary>
        /// Returns false, without creating a pipe, if alternate setting 1 cannot be selected;
        /// throws InvalidOperationException when a pipe already exists.
        /// </summary>
        public bool StartSampling(SychronizationTimeSource syncTimeSource)
        {
            if (_pipe != null)
                throw new System.InvalidOperationException();

            // Records left from an earlier session are dropped.
            lock (_messageQueueSyncRoot)
                _messageQueue.Clear();

            // Sync state restarts: 0 means no sync ID outstanding and the next ID sent will be 10.
            _currentSyncID = 0;
            _nextSyncID = 10;
            // Zero makes the first stream record set the expected sequence rather than raise a
            // SequenceError.
            _nextSequenceNumber = 0;
            _syncTimeSource = syncTimeSource;
            // A deadline equal to "now" makes the first service pass start a sync round
            // immediately when a time source is given.
            _nextLoopBackTest = Environment.TickCount;

             // Select alternate setting 1 to enable the stream transfer
            IntPtr usbInterface = GetAssociatedInterface(0);
            // The same setting number is passed to the pipe below, so the pipe is opened on the
            // interface setting that carries the stream.
            byte setting = 1;
            if (!WinUsbDevice.WinUsb_SetCurrentAlternateSetting( usbInterface, setting))
                return false;

            if (_streamBlocks == null)
            {
                // Each block holds ten stream messages to avoid excessive interrupts.
                _streamBlocks = new WinUsbDevice.AsyncReadWinUsbPipe.Block[5];
                // Each block is 18 × 10 = 180 bytes, so one completed read delivers ten records.
                for (int i = 0; i < _streamBlocks.Length; i++)
                    _streamBlocks[i] = new WinUsbDevice.AsyncReadWinUsbPipe.Block(18 * 10);
            }

            // With five blocks this gives 10 × 5 × 2 × 10 = 1000.
            UInt32 minBuffer = (UInt32)(10 * _streamBlocks.Length * 2 * 10);
            if (minBuffer < 20)
                minBuffer = 20;

            // The pipe is published under the lock so ServiceWaitHandle and OnServiceDriver never
            // see a partly set up pipe.
            lock (pipeSyncRoot)
            {
                _pipe = new WinUsbDevice.AsyncReadWinUsbPipe(this,
                    usbInterface,
                    setting,
                    0,
                    WinUsbDevice.PipeType.Interrupt,
                    WinUsbDevice.PipePolicy.RawIO,
                    minBuffer,                                          // Minimum amount for data buffering...
                    _streamBlocks);
            }

            // Registered only after the pipe exists, so the first wait gets the pipe's block event
            // rather than null.
            AddToServiceThread(this);

            return true;
        }

        /// <summary>
        /// Clears the outstanding sync ID first so any late echo cannot produce a Synchronize
        /// message; queued records are left in place and are discarded by the next StartSampling.
        /// </summary>
        public void StopSampling()
        {
            _currentSyncID = 0;

            WinUsbDevice.AsyncReadWinUsbPipe pipe = null;
            // Abort happens under the lock so the service loop cannot start a ReadNext on a pipe
            // that is being torn down; disposal then happens outside it.
            lock (pipeSyncRoot)
            {
                pipe = _pipe;
                if (pipe != null )
                    pipe.Abort();
                _pipe = null;
            }

            if (pipe != null )
              pipe.Dispose();

            // Select alternate setting zero to turn off the stream transfer.
            IntPtr usbInterface = GetAssociatedInterface(0);
            // The result is ignored, so StopSampling completes even if the setting change fails.
            WinUsbDevice.WinUsb_SetCurrentAlternateSetting(usbInterface, 0);
        }


        /// <summary>
        /// Returns the current list object itself and installs a fresh one, so the caller owns
        /// everything queued so far and new records go to the new list; returns an empty array
        /// while not sampling.
        /// </summary>
        public IEnumerable<StreamMessage> Read()
        {
            if (_pipe == null)
                return new StreamMessage[0];

            lock (_messageQueueSyncRoot)
            {
                IEnumerable<StreamMessage> values = _messageQueue;
                _messageQueue = new List<StreamMessage>();
                return values;
            }
        }
        #endregion

        // Driver specific functionality.

        /// <summary>
        /// Tells the unit what streams of data are needed.
        /// </summary>
        /// <param name="type">Selects a steam type.</param>
        public void SetTnHStreamData(TnHStream type)
        {
            // The TnHStream value is sent in the request's value field with a zero index.
            ControlOut((ushort)Requests.SetTnHStream, (ushort)type, 0);
        }

        /// <summary>
        /// Builds a bit mask: reservoir = 1, bias flow = 2, bias flow regulator = 4; e.g. reservoir
        /// and bias flow regulator only give 1 + 4 = 5.
        /// </summary>
        public void SetRegulatorStreams(bool reservoirRegulator, bool biasFlow, bool biasFlowRegulator)
        {
            ushort flags = 0;
            if (reservoirRegulator)
                flags += 1;
            if (biasFlow)
                flags += 2;
            if (biasFlowRegulator)
                flags += 4;

            ControlOut((ushort)Requests.SetRegulatorStream, flags, 0);
        }

        #region Service Overrides

        /// <summary>
        /// Returns null whenever sampling is stopped, otherwise the event the pipe signals when a
        /// block is ready.
        /// </summary>
        protected override System.Threading.WaitHandle ServiceWaitHandle
        {
            get
            {
                lock (pipeSyncRoot)
                {
                    if (_pipe == null)
                        return null;
                    return _pipe.NextBlockEvent;
                }
            }
        }

        /// <summary>
        /// Runs in two phases: an optional sync round that sends an ID and times the control
        /// request, then decoding of at most one block into the queue.
        /// </summary>
        protected override void OnServiceDriver()
        {
            if (_syncTimeSource != null)
            {
                // True once the tick count passes the deadline; the subtraction keeps this correct
                // across TickCount wraparound.
                if (Environment.TickCount - _nextLoopBackTest > 0)
                {
                    // A normal round repeats every 5000 ms unless a slow link or a sequence error
                    // shortens the wait.
                    _nextLoopBackTest = Environment.TickCount + 5000;

                    // IDs cycle 10, 11, …, 100, then back to 10, so 0 stays reserved for "no sync
                    // outstanding".
                    _currentSyncID = _nextSyncID;
                    _nextSyncID++;
                    if (_nextSyncID > 100)
                        _nextSyncID = 10;

                    // Time read before the request; compared with the time after it to measure the
                    // control round trip.
                    DateTime timeSend = _syncTimeSource();
                    // The sync is kept only if the round trip stays within
                    // SynchronizationTolerance (1 ms): e.g. 0.4 ms leaves _currentSyncID armed,
                    // while 3 ms disarms it and retries after 1 s instead of 5 s.
                    if (SendSyncID(_currentSyncID))
                    {
                        // Re-obtain the time after the control command completes.
                        // There is a small variation in the time it takes from the
                        // start of the control command, send, response, and return
                        // back to us. So get it again.
                        _timeSent = _syncTimeSource();

                        // Now, test for link delay, by finding the time between when we sent it
                        // to when we got it back.
                        if (_timeSent - timeSend > SynchronizationTolerance)
                        {
                            // Zeroing _currentSyncID here means records echoing this ID produce no
                            // Synchronize message.
                            _nextLoopBackTest = Environment.TickCount + 1000; // Try again sooner, the USB link is under load or has high latency.
                            // Escape fall through, clearing syncId
                            _currentSyncID = 0;
                        }
                    }
                    else
                    {
                        // A failed request disarms the round; the next attempt waits for the
                        // normal 5 s deadline.
                        _currentSyncID = 0;
                    }
                }
            }
            // ReadNext is called under pipeSyncRoot so StopSampling and Dispose cannot abort or
            // dispose the pipe mid-read.
            byte[] buffer = null;

            lock (pipeSyncRoot)
            {
                if (_pipe == null)
                    return;

                buffer = _pipe.ReadNext();
            }
            // Null or empty means no block was ready, which is not an error.
            if (buffer == null)
                return;

            if (buffer.Length == 0)
                return;

            lock (_messageQueueSyncRoot)
            {
                // Past 10000 queued messages, everything queued and the current block are
                // discarded and a single DataLost message is left, so a caller that never calls
                // Read loses data in whole batches.
                if (_messageQueue.Count > 10000)
                {
                    _messageQueue.Clear();
                    _messageQueue.Add(new StreamMessage.DataLost("FinePointe WBP instrument '" + InstanceId + "' queue overflow.", null));
                    return;
                }
                // Records sit at multiples of 18 bytes, e.g. a 180-byte block is decoded at
                // offsets 0, 18, …, 162.
                for (int i = 0; i < buffer.Length; i += StreamMessage.ByteSize)
                {
                    StreamMessage message = null;

                    // BoxFlow and Bp carry their type in the top three bits (001 and 010) and the
                    // sequence in the low five, e.g. 0x25 is BoxFlow with sequence 5; the other
                    // types use whole-byte codes 0–6, whose top bits are 000, so they cannot
                    // collide.
                    if (StreamMessage.BoxFlow.IsMessageType(buffer[i]))
                    {
                        StreamMessage.BoxFlow boxflow = new StreamMessage.BoxFlow(buffer, i);
                        // The sequence is checked before the record is queued, so a SequenceError
                        // appears ahead of the record that broke the run; the sync check comes
                        // after, so Synchronize follows the record carrying the echoed ID.
                        TestSequenceNumber(boxflow.Sequence);
                        _messageQueue.Add(boxflow);
                        TestSynchronize(boxflow.SyncID);
                    }
                    else if (StreamMessage.Bp.IsMessageType(buffer[i]))
                    {
                        StreamMessage.Bp bp = new StreamMessage.Bp(buffer, i);
                        TestSequenceNumber(bp.Sequence);
                        _messageQueue.Add(bp);
                        TestSynchronize(bp.SyncID);
                    }
                    else
                    {
                        switch (buffer[i])
                        {
                            case StreamMessage.Status.MessageType:
                                message = new StreamMessage.Status(buffer, i);
                                break;

                            case StreamMessage.DataLost.MessageType:
                                // The device's lost count is a 16-bit value at offset 1 of the
                                // record; it is both accumulated and reported in the message text.
                                TotalDataLost += BitConverter.ToUInt16(buffer, i + 1);
                                message = new StreamMessage.DataLost("Data Lost in FinePointe WBP Unit : " + BitConverter.ToUInt16(buffer, i + 1), null);
                                break;

                            case StreamMessage.BiasFlowRegulator.MessageType:
                                message = new StreamMessage.BiasFlowRegulator(buffer, i);
                                break;

                            case StreamMessage.Regulator.MessageType:
                                message = new StreamMessage.Regulator(buffer, i);
                                break;

                            case StreamMessage.Humidity.MessageType:
                                message = new StreamMessage.Humidity(buffer, i);
                                break;

                            case StreamMessage.Temperature.MessageType:
                                message = new StreamMessage.Temperature(buffer, i);
                                break;

                            case StreamMessage.BiasFlow.MessageType:
                                message = new StreamMessage.BiasFlow(buffer, i);
                                break;

                            default:
                                // An unknown type byte skips just that 18-byte record; decoding
                                // carries on at the next one.
                                System.Diagnostics.Debug.WriteLine("Unknown Stream Message Detected : " + buffer[i].ToString());
                                break;
                        }
                    }
                    if (message != null)
                        _messageQueue.Add(message);
                }
            }
        }

        /// <summary>
        /// Runs inside the queue lock from OnServiceDriver and emits a Synchronize message only for
        /// the first record whose SyncID equals the outstanding nonzero ID.
        /// </summary>
        private void TestSynchronize(byte syncId)
        {
            if (_currentSyncID != 0 && syncId == _currentSyncID)
            {
                _currentSyncID = 0; // Only synchronize once per sync ID sent.
                _messageQueue.Add(new StreamMessage.Synchronize(_timeSent));
            }
        }

        /// <summary>
        /// Tracks the expected sequence through 1 … 31: e.g. expected 31, received 31, the next
        /// expected value becomes 32 and wraps to 1. Expected 7 and received 9 queues a
        /// SequenceError and resets to 0, so the following record (say 10) is accepted and 11 is
        /// expected after it.
        /// </summary>
        private void TestSequenceNumber(byte sequence)
        {
            if (_nextSequenceNumber == 0)
                _nextSequenceNumber = sequence;
            else
            {
                if (_nextSequenceNumber != sequence)
                {
                    System.Diagnostics.Debug.WriteLine("SequenceError Detected : " +_nextSequenceNumber.ToString() + ", " + sequence.ToString());
                    _messageQueue.Add(new StreamMessage.SequenceError());
                    _nextSequenceNumber = 0;
                    // Pulls the sync deadline to now when no sync is outstanding, so a fresh time
                    // alignment follows a break in the sequence.
                    if (_currentSyncID == 0)
                        _nextLoopBackTest = Environment.TickCount;
                    return;
                }
            }
            _nextSequenceNumber++;
            if (_nextSequenceNumber > 31)
                _nextSequenceNumber = 1;
        }

        #endregion

        #region Information Requests
        /// <summary>
        /// The sync ID travels in the request's value field; a matching ID later arrives in byte 1
        /// of BoxFlow and Bp records.
        /// </summary>
        private bool SendSyncID(byte id)
        {
            return ControlOut((ushort) Requests.SetSyncIDRequest, id, 0);
        }

        /// <summary>
        /// The mode goes in the index field as 0 or 1, with a zero value field.
        /// </summary>
        public bool SetVoltageMode(bool mode)
        {
            return ControlOut((ushort)Requests.SetVoltageMode, 0, Convert.ToUInt16(mode));
        }

        /// <summary>
        /// Any nonzero byte reads as true.
        /// </summary>
        public bool GetVoltageMode()
        {
            const int length = 1;
            var data = ControlIn((ushort) Requests.GetVoltageMode, 0, 0, length);
            return (data[0] == 0) ? false : true;
        }

        /// <summary>
        /// The float is read from bytes 2–5; the length and type bytes are not checked here.
        /// </summary>
        public float GetCalibratorVolume()
        {
            var data = ControlIn((ushort) Requests.GetCalibratorInformation, 0, 0, CalibratorVolumeDescriptorLength);

            return BitConverter.ToSingle(data, 2);
        }

        /// <summary>
        /// Payload is [6, 0x20, four bytes of the float in BitConverter's native order].
        /// </summary>
        public bool SetCalibratorVolume(float mlVolume)
        {
            var total = BitConverter.GetBytes(mlVolume);

            byte[] data = new byte[] { CalibratorVolumeDescriptorLength, 0x20, total[0], total[1], total[2], total[3] };

            return ControlOut((ushort) Requests.SetCalibratorInformation, 0, 0, data);
        }

        #region Calibration

        /// <summary>
        /// Gets the status of the calibration process.
        /// </summary>
        /// <returns>A CalibrationStatus instance, or null if no instrument found.</returns>
        public CalibrationStatus GetCalibrationStatus()
        {
            // Reply layout: [length, 0x21, state, status string index, detail string index,
            // percent complete].
            const int length = 6;
            var data = ControlIn((ushort) Requests.GetCalibrationStatus, 0, 0, length);
            if (data == null)
                return null;

            // A reply whose first byte differs from its actual length, or with the wrong type
            // byte, raises a plain Exception rather than returning null.
            if (data[0] != data.Length || data[1] != 0x21)
                throw new System.Exception("Unexpected data returned from FinePointe WBP unit");

            String status = "";

            // String index 0 means no string, leaving the text empty instead of issuing a
            // descriptor request.
            if (data[3] != 0)
                status = GetStringDescriptor(data[3]);

            String detail = "";
            
            if (data[4] != 0)
                detail = GetStringDescriptor(data[4]);

            CalibrationStatus.CalibrationState stateValue = CalibrationStatus.CalibrationState.WaitingToBegin;
            // State codes 1, 2, 4 and 5 map to Running, Complete, Failed and Cancelled; 0, 3 and
            // any other value fall back to WaitingToBegin.
            switch (data[2])
            {
                case 1: stateValue = CalibrationStatus.CalibrationState.Running; break;
                case 2: stateValue = CalibrationStatus.CalibrationState.Complete; break;
                case 4: stateValue = CalibrationStatus.CalibrationState.Failed; break;
                case 5: stateValue = CalibrationStatus.CalibrationState.Cancelled; break;
                default: stateValue = CalibrationStatus.CalibrationState.WaitingToBegin; break;
            }

            return new CalibrationStatus(stateValue, status, detail, data[5]);
        }

        /// <summary>
        /// Uses site index 4 both in the request and in _calibrationSite, so a later Cancel or Save
        /// sends 4 too.
        /// </summary>
        public bool BeginCalibration()
        {
            // Only one calibration can be open at a time; -1 means none is in progress.
            if (this._calibrationSite != -1)
                throw new InvalidOperationException("Calibration must be canceled or saved before a new one can begin");
            // Resetting here makes TotalDataLost count losses during this calibration only.
            TotalDataLost = 0;
            if (ControlOut((ushort)Requests.SignalCalibrationControl, 1, 4))
            {
                // The site is recorded only if the device accepted the start request, so a failed
                // start leaves the driver ready for another attempt.
                _calibrationSite = 4;
                return true;
            }
            else return false;
        }      

        /// <summary>
        /// Starts a calibration on the given site, with value 1 meaning begin; the same request
        /// with value 0 cancels it.
        /// </summary>
        public bool BeginCalibration(int siteIndex)
        {
            if (_calibrationSite != -1)
                throw new InvalidOperationException("Calibration must be canceled or saved before a new one can begin");

            TotalDataLost = 0;
            if (ControlOut((ushort)Requests.SignalCalibrationControl, 1, (ushort) siteIndex))
            {
                _calibrationSite = siteIndex;
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// The finally block clears _calibrationSite even if the request returns false or throws,
        /// so a new calibration can always be started afterwards.
        /// </summary>
        public bool CancelCalibration()
        {
            if (_calibrationSite == -1)
                throw new InvalidOperationException("Canceling a calibration which was not started");
            try
            {
                return ControlOut((ushort)Requests.SignalCalibrationControl, 0, (ushort)_calibrationSite);
            }
            finally
            {
                _calibrationSite = -1;
            }
        }

        /// <summary>
        /// Closes the open calibration by sending the date; _calibrationSite is cleared in finally
        /// whatever the outcome.
        /// </summary>
        public bool SaveCalibration(DateTime currentDate)
        {
            if (_calibrationSite == -1)
                throw new InvalidOperationException("Canceling a calibration which was not started");

            try
            {
                // DateTime.ToBinary packs ticks and kind into 8 bytes; GetCalibration reverses
                // this with DateTime.FromBinary.
                byte[] buffer = BitConverter.GetBytes(currentDate.ToBinary());

                // Payload is 10 bytes: length 10, type 0x22, then the 8 date bytes.
                byte[] data = new byte[] { 10, 0x22, 
                                       buffer[0], buffer[1], buffer[2], buffer[3],
                                       buffer[4], buffer[5], buffer[6], buffer[7] };

                return ControlOut((ushort)Requests.EndSignalCalibration, 0, (ushort)_calibrationSite, data);
            }
            finally
            {
                _calibrationSite = -1;
            }
        }

        /// <summary>
        /// Gets the calibration information for the unit and site specified.
        /// If the boolean is true, then the unsaved calibration is returned; otherswise,
        /// the last saved calibration is returned.
        /// </summary>
        /// <param name="siteIndex">A value between 0 and 3, with index 0 reffering to site 1.</param>
        /// <param name="interimCalibration">true to get the unsaved calibration, false for the last saved configuration</param>
        public SiteCalibration GetCalibration(int siteIndex, bool interimCalibration)
        {
            // Flag 1 requests the unsaved (interim) calibration, 0 the last saved one.
            ushort flags = 0;

            if (interimCalibration == true)
                flags = 1;

            // 62 = 2 header bytes + 8 date bytes + 13 floats × 4 bytes (4 box flow, 4 blood
            // pressure, 5 pipe flow).
            const int length = 62;

            var data = ControlIn((ushort) Requests.GetSignalCalibration, flags, (ushort) siteIndex, length);
            if (data == null)
                return null;

            // Mismatched length or type byte throws a plain Exception; a null reply returns null
            // above.
            if (data[0] != data.Length || data[1] != 0x23)
                throw new System.Exception("Unexpected data returned from FinePointe WBP unit");

            // Bytes 2–9 hold the date written by SaveCalibration.
            DateTime calDate = DateTime.FromBinary(BitConverter.ToInt64(data, 2));

            // Floats start at byte 10 and are read in fixed order; each read is followed by a
            // 4-byte advance.
            int offset = 10;

            float box_v1 = BitConverter.ToSingle(data, offset);
            offset += 4;
            float box_u1 = BitConverter.ToSingle(data, offset);
            offset += 4;
            float box_v2 = BitConverter.ToSingle(data, offset);
            offset += 4;
            float box_u2 = BitConverter.ToSingle(data, offset);
            offset += 4;

            float bp_v1 = BitConverter.ToSingle(data, offset);
            offset += 4;
            float bp_u1 = BitConverter.ToSingle(data, offset);
            offset += 4;
            float bp_v2 = BitConverter.ToSingle(data, offset);
            offset += 4;
            float bp_u2 = BitConverter.ToSingle(data, offset);
            offset += 4;

            float pipe_v0 = BitConverter.ToSingle(data, offset);
            offset += 4;
            float pipe_dv1 = BitConverter.ToSingle(data, offset);
            offset += 4;
            float pipe_flow1 = BitConverter.ToSingle(data, offset);
            offset += 4;
            float pipe_dv2 = BitConverter.ToSingle(data, offset);
            offset += 4;
            float pipe_flow2 = BitConverter.ToSingle(data, offset);
            offset += 4;

            // Argument order is v1, v2, u1, u2, matching SignalCalibration's parameters; the three
            // constants fill its quantum, maximum and minimum voltage slots.
            var boxflow = new SignalCalibration(box_v1, box_v2, box_u1, box_u2, 2.4414064e-07f, 2.048f, -2.048f);
            var bp = new SignalCalibration(bp_v1, bp_v2, bp_u1, bp_u2, 2.4414064e-07f, 2.048f, -2.048f);
            // The two trailing constants fill the maximum and quantum voltage slots; the
            // constructor fits the flow curve at once.
            var pipeflow = new PipeFlowCalibration(pipe_v0, pipe_dv1, pipe_flow1, pipe_dv2, pipe_flow2, 0, 4.096f, 0.00012500763f);

            return new SiteCalibration(boxflow, bp, pipeflow, calDate);
        }

        /// <summary>
        /// Reply must be 6 bytes, with its first byte equal to the length and type 0x2a; anything
        /// else, including null, throws InvalidOperationException.
        /// </summary>
        public float GetNebulizerEfficiency(int siteIndex)
        {
            const int length = 6;
            var data = ControlIn((ushort) Requests.GetNebulizerEfficiency, 0, (ushort) siteIndex, length);

            if (!(data != null && data.Length == data[0] && data[1] == 0x2a))
            {
                throw new InvalidOperationException("Unexpected response from the WBP hardware.");
            }

            return BitConverter.ToSingle(data, 2);
        }

        /// <summary>
        /// Payload is [6, 0x2a, float bytes]; the same type byte is checked by
        /// GetNebulizerEfficiency.
        /// </summary>
        public bool SetNebulizerEfficiency(int siteIndex, float efficiencymlPerMin)
        {
            var efficiency = BitConverter.GetBytes(efficiencymlPerMin);

            byte[] data = new byte[] { 6, 0x2a, efficiency[0], efficiency[1], efficiency[2], efficiency[3] };

            return ControlOut((ushort) Requests.SetNebulizerEfficiency, 0, (ushort) siteIndex, data);
        }

        /// <summary>
        /// Both values come from a single 10-byte reply that must have exact length 10, a matching
        /// length byte and type 0x25, or InvalidOperationException is thrown.
        /// </summary>
        public void GetNebulizerSettings(int channel, out float volumeml, out float durationMins)
        {
            var data = ControlIn((ushort) Requests.GetNebulizerSettings, 0, (ushort) channel, NebulizerSettingsDescriptorLength);

            if (!(data != null && data.Length == NebulizerSettingsDescriptorLength && data[0] == NebulizerSettingsDescriptorLength && data[1] == 0x25))
            {
                throw new System.InvalidOperationException("Unexpected response from the FinePointe WBP hardware.");
            }

            // Volume at bytes 2–5 and duration at 6–9, mirroring SetNebulizerSettings.
            volumeml = BitConverter.ToSingle(data, 2);
            durationMins = BitConverter.ToSingle(data, 6);
        }

        public bool SetNebulizerSettings(int channel, float volumeml, float durationMins)
        {
            var byteVolume = BitConverter.GetBytes(volumeml);
            var byteDuration = BitConverter.GetBytes(durationMins);

            byte[] data = new byte[] { NebulizerSettingsDescriptorLength, 0x25,
                      byteVolume[0], byteVolume[1], byteVolume[2], byteVolume[3],
                      byteDuration[0], byteDuration[1], byteDuration[2], byteDuration[3] };

            return ControlOut((ushort) Requests.SetNebulizerSettings, 0, (ushort) channel, data);
        }

        /// <summary>
        /// NebulizerControl values: 0 off, 1 on, 2 start; the site goes in the index field.
        /// </summary>
        public bool NebulizerStart(int siteIndex)
        {
            return ControlOut((ushort) Requests.NebulizerControl, 2, (ushort) siteIndex);
        }

        public bool NebulizerOff(int siteIndex)
        {
            return ControlOut((ushort) Requests.NebulizerControl, 0, (ushort) siteIndex);
        }

        public bool NebulizerOn(int siteIndex)
        {
            return ControlOut((ushort) Requests.NebulizerControl, 1, (ushort) siteIndex);
        }

        /// <summary>
        /// Each line is padded with spaces or cut to exactly 24 characters, e.g. "Ready" becomes
        /// "Ready" plus 19 spaces; null lines throw in PadRight.
        /// </summary>
        public bool SetDisplayPage(int siteIndex, int page, string upperLine, string lowerLine)
        {
            var upper = upperLine.PadRight(24, ' ').Substring(0, 24);
            var lower = lowerLine.PadRight(24, ' ').Substring(0, 24);

            // 24 UTF-16 code units always encode to 48 bytes, which the asserts check in debug
            // builds.
            var unicode_upper = Encoding.Unicode.GetBytes(upper);
            System.Diagnostics.Debug.Assert(unicode_upper.Length == 48);
            var unicode_lower = Encoding.Unicode.GetBytes(lower);
            System.Diagnostics.Debug.Assert(unicode_lower.Length == 48);

            // Layout: byte 0 length 98, byte 1 type 0x26, upper line at 2–49, lower line at 50–97.
            byte[] data = new byte[SetDisplayPageDescriptorLength];
            data[0] = (byte)data.Length;
            data[1] = 0x26;
            Array.Copy(unicode_upper, 0, data, 2, unicode_upper.Length);
            Array.Copy(unicode_lower, 0, data, 2 + unicode_upper.Length, unicode_lower.Length);

            // The page number goes in the value field and the site in the index field.
            return ControlOut((ushort) Requests.SetDisplayPage, (ushort) page, (ushort) siteIndex, data);
        }

        /// <summary>
        /// Sets the enabled/disabled and play/stop state of the channel shown for the site.
        /// </summary>
        public bool SetPlayState(int siteIndex, bool enabled, bool state)
        {
            // Bit 1 = enabled, bit 2 = play state; e.g. enabled and playing gives 3.
            ushort flags = 0;
            if (enabled)
                flags += 1;
            if (state)
                flags += 2;
            return ControlOut((ushort) Requests.SetPlayState, flags, (ushort) siteIndex);
        }

        /// <summary>
        /// Decodes the same bit layout SetPlayState sends, from a 1-byte reply.
        /// </summary>
        public void GetPlayState(int siteIndex, out bool enabled, out bool state)
        {
            const int length = 1;
            byte[] data = ControlIn((ushort) Requests.GetPlayState, 0, (ushort) siteIndex, length);

            enabled = (data[0] & 1) != 0;
            state = (data[0] & 2) != 0;
        }

        /// <summary>
        /// Sends two requests, rate then on, and skips the second when the first fails.
        /// </summary>
        public bool BiasFlowOn(int siteIndex, float mlPerMin)
        {
            // Set and On calls = different control messages.
            if (!SetBiasFlowRate(siteIndex, mlPerMin))
                return false;

            return BiasFlowOn(siteIndex);
        }

        public bool SetBiasFlowRate(int siteIndex, float mlPerMin)
        {
            var rate = BitConverter.GetBytes(mlPerMin);

            // Payload is [6, 0x27, rate float bytes].
            byte[] data = new byte[] { BiasFlowDescriptorLength, 0x27, rate[0], rate[1], rate[2], rate[3] };

            return ControlOut((ushort) Requests.SetBiasFlowSettings, 0, (ushort) siteIndex, data);
        }

        /// <summary>
        /// No length or type check: the float is read straight from bytes 2–5.
        /// </summary>
        public float GetBiasFlowRate(int siteIndex)
        {
            byte[] data = ControlIn((ushort) Requests.GetBiasFlowSettings, 0, (ushort) siteIndex, BiasFlowDescriptorLength);

            return BitConverter.ToSingle(data, 2);
        }

        /// <summary>
        /// BiasFlowControl with value 1 turns the site's bias flow on and value 0 turns it off.
        /// </summary>
        public bool BiasFlowOn(int siteIndex)
        {
            return ControlOut((ushort) Requests.BiasFlowControl, 1, (ushort) siteIndex);
        }

        public bool BiasFlowOff(int siteIndex)
        {
            return ControlOut((ushort) Requests.BiasFlowControl, 0, (ushort) siteIndex);
        }

        /// <summary>
        /// Allows manual control of the opening of bias flow regulators.
        /// </summary>
        /// <param name="percent">The percentage of opening. A value less than 0 turns off manual control.</param>
        public bool BiasFlowManualOpen(int siteIndex, float percent)
        {
            // Multiply by ten and cast to send fixed-point percent (0-100%)
            var p = (int)(percent * 10);
            // Percent is sent in tenths, e.g. 37.5 % is sent as 375; a negative percent wraps in
            // the ushort cast, e.g. -1 becomes -10 and then 65526.
            return ControlOut((ushort) Requests.BiasFlowManualOpen, (ushort) p, (ushort) siteIndex);
        }

        /// <summary>
        /// The reply must be exactly 10 bytes with type 0x30 and holds two floats at bytes 2 and 6;
        /// anything else throws.
        /// </summary>
        public void GetBiasFlowCalInfo(out float target1, out float target2)
        {
            const int length = 10;

            var data = ControlIn((ushort) Requests.GetBiasFlowCalInfo, 0, 0, length);

            if (!(data != null && data.Length == length && data[0] == length && data[1] == 0x30))
            {
                throw new System.InvalidOperationException("Unexpected response from the FinePointe WBP hardware.");
            }

            target1 = BitConverter.ToSingle(data, 2);
            target2 = BitConverter.ToSingle(data, 6);                          
        }

        /// <summary>
        /// Payload is [10, 0x30, target1 bytes, target2 bytes], the layout GetBiasFlowCalInfo
        /// expects.
        /// </summary>
        public bool SetBiasFlowCalInfo(float target1, float target2)
        {
            var b1 = BitConverter.GetBytes(target1);
            var b2 = BitConverter.GetBytes(target2);

            byte[] data = new byte[10] { 10, 0x30, b1[0], b1[1], b1[2], b1[3], b2[0], b2[1], b2[2], b2[3] };

            return ControlOut((ushort) Requests.SetBiasFlowCalInfo, 0, 0, data);
        }

        /// <summary>
        /// Translates the mode into a wire code that differs from the enum's numeric value: e.g.
        /// FlushSite1 (4) is sent as 7, and Unknown as 0.
        /// </summary>
        public bool SetRegulatorSettings(RegulatorSettings settings)
        {
            byte[] data;

            var b1 = BitConverter.GetBytes(settings.TargetPressure);

            byte flags;

            switch(settings.Mode)
            {
                case RegulatorMode.Push: flags = 1; break;
                case RegulatorMode.Pull: flags = 2; break;
                case RegulatorMode.Off: flags = 3; break;
                case RegulatorMode.FlushSite1: flags = 7; break;
                case RegulatorMode.FlushSite2: flags = 8; break;
                case RegulatorMode.FlushSite3: flags = 9; break;
                case RegulatorMode.FlushSite4: flags = 10; break;
                default: flags = 0; break;
            }

            // Layout: length 7, type 0x29, pressure float at 2–5, mode code at byte 6.
            data = new byte[] { RegulatorSettingsDescriptorLength, 0x29, b1[0], b1[1], b1[2], b1[3], flags };

            return ControlOut((ushort) Requests.SetRegulatorSettings, 0, 0, data);

            
        }

        /// <summary>
        /// Reverses the mapping in SetRegulatorSettings; wire codes 0, 4–6 and anything above 10
        /// come back as Unknown.
        /// </summary>
        public RegulatorSettings GetRegulatorSettings()
        {
            var data = ControlIn((ushort) Requests.GetRegulatorSettings, 0, 0, RegulatorSettingsDescriptorLength);
            if (data == null)
                return null;

            // Only the length and type bytes are checked before parsing.
            if (data[0] != RegulatorSettingsDescriptorLength || data[1] != 0x29)
            {
                throw new System.InvalidOperationException("Unexpected result from FinePointe WBP device.");
            }

            RegulatorMode mode;

            switch(data[6])
            {
                case 1: mode = RegulatorMode.Push; break;
                case 2: mode = RegulatorMode.Pull; break;
                case 3: mode = RegulatorMode.Off; break;
                case 7: mode = RegulatorMode.FlushSite1; break;
                case 8: mode = RegulatorMode.FlushSite2; break;
                case 9: mode = RegulatorMode.FlushSite3; break;
                case 10: mode = RegulatorMode.FlushSite4; break;
                default: mode = RegulatorMode.Unknown; break;
            }

            return new RegulatorSettings(mode, BitConverter.ToSingle(data, 2));
        }

        /// <summary>
        /// RegulatorControl with value 0 turns every manually controlled output off.
        /// </summary>
        public bool ManualControlAllOff()
        {
            return ControlOut((ushort) Requests.RegulatorControl, 0, 0);
        }

        /// <summary>
        /// Each part is its own RegulatorControl request: valves Push 1, Pull 2, Charge 3, Hold 4;
        /// leak valve true 5 / false 6; pump true 7 / false 8. A null argument or ValveMode.Unknown
        /// sends nothing for that part.
        /// </summary>
        public bool ManualValves(ValveMode vMode, bool? leakValve, bool? pump)
        {
            switch (vMode)
            {
                case ValveMode.Charge:
                    // Stops at the first failed request and returns false; requests already sent
                    // before it are not undone.
                    if (!ControlOut((ushort)Requests.RegulatorControl, 3, 0))
                        return false;
                    break;
                case ValveMode.Hold:
                    if (!ControlOut((ushort)Requests.RegulatorControl, 4, 0))
                        return false;
                    break;
                case ValveMode.Pull:
                    if (!ControlOut((ushort)Requests.RegulatorControl, 2, 0))
                        return false;
                    break;
                case ValveMode.Push:
                    if (!ControlOut((ushort)Requests.RegulatorControl, 1, 0))
                        return false;
                    break;
            }

            if (leakValve.HasValue)
            {
                if (leakValve.Value)
                {
                    if (!ControlOut((ushort)Requests.RegulatorControl, 5, 0))
                        return false;
                }
                else
                {
                    if (!ControlOut((ushort)Requests.RegulatorControl, 6, 0))
                        return false;
                }
            }

            if (pump.HasValue)
            {
                if (pump.Value)
                {
                    if (!ControlOut((ushort)Requests.RegulatorControl, 7, 0))
                        return false;
                }
                else
                {
                    if (!ControlOut((ushort)Requests.RegulatorControl, 8, 0))
                        return false;
                }
            }

            return true;
        }

        public bool ManualBiasFlowOff()
        {
            // Value 13 is the off code; ManualBiasFlow uses 9 and up for individual channels.
            return ControlOut((ushort)Requests.RegulatorControl, 13, 0);
        }

        public bool ManualBiasFlow(int bfChannel)
        {
            // The channel is offset by 9, e.g. channel 0 sends 9 and channel 3 sends 12.
            return ControlOut((ushort)Requests.RegulatorControl, bfChannel + 9, 0);
        }

        public bool SetGasSelect(int gasIndex)
        {
            // The gas index goes in the value field.
            return ControlOut((ushort)Requests.GasSelect, (ushort)gasIndex, 0);
        }

        public int GetGasSelect()
        {
            const int length = 1;
            var data = ControlIn((ushort) Requests.GetGasSelect, 0, 0, length);

            // Returns -1 when the reply is not exactly one byte, otherwise the selected index
            // 0–255.
            return data.Length == 1 ? data[0] : - 1;
        }

        /// <summary>
        /// A nonzero first byte of the 1-byte reply means the site reports as connected.
        /// </summary>
        public bool IsSiteConnected(int siteIndex)
        {
            const int length = 1;

            var data = ControlIn((ushort) Requests.GetChamberInformation, 0, (ushort) siteIndex, length);

            return (data[0] != 0);
        }

        /// <summary>
        /// Null passes through; otherwise bytes 2–5 are parsed without a header check.
        /// </summary>
        public SystemInformation GetSystemInformation()
        {
            var data = ControlIn((ushort) Requests.GetSystemInformation, 0, 0, SystemInformation.ByteLength);
            if (data == null)
                return null;

            return new SystemInformation(data);
        }

        /// <summary>
        /// Builds the 6-byte descriptor through SystemInformation.GetBytes, which truncates each
        /// value to one byte.
        /// </summary>
        public bool SetSystemInformation(int siteCapacity, int speciesCode, TimeSpan boxFlowSamplePeriod, TimeSpan bloodPressureSamplePeriod)
        {
            var i = new SystemInformation(siteCapacity, speciesCode, boxFlowSamplePeriod, bloodPressureSamplePeriod);
            return ControlOut((ushort)Requests.SetSystemInformation, 0, 0, i.GetBytes());
        }

        /// <summary>
        /// Sent in tenths of a percent with request codes not listed in Requests, e.g. 42.57 %
        /// becomes 425 after truncation.
        /// </summary>
        public bool SetChargeDuty(double percent)
        {
            var value = (ushort) (percent * 10.0f);
            return ControlOut(0x4033, value, 0);
        }

        /// <summary>
        /// Expects exactly two bytes and divides by ten, e.g. 425 reads back as 42.5.
        /// </summary>
        public double GetChargeDuty()
        {
            const int length = 2;

            var value = ControlIn(0xC033, 0, 0, length);
            if (value.Length != length)
                throw new Exception("Unexpected response from WBP unit.");

            var usvalue = BitConverter.ToUInt16(value, 0);
            var percent = (double) usvalue / 10.0f;

            return percent;
        }

        /// <summary>
        /// QueueSize and NackIn read one byte with the diagnostic passed as the index; NackOut
        /// sends a fixed payload and returns 1 on success. Every other value or failure gives null.
        /// </summary>
        public Byte? GetDiagnostic(Diagnostic value)
        {
            switch (value)
            {
                case Diagnostic.QueueSize:
                    {
                        const int diagLength = 1;

                        var data = ControlIn(0xC09A, 0, (ushort)Diagnostic.QueueSize, diagLength);
                        if (data == null)
                            return null;
                        // A short reply is logged along with the last Win32 error, which
                        // Win32Exception's parameterless constructor captures.
                        if (data.Length != diagLength)
                        {
                            System.Diagnostics.Debug.WriteLine("Last Error: " + new Win32Exception().Message);
                            return null;
                        }
                        return data[0];
                    }
                case Diagnostic.NackIn:
                    {
                        const int diagLength = 1;

                        var data = ControlIn(0xC09A, 0, (ushort)Diagnostic.NackIn, diagLength);
                        if (data == null)
                            return null;
                        return data[0];
                    }
                case Diagnostic.NackOut:
                    {
                        // The payload bytes are sent as they stand; success yields 1 as a marker,
                        // not a measured value.
                        if (ControlOut(0x409A, 0, 1, new byte[] {
                            0x49, 3, 2, 6, 2, 4}))
                            return 1;
                        return null;
                    }
            }
            return null;
        }
        #endregion
        #endregion
        #region Control Codes
        /// <summary>
        /// Request codes passed to ControlIn/ControlOut; paired Get and Set entries differ only in
        /// the high byte, e.g. GetVoltageMode 0xC024 and SetVoltageMode 0x4024.
        /// </summary>
        enum Requests : ushort {
            SetSyncIDRequest            = 0x4099,
            GetCalibratorInformation    = 0xC020,
            SetCalibratorInformation    = 0x4020,
            GetCalibrationStatus        = 0xC022,
            SetVoltageMode              = 0x4024,
            GetVoltageMode              = 0xC024,
            SignalCalibrationControl    = 0x4025,
            EndSignalCalibration        = 0x4027,
            GetSignalCalibration        = 0xC423,
            SetTnHStream                = 0x4028,
            SetRegulatorStream          = 0x4029,
            GetNebulizerEfficiency      = 0xC431,
            SetNebulizerEfficiency      = 0x4431,
            GetNebulizerSettings        = 0xC430,
            SetNebulizerSettings        = 0x4430,
            NebulizerControl            = 0x4432,
            SetDisplayPage              = 0x4440,
            GetPlayState                = 0xC441,
            SetPlayState                = 0x4441,
            GetBiasFlowSettings         = 0xC442,
            SetBiasFlowSettings         = 0x4442,
            BiasFlowControl             = 0x4443,
            BiasFlowManualOpen          = 0x4444,
            GetBiasFlowCalInfo          = 0xC051,
            SetBiasFlowCalInfo          = 0x4051,
            GetRegulatorSettings        = 0xC042,
            SetRegulatorSettings        = 0x4042,
            RegulatorControl            = 0x4043,
            GasSelect                   = 0x4045,
            GetGasSelect                = 0xC045,
            GetChamberInformation       = 0xC444,
            GetSystemInformation        = 0xC044,
            SetSystemInformation        = 0x4044
        }
        #endregion Control Codes

        #region Private Members

        /// <summary>
        /// 0 means no sync ID is outstanding; TestSynchronize ignores records while it is 0.
        /// </summary>
        private Byte _currentSyncID = 0;
        /// <summary>
        /// Next sync ID to send, kept in the range 10–100.
        /// </summary>
        private Byte _nextSyncID = 10;
        /// <summary>
        /// Replaced by Read, cleared by StartSampling and appended to by OnServiceDriver, all under
        /// _messageQueueSyncRoot.
        /// </summary>
        private List<StreamMessage> _messageQueue = new List<StreamMessage>();
        /// <summary>
        /// 1 ms: the longest sync request round trip for which the echoed ID is still used to align
        /// time.
        /// </summary>
        private static readonly TimeSpan SynchronizationTolerance = new TimeSpan(0, 0, 0, 0, 1);
        private object _messageQueueSyncRoot = new object();
        /// <summary>
        /// Guards _pipe against concurrent start, stop, dispose and service-loop reads.
        /// </summary>
        private object pipeSyncRoot = new object();
        /// <summary>
        /// -1 means no calibration is open; otherwise it holds the site index sent with Begin,
        /// Cancel and Save.
        /// </summary>
        private int _calibrationSite = -1;

        #endregion
        #region Stream Messages

        /// <summary>
        /// Supplies the clock that Synchronize messages are stamped with; called twice per sync
        /// round.
        /// </summary>
        public delegate DateTime SychronizationTimeSource();
        /// <summary>
        /// Numeric values are sent as-is in SetTnHStreamData's value field.
        /// </summary>
        public enum TnHStream
        {
            Corrected = 0,
            Uncorrected = 1,
            Zero = 2
        }
        /// <summary>
        /// QueueSize and NackIn are sent as the request index in GetDiagnostic.
        /// </summary>
        public enum Diagnostic {
            QueueSize = 0,
            NackIn = 1,
            NackOut = 2
        }
        #endregion

        #region Regulator Classes
        /// <summary>
        /// Unknown makes ManualValves skip the valve request.
        /// </summary>
        public enum ValveMode {
            Unknown,
            Push,
            Pull,
            Charge,
            Hold
        }
        /// <summary>
        /// Base of every decoded record and of the driver-generated DataLost, Synchronize and
        /// SequenceError markers; every device record occupies ByteSize bytes.
        /// </summary>
        public abstract class StreamMessage
        {
            /// <summary>
            /// Record stride used by OnServiceDriver's decode loop; every parsing constructor reads
            /// at most 18 bytes from its offset.
            /// </summary>
            public const int ByteSize = 18;

            protected StreamMessage()
            {

            }
            #region Status Message

            /// <summary>
            /// Address of a status element to evaluate individually
            /// </summary>
            [Flags]
            public enum SiteStatus : int
            {
                /// <summary>
                /// Each site's 16-bit status word is cast to these flags, so several can be set
                /// together, e.g. 0x0021 is BiasFlowEnabled plus BoxFlowConnected.
                /// </summary>
                BiasFlowEnabled = 0x0001,
                BiasFlowError = 0x0002,
                NebulizerOn = 0x0004,
                NebulizerError = 0x0008,
                NebulizerConnected  = 0x0010,
                BoxFlowConnected  = 0x0020,
                BPConnected  = 0x0040,
                BiopotentialConnected  = 0x0080,
                TempHumidityConnected  = 0x0100,
                ChamberConnected  = 0x0200,
                PlayEnabled = 0x0400,
                PlayState = 0x0800,

            }

            /// <summary>
            /// Record layout: type byte, one skipped byte, four 16-bit site status words at 2–9,
            /// barometric pressure float at 10–13; bytes 14–17 are not read.
            /// </summary>
            public class Status : StreamMessage
            {
                public const Byte MessageType = 2;

                private SiteStatus[] _status;
                private float _pbarometric;

                public Status(byte[] bufferData, int offset)
                {
                    // Skips the type byte and the byte after it.
                    offset += 2;
                    _status = new SiteStatus[MaximumSites];
                    for (int i = 0; i < _status.Length; i++)
                    {
                        _status[i] = (SiteStatus)BitConverter.ToInt16(bufferData, offset);
                        offset += 2;
                    }
                    _pbarometric = BitConverter.ToSingle(bufferData, offset);
                }

                /// <summary>
                /// Keeps the caller's array reference, so later changes to that array show through
                /// Sites.
                /// </summary>
                public Status(SiteStatus[] status, float pbarometric)
                {
                    _status = status;
                    _pbarometric = pbarometric;
                }

                public SiteStatus[] Sites
                {
                    get
                    {
                        return _status;
                    }
                }

                public float BarometricPressure
                {
                    get
                    {
                        return _pbarometric;
                    }
                }
            }
            #endregion

            #region Regulator Message

            /// <summary>
            /// Layout after the type byte: reservoir pressure float (1–4), pump duty (5–6), pump
            /// error (7–8), leak duty (9–10), leak error (11–12); bytes 13–17 are unused.
            /// </summary>
            public class Regulator : StreamMessage
            {
                public const Byte MessageType = 5;

                private float reservoirPressure;
                private ushort _pumpDuty;
                private ushort _leakDuty;
                private short _pumpError;
                private short _leakError;


                public Regulator(byte[] data, int offset)
                {
                    offset ++;
                    reservoirPressure = BitConverter.ToSingle(data, offset);
                    offset += 4;

                    _pumpDuty = BitConverter.ToUInt16(data, offset);
                    offset += 2;

                    _pumpError = BitConverter.ToInt16(data, offset);
                    offset += 2;

                    _leakDuty = BitConverter.ToUInt16(data, offset);
                    offset += 2;

                    _leakError = BitConverter.ToInt16(data, offset);
                    offset += 2;
                }

                public float ReservoirPressure
                {
                    get
                    {
                        return reservoirPressure;
                    }
                }

                public ushort PumpDuty
                {
                    get
                    {
                        return _pumpDuty;
                    }
                }

                public short PumpError
                {
                    get
                    {
                        return _pumpError;
                    }
                }

                public ushort LeakDuty
                {
                    get
                    {
                        return _leakDuty;
                    }
                }

                public short LeakError
                {
                    get
                    {
                        return _leakError;
                    }
                }
            }
            #endregion

            #region Bias Flow - STREAM

	        /// <summary>
	        /// Four per-site bias flow floats at bytes 1–16; byte 17 is not read.
	        /// </summary>
	        public class BiasFlow : StreamMessage
	        {
                public const byte MessageType = 4;

                private float[] _biasFlow;

                public BiasFlow(byte[] data, int offset)
                {
                    offset++;

                    _biasFlow = new float[MaximumSites];
                    _biasFlow[0] = BitConverter.ToSingle(data, offset);
                    offset += 4;

                    _biasFlow[1] = BitConverter.ToSingle(data, offset);
                    offset += 4;

                    _biasFlow[2] = BitConverter.ToSingle(data, offset);
                    offset += 4;

                    _biasFlow[3] = BitConverter.ToSingle(data, offset);
                    offset += 4;
                }

                public BiasFlow(float[] biasFlow)
                {
                    _biasFlow = biasFlow;
                }

                public float[] Sites
                {
                    get
                    {
                        return _biasFlow;
                    }
                }

                /// <summary>
                /// Replaces the array reference rather than copying values into it.
                /// </summary>
                public void ChangeSignals(float[] biasFlow)
                {
                    _biasFlow = biasFlow;
                }



            }

            #endregion
            #region BiasFlowRegulator

            /// <summary>
            /// Duty and error are interleaved per site: site 0 at bytes 1–4, site 1 at 5–8, site 2
            /// at 9–12, site 3 at 13–16.
            /// </summary>
            public class BiasFlowRegulator : StreamMessage
            {
                public const byte MessageType = 6;

                private ushort[] _duty;
                private short[] _error;

                public BiasFlowRegulator(byte[] data, int offset)
                {
                    offset++;

                    _duty = new ushort[MaximumSites];
                    _error = new short[MaximumSites];

                    for (Int32 i = 0; i < MaximumSites; i++)
                    {
                        _duty[i] = BitConverter.ToUInt16(data, offset);
                        offset += 2;

                        _error[i] = BitConverter.ToInt16(data, offset);
                        offset += 2;
                    }
                }

                public BiasFlowRegulator(ushort[] duty, short[] error)
                {
                    _duty = duty;
                    _error = error;
                }

                public ushort[] Duties
                {
                    get
                    {
                        return _duty;
                    }
                }

                public short[] Errors
                {
                    get
                    {
                        return _error;
                    }
                }

                public void ChangeData(ushort[] duty, short[] error)
                {
                    _duty = duty;
                    _error = error;
                }
            }
            #endregion

            #region Temperature - STREAM

            /// <summary>
            /// Same layout as BiasFlow: four per-site floats after a type byte of 0.
            /// </summary>
            public class Temperature : StreamMessage
            {
                public const byte MessageType = 0;

                private float[] _temperature;

                public Temperature(byte[] data, int offset)
                {
                    offset++;

                    _temperature = new float[MaximumSites];
                    _temperature[0] = BitConverter.ToSingle(data, offset);
                    offset += 4;

                    _temperature[1] = BitConverter.ToSingle(data, offset);
                    offset += 4;

                    _temperature[2] = BitConverter.ToSingle(data, offset);
                    offset += 4;

                    _temperature[3] = BitConverter.ToSingle(data, offset);
                    offset += 4;
                }

                public Temperature(float[] temperature)
                {
                    _temperature = temperature;
                }

                public float[] Sites
                {
                    get
                    {
                        return _temperature;
                    }
                }

                public void ChangeSignals(float[] temperature)
                {
                    _temperature = temperature;
                }
            }
            #endregion

            #region Humidity - STREAM

            /// <summary>
            /// Same layout as BiasFlow and Temperature, with type byte 1.
            /// </summary>
            public class Humidity : StreamMessage
            {
                public const byte MessageType = 1;

                private float[] _humidity;

                public Humidity(byte[] data, int offset)
                {
                    offset++;

                    _humidity = new float[MaximumSites];
                    _humidity[0] = BitConverter.ToSingle(data, offset);
                    offset += 4;

                    _humidity[1] = BitConverter.ToSingle(data, offset);
                    offset += 4;

                    _humidity[2] = BitConverter.ToSingle(data, offset);
                    offset += 4;

                    _humidity[3] = BitConverter.ToSingle(data, offset);
                    offset += 4;
                }

                public Humidity(float[] humidity)
                {
                    _humidity = humidity;
                }

                public float[] Sites
                {
                    get
                    {
                        return _humidity;
                    }
                }

                public void ChangeSignals(float[] humidity)
                {
                    _humidity = humidity;
                }
            }
            #endregion

            #region BoxFlow - STREAM

            /// <summary>
            /// Has no MessageType constant; it is recognised by IsMessageType's bit pattern and
            /// carries a sequence and a sync ID ahead of four site floats.
            /// </summary>
            public class BoxFlow : StreamMessage
            {
                private byte _sequence;
                private byte _syncID;
                private float[] _boxFlow;

                public static bool IsMessageType(byte firstByte)
                {
                    // Matches when the top three bits are 001, e.g. 0x3F matches (0x3F & 0xE0 =
                    // 0x20) while 0x45 does not (gives 0x40, which is Bp).
                    return (firstByte & 0xe0) == 0x20;
                }

                /// <summary>
                /// Built from values, with sequence and sync ID 0; sync ID 0 never triggers a
                /// Synchronize because TestSynchronize ignores 0.
                /// </summary>
                public BoxFlow(float[] boxFlow)
                {
                    _boxFlow = boxFlow;
                    _sequence = 0;
                    _syncID = 0;
                }

                public BoxFlow(byte[] bufferData, int offset)
                {
                    // Checked only in debug builds; release builds rely on the caller's 18-byte
                    // stride.
                    System.Diagnostics.Debug.Assert(bufferData.Length >= StreamMessage.ByteSize + offset);

                    _boxFlow = new float[MaximumSites];

                    // The low five bits give a sequence of 0–31.
                    _sequence = (byte)(bufferData[offset++] & 0x1f);
                    // Byte 1 is compared by TestSynchronize with the outstanding sync ID.
                    _syncID = bufferData[offset++];

                    // Four floats at bytes 2–17 fill the record exactly.
                    for (int i = 0; i < MaximumSites; i++)
                    {
                        _boxFlow[i] = BitConverter.ToSingle(bufferData, offset);
                        offset += 4;
                    }
                }

                public BoxFlow(byte[] bufferData)
                    : this(bufferData, 0)
                {
                }

                public float[] Sites
                {
                    get
                    {
                        return _boxFlow;
                    }
                }

                public byte Sequence
                {
                    get
                    {
                        return _sequence;
                    }
                }

                public byte SyncID
                {
                    get
                    {
                        return _syncID;
                    }
                }

                public void ChangeSignals(float[] boxflow)
                {
                    _boxFlow = boxflow;
                }
            }
            #endregion

            #region BiopotentialBp - STREAM

            /// <summary>
            /// Same layout as BoxFlow, recognised by top bits 010.
            /// </summary>
            public class Bp : StreamMessage
            {
                private byte _sequence;
                private byte _syncID;
                private float[] _bloodPressure;

                public static bool IsMessageType(byte firstByte)
                {
                    // Matches when the top three bits are 010, e.g. 0x5F & 0xE0 = 0x40.
                    return (firstByte & 0xe0) == 0x40;
                }

                public Bp(float[] bloodPressure)
                {
                    _bloodPressure = bloodPressure;
                    _sequence = 0;
                    _syncID = 0;
                }

                public Bp(byte[] bufferData, int offset)
                {
                    System.Diagnostics.Debug.Assert(bufferData.Length >= StreamMessage.ByteSize + offset);

                    _bloodPressure = new float[MaximumSites];

                    _sequence = (byte)(bufferData[offset++] & 0x1f);
                    _syncID = bufferData[offset++];

                    for (int i = 0; i < MaximumSites; i++)
                    {
                        _bloodPressure[i] = BitConverter.ToSingle(bufferData, offset);
                        offset += 4;
                    }
                }

                public Bp(byte[] bufferData)
                    : this(bufferData, 0)
                {
                }

                public float[] Sites
                {
                    get
                    {
                        return _bloodPressure;
                    }
                }

                public byte Sequence
                {
                    get
                    {
                        return _sequence;
                    }
                }

                public byte SyncID
                {
                    get
                    {
                        return _syncID;
                    }
                }

                public void ChangeSignals(float[] bloodPressure)
                {
                    _bloodPressure = bloodPressure;
                }
            }
            #endregion

            #region DataLost

            /// <summary>
            /// Queued either from a device record (count in the text, no exception) or by the
            /// driver on queue overflow; MessageType is used only for matching device records.
            /// </summary>
            public class DataLost : StreamMessage
            {
                public const byte MessageType = 3;

                private string _message;
                private Exception _exception;

                public DataLost(string message, Exception e)
                {
                    _message = message;
                    _exception = e;
                }

                public string Message
                {
                    get
                    {
                        return _message;
                    }
                }

                public Exception Exception
                {
                    get
                    {
                        return _exception;
                    }
                }
            }
            #endregion

            #region Synchronize

            /// <summary>
            /// Queued right after the record that echoed the outstanding sync ID, stamped with the
            /// clock time read once the sync request completed.
            /// </summary>
            public class Synchronize : StreamMessage
            {
                private DateTime _time;

                public Synchronize(DateTime time)
                {
                    _time = time;
                }

                public DateTime Time
                {
                    get
                    {
                        return _time;
                    }
                }
            }

            #endregion

            #region SequenceError
            /// <summary>
            /// Marker queued ahead of the record whose sequence broke the expected run.
            /// </summary>
            public class SequenceError : StreamMessage
            {
                public SequenceError()
                {
                }
            }
            #endregion
        }
        #endregion

        #region Calibration Classes

        /// <summary>
        /// Immutable snapshot built by GetCalibrationStatus; PercentComplete is a reply byte, so it
        /// ranges 0–255.
        /// </summary>
        public class CalibrationStatus
        {
            private CalibrationState _state;
            private string _status;
            private string _detail;
            private int _percentComplete;

            public CalibrationStatus(CalibrationState state, string status, string detail, int percentComplete)
            {
                _state = state;
                _status = status;
                _detail = detail;
                _percentComplete = percentComplete;
            }


            public CalibrationState State
            {
                get
                {
                    return _state;
                }
            }
            public string Status
            {
                get
                {
                    return _status;
                }
            }
            public string Detail
            {
                get
                {
                    return _detail;
                }
            }
            public int PercentComplete
            {
                get
                {
                    return _percentComplete;
                }
            }

            public enum CalibrationState
            {
                WaitingToBegin,
                Running,
                Complete,
                Failed,
                Cancelled
            }
        }

        /// <summary>
        /// Fits deltaVoltage = a·flow² + b·flow exactly through two measured points and inverts it
        /// in DeltaVoltageToFlow; the voltage range and quantum are only stored.
        /// </summary>
        public class PipeFlowCalibration
        {
            private float _zeroPressureVoltage;
            private Pair[] _samples;
            private readonly float _maximumVoltage;
            private readonly float _minimumVoltage;
            private readonly float _quantumVoltage;
            /// <summary>
            /// Fitted coefficients, set once by the constructor.
            /// </summary>
            private double _a;
            private double _b;

            public PipeFlowCalibration(float zeroPressureVoltage, float deltaVoltage1, float flow1, float deltaVoltage2, float flow2, float minVoltage, float maxVoltage, float quantVoltage)
            {
                _zeroPressureVoltage = zeroPressureVoltage;

                _samples = new Pair[] { new Pair(deltaVoltage1, flow1), new Pair(deltaVoltage2, flow2) };
                _maximumVoltage = maxVoltage;
                _minimumVoltage = minVoltage;
                _quantumVoltage = quantVoltage;
                ComputeCoefficients();
            }
            public float ZeroPressureVoltage
            {
                get
                {
                    return _zeroPressureVoltage;
                }
            }
            public Pair[] Samples
            {
                get
                {
                    return _samples;
                }
            }
            public float MaximumVoltage
            {
                get
                {
                    return _maximumVoltage;
                }
            }
            public float MinimumVoltage
            {
                get
                {
                    return _minimumVoltage;
                }
            }
            public float QuantumVoltage
            {
                get
                {
                    return _quantumVoltage;
                }
            }

            /// <summary>
            /// Solves the two equations by Cramer's rule: e.g. samples (0.3 V, 1) and (1.0 V, 2)
            /// give d = 1·2 − 4·1 = −2, a = (0.6 − 1.0)/−2 = 0.2 and b = (1.0 − 1.2)/−2 = 0.1. When
            /// either flow is 0 or both flows are equal, d is 0 and the float division yields
            /// infinity or NaN rather than throwing.
            /// </summary>
            private void ComputeCoefficients()
            {
                // v1 = a * u1^2 + b * u1
                // v2 = a * u2^2 + b * u2
                // u2 * v1 = a * u2 * u1^2 + b * u2 * u1
                // u1 * v2 = a * u1 * u2^2 + b * u1 * u2

                float d = Samples[0].Flow * Samples[0].Flow * Samples[1].Flow - Samples[1].Flow * Samples[1].Flow * Samples[0].Flow;

                _a = (Samples[0].DeltaVoltage * Samples[1].Flow - Samples[0].Flow * Samples[1].DeltaVoltage) / d;
                _b = (Samples[0].Flow * Samples[0].Flow * Samples[1].DeltaVoltage - Samples[1].Flow * Samples[1].Flow * Samples[0].DeltaVoltage) / d;
            }

            /// <summary>
            /// Subtracts the zero-pressure voltage first, so the curve passes through zero flow at
            /// that voltage.
            /// </summary>
            public double VoltageToFlow(double voltage)
            {
                return DeltaVoltageToFlow(voltage - ZeroPressureVoltage);
            }

            /// <summary>
            /// Inverts the quadratic, with the signs of _a, _b and the input choosing the root sign
            /// and the denominator sign. With a = 0.2, b = 0.1, an input of 1.0 gives (−0.1 +
            /// √0.81)/0.4 = 2.0 and −1.0 gives −2.0. If _a is 0 the divisions are by zero and give
            /// infinity or NaN.
            /// </summary>
            public double DeltaVoltageToFlow(double deltaVoltage)
            {
                if (_a >= 0 && _b >= 0)
                {
                    if (deltaVoltage < 0)
                    {
                        return (-(_b) + Math.Sqrt(_b * _b - 4 * _a * deltaVoltage)) / (-2 * _a);
                    }
                    else
                    {
                        return (-(_b) + Math.Sqrt(_b * _b + 4 * _a * deltaVoltage)) / (2 * _a);
                    }
                }
                else if (_a >= 0 && _b < 0)
                {
                    if (deltaVoltage < 0)
                    {
                        return (-(_b) - Math.Sqrt(_b * _b - 4 * _a * deltaVoltage)) / (-2 * _a);
                    }
                    else
                    {
                        return (-(_b) - Math.Sqrt(_b * _b + 4 * _a * deltaVoltage)) / (2 * _a);
                    }
                }
                else if (_a < 0 && _b >= 0)
                {
                    if (deltaVoltage > 0)
                    {
                        return (-(_b) + Math.Sqrt(_b * _b - 4 * _a * deltaVoltage)) / (-2 * _a);
                    }
                    else
                    {
                        return (-(_b) + Math.Sqrt(_b * _b + 4 * _a * deltaVoltage)) / (2 * _a);
                    }
                }
                else
                {
                    if (deltaVoltage > 0)
                    {
                        return (-(_b) - Math.Sqrt(_b * _b - 4 * _a * deltaVoltage)) / (-2 * _a);
                    }
                    else
                    {
                        return (-(_b) - Math.Sqrt(_b * _b + 4 * _a * deltaVoltage)) / (2 * _a);
                    }
                }
            }

            /// <summary>
            /// One calibration point: a voltage difference from zero pressure and its flow.
            /// </summary>
            public class Pair
            {
                private float _deltaVoltage;
                private float _flow;

                public Pair(float deltaVoltage, float flow)
                {
                    _deltaVoltage = deltaVoltage;
                    _flow = flow;
                }

                public float DeltaVoltage
                {
                    get
                    {
                        return _deltaVoltage;
                    }
                }

                public float Flow
                {
                    get
                    {
                        return _flow;
                    }
                }
            }
        }

        /// <summary>
        /// Holds two (voltage, unit) calibration points plus the voltage range and quantum; no
        /// conversion is performed here.
        /// </summary>
        public class SignalCalibration
        {
            private Pair[] _samples;
            private float _quantumVoltage;
            private float _maximumVoltage;
            private float _minimumVoltage;

            public SignalCalibration(float v1, float v2, float u1, float u2, float quantumVoltage, float maximumVoltage, float minimumVoltage)
            {
                // Each point pairs a voltage with its unit value, e.g. (v1, u1).
                _samples = new Pair[2] { new Pair(v1, u1), new Pair(v2, u2) };
                _minimumVoltage = minimumVoltage;
                _maximumVoltage = maximumVoltage;
                _quantumVoltage = quantumVoltage;

            }
            public Pair[] Samples
            {
                get
                {
                    return _samples;
                }
            }
            public float QuantumVoltage
            {
                get
                {
                    return _quantumVoltage;
                }
            }
            public float MaximumVoltage
            {
                get
                {
                    return _maximumVoltage;
                }
            }
            public float MinimumVoltage
            {
                get
                {
                    return _minimumVoltage;
                }
            }

            public class Pair
            {
                private float _voltage;
                private float _unit;

                public Pair(float voltage, float unit)
                {
                    _voltage = voltage;
                    _unit = unit;
                }

                public float Voltage { get { return _voltage; } }

                public float Unit { get { return _unit; } }
            }
        }

        /// <summary>
        /// Groups one site's box flow, blood pressure and bias flow calibrations with the date
        /// GetCalibration decoded.
        /// </summary>
        public class SiteCalibration
        {
            private SignalCalibration _boxFlow;
            private SignalCalibration _bloodPressure;
            private PipeFlowCalibration _biasFlow;
            private DateTime _calibrationDate;

            public SiteCalibration(SignalCalibration boxFlow, SignalCalibration bloodPressure, PipeFlowCalibration biasFlow, DateTime calDate)
            {
                _boxFlow = boxFlow;
                _bloodPressure = bloodPressure;
                _biasFlow = biasFlow;
                _calibrationDate = calDate;
            }

            public SignalCalibration BoxFlow
            {
                get
                {
                    return _boxFlow;
                }
            }

            public SignalCalibration BloodPressure
            {
                get
                {
                    return _bloodPressure;
                }
            }

            public PipeFlowCalibration BiasFlow { get { return _biasFlow; } }

            public DateTime CalibrationDate { get { return _calibrationDate; } }
        }
        #endregion

        #region Regulator Classes

        /// <summary>
        /// These numeric values are not the wire codes; SetRegulatorSettings and
        /// GetRegulatorSettings translate them, e.g. FlushSite4 (7) is sent as 10.
        /// </summary>
        public enum RegulatorMode {
            Unknown     = 0,    // Don't use.
            Push        = 1,    // A Regulator mode specifying that the pump is to pump up the reservoir.
            Pull        = 2,    // A Regulator mode specifying that the pump is to pump down the reservoir.
            Off         = 3,    // A Regulator mode specifying that the pump is to be turned off, and the reservoir maintained at constant pressure.
            FlushSite1  = 4,    // A Regulator mode specifying that chamber 1 is flushed.
            FlushSite2  = 5,    // A Regulator mode specifying that chamber 2 is flushed.
            FlushSite3  = 6,    // A Regulator mode specifying that chamber 3 is flushed.
            FlushSite4  = 7     // A Regulator mode specifying that chamber 4 is flushed.
        }

        /// <summary>
        /// Immutable pair of mode and target pressure, used both for sending and for decoded
        /// replies.
        /// </summary>
        public class RegulatorSettings
        {
            private float _targetPressure;
            private RegulatorMode _mode;

            public RegulatorSettings(RegulatorMode mode, float targetPressure)
            {
                _targetPressure = targetPressure;
                _mode = mode;
            }

            public RegulatorMode Mode
            {
                get
                {
                    return _mode;
                }
            }

            public float TargetPressure
            {
                get
                {
                    return _targetPressure;
                }
            }
        }
        #endregion

        #region System Information Class

        /// <summary>
        /// Wraps the 6-byte descriptor [6, 0x28, site capacity, species code, box flow period ms,
        /// BP period ms].
        /// </summary>
        public class SystemInformation
        {
            private Int32 _siteCapacity;

            private Int32 _speciesCode;

            private TimeSpan _boxFlowSamplePeriod;

            private TimeSpan _bpBiopotentialSamplePeriod;

            internal const Int32 ByteLength = 6;

            /// <summary>
            /// Reads bytes 2–5 without checking the length or type bytes; periods come back in
            /// whole milliseconds 0–255.
            /// </summary>
            internal SystemInformation(byte[] data)
            {
                this._siteCapacity = data[2];

                this._speciesCode = data[3];

                this._boxFlowSamplePeriod = TimeSpan.FromMilliseconds(data[4]);

                this._bpBiopotentialSamplePeriod = TimeSpan.FromMilliseconds(data[5]);
            }

            /// <summary>
            /// Stores values as given; range limits only take effect when GetBytes truncates them.
            /// </summary>
            public SystemInformation(int siteCapacity, int speciesCode, TimeSpan boxFlowSamplePeriod, TimeSpan bloodPressureSamplePeriod)
            {
                this._speciesCode = speciesCode;
                this._siteCapacity = siteCapacity;
                this._boxFlowSamplePeriod = boxFlowSamplePeriod;
                this._bpBiopotentialSamplePeriod = bloodPressureSamplePeriod;
            }

            public Int32 SiteCapacity
            {
                get
                {
                    return this._siteCapacity;
                }
            }
            public Int32 SpeciesCode
            {
                get
                {
                    return this._speciesCode;
                }
            }
            public TimeSpan BoxFlowSamplePeriod
            {
                get
                {
                    return this._boxFlowSamplePeriod;
                }
            }
            public TimeSpan BPBiopotentialSamplePeriod
            {
                get
                {
                    return this._bpBiopotentialSamplePeriod;
                }
            }

            /// <summary>
            /// Each value is cut to one byte: fractional milliseconds are dropped, e.g. 2.7 ms
            /// sends 2, and an int above 255 keeps its low byte, e.g. site capacity 260 sends 4.
            /// </summary>
            internal byte[] GetBytes()
            {
                return new byte[] {
                    SystemInformation.ByteLength, // length
                    0x28, // type
                    (byte)this._siteCapacity, (byte)this._speciesCode, 
                    (byte)this._boxFlowSamplePeriod.TotalMilliseconds, 
                    (byte)this._bpBiopotentialSamplePeriod.TotalMilliseconds
                };
            }
        }
        #endregion
    }
}
