/*
 * Drives a USB test fixture with four sites. Vendor control transfers set and read its nebulizer,
 * bias flow, regulator, valve, display, calibration and system settings, while an interrupt pipe
 * streams fixed-size records. StartSampling selects the streaming alternate setting, opens the
 * pipe and registers the driver for servicing; OnServiceDriver then takes each block, splits it
 * into 18-byte records, turns them into StreamMessage objects and appends them to a locked queue
 * that Read hands over with a single list swap. The same service pass periodically sends a sync ID
 * so that a later matching record yields a Synchronize message stamped with the send time, and
 * BoxFlow and Bp records are checked against one shared sequence counter. Most settings travel as
 * descriptors whose first byte is the total length and whose second byte is a tag, with floats in
 * BitConverter byte order after them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Melvilor.Station.Driver
{
	/// <summary>
	/// Supports the control and monitoring of the FinePointe Test Fixture (TF) hardware.
	/// </summary>
	public class TestFixtureDriver : WinUsbDevice
	{
		/// <summary>
		/// Identifies this device type: the three-argument constructor checks its class GUID, and
		/// the bootloader interface is built from it.
		/// </summary>
		public static readonly WindowsDevice.DeviceType DeviceDescription =
			new WindowsDevice.DeviceType("{ca24c467-6f4b-413f-a6d6-bd67389eb4b2}",
										 "0004",
										 "Test Fixture",
										 typeof(TestFixtureDriver));

		/// <summary>
		/// Number of sites carried in each Status, BoxFlow and Bp record; the parsers below read
		/// exactly this many values.
		/// </summary>
		private const int MaximumSites = 4;

		/// <summary>
		/// Each descriptor length counts the length and tag bytes and is also written as the
		/// descriptor's first byte: 6 = 2 header bytes + one 4-byte float.
		/// </summary>
		private const int CalibratorVolumeDescriptorLength = 6;
		/// <summary>
		/// 2 header bytes + volume float + duration float.
		/// </summary>
		private const int NebulizerSettingsDescriptorLength = 10;
		/// <summary>
		/// 2 header bytes + two 24-character lines in UTF-16 at 48 bytes each.
		/// </summary>
		private const int SetDisplayPageDescriptorLength = 98;
		/// <summary>
		/// 2 header bytes + one flow-rate float.
		/// </summary>
		private const int BiasFlowDescriptorLength = 6;
		/// <summary>
		/// 2 header bytes + pressure float + one mode byte.
		/// </summary>
		private const int RegulatorSettingsDescriptorLength = 7;

		/// <summary>
		/// One millisecond. If reading the clock around SendSyncID spans more than this, the send
		/// time is too uncertain and that sync attempt is discarded.
		/// </summary>
		private static readonly TimeSpan SynchronizationTolerance = new TimeSpan(TimeSpan.TicksPerMillisecond);

		/// <summary>
		/// Open streaming pipe, or null when not sampling; read and replaced under _pipeSyncRoot
		/// because the service pass, StopSampling and Dispose all touch it.
		/// </summary>
		private AsyncReadWinUsbPipe _pipe;
		private Object _pipeSyncRoot = new Object();
		/// <summary>
		/// Read blocks handed to the pipe; created on the first StartSampling and reused by later
		/// sessions.
		/// </summary>
		private AsyncReadWinUsbPipe.Block[] _streamBlocks;

		/// <summary>
		/// Sync ID awaiting its echo in a BoxFlow or Bp record; 0 means none is pending, so 0 is
		/// never sent.
		/// </summary>
		private byte _currentSyncID;
		/// <summary>
		/// Next ID to send; cycles through 10 to 100 and then restarts at 10.
		/// </summary>
		private byte _nextSyncID = 10;
		/// <summary>
		/// Clock reading taken right after the sync ID was accepted; stamped onto the Synchronize
		/// message when the echo arrives.
		/// </summary>
		private DateTime _timeSent;
		/// <summary>
		/// Environment.TickCount value after which the next sync ID is sent.
		/// </summary>
		private int _nextLoopBackTest;

		/// <summary>
		/// Expected sequence number of the next BoxFlow or Bp record, in 1..31; 0 means adopt
		/// whatever arrives next as the new starting point.
		/// </summary>
		private byte _nextSequenceNumber;
		/// <summary>
		/// Parsed messages waiting for Read; touched only under _messageQueueSyncRoot, and replaced
		/// rather than cleared when Read takes it.
		/// </summary>
		private List<StreamMessage> _messageQueue = new List<StreamMessage>();

		private Object _messageQueueSyncRoot = new Object();
		/// <summary>
		/// Caller-supplied clock; while it is null OnServiceDriver sends no sync IDs.
		/// </summary>
		private SychronizationTimeSource _syncTimeSource;

		/// <summary>
		/// Default constructor. Used by internal Station Driver logic to create the driver object and return it to the
		/// caller.
		/// </summary>
		/// <param name="path">The device node (path) of the hardware.</param>
		/// <param name="deviceInstanceId">The plug-n-play device instance id of the hardware.</param>
		/// <param name="typeClass">The windows device class GUID identifying the type of device found at this node.</param>
		public TestFixtureDriver(string path,
								  string deviceInstanceId,
								  Guid typeClass)
			: base(path, deviceInstanceId, typeClass, 1024)
		{

			// Rejects any class GUID other than this device type's, so the driver is never bound
			// to another kind of device node.
			if (typeClass != DeviceDescription.ClassID)
				throw new ArgumentException();
		
		}

		/// <summary>
		/// Default constructor. Used by calling code to instantiate the TestFixture device driver object. 
		/// </summary>
		/// <param name="path">The device node (path) of the hardware.</param>
		/// <param name="deviceInstanceId">The plug-n-play device instance id of the hardware.</param>
		public TestFixtureDriver(string path, string deviceInstanceId)
			: this(path, deviceInstanceId, DeviceDescription.ClassID)
		{
		}

		/// <summary>
		/// Emulates the Open method call provided for interface compatibility with device driver objects that previously
		/// derived from COM based objects.
		/// </summary>
		/// <returns>True if the device was open and is responding as expected, or false otherwise.</returns>
		public override bool Open()
		{
			// Opens through the base class using the stored device path.
			return Open(DevicePath);
		}

		/// <summary>
		/// Dispose of unmanaged resources associates with this object. Overrides WinUsbDevice::Dispose.
		/// </summary>
		/// <param name="disposing">Set to true if dispose was called explicitly.  False if dispose is being called in
		/// response to a object creation/destruction (e.g. garbage collection)</param>
		/// <remarks>
		/// <para>
		/// The purpose of this method is to provide an opportunity for unmanaged resources to be un-initialized (e.g. file
		/// handles, graphic resources, etc...) These unmanaged resources must be cleaned up when the object is destroyed.
		/// This may occur interleaved with other objects during Garbage Collection.
		/// </para>
		/// </remarks>
		override protected void Dispose(bool disposing)
		{
			// Managed cleanup happens only on an explicit call: the pipe is detached under the
			// lock so the service pass sees null, then disposed outside the lock.
			if (disposing)
			{
				AsyncReadWinUsbPipe pipe;
				lock (_pipeSyncRoot)
				{
					pipe = _pipe;
					_pipe = null;
				}
				if (pipe != null)
				{
					pipe.Dispose();
				}
			}

			/* Close the Alternate settings for streaming */
			try
			{
				// Returning interface 0 to alternate setting 0 leaves streaming mode; it sits in
				// try because the device may already be gone, and a failure here must not keep
				// base.Dispose from running.
				IntPtr associatedInterface = GetAssociatedInterface(0);
				if (associatedInterface != IntPtr.Zero)
				{
					WinUsb_SetCurrentAlternateSetting(associatedInterface, 0);
				}
			}
			catch (Exception ex)
			{
				Debug.WriteLine("Exception during TestFixtureDriver.Dispose(): " + ex.Message);
			}

			base.Dispose(disposing);
		}
	

		public override BootLoaderInterface CreateBootLoaderInterface()
		{
			return new WindowsDevice.BootLoaderInterfaceV200(this, DeviceDescription);
		}


		/// <summary>
		/// Enables continuous sampling from the device and sets the time source used for synchronization.
		/// </summary>
		/// <param name="syncTimeSource">The function used to acquire current time when sampling starts.</param>
		/// <returns>true if the call succeeds, false otherwise.</returns>
		public bool StartSampling ( SychronizationTimeSource syncTimeSource )
		{

			// Only one sampling session at a time: StopSampling must have cleared _pipe before
			// this is called again, otherwise InvalidOperationException is thrown.
			if (_pipe != null)
				throw new InvalidOperationException();

			// Records left from an earlier session are dropped.
			lock (_messageQueueSyncRoot)
				_messageQueue.Clear();

			// Resets sync and sequence tracking so the new session starts with no pending sync ID
			// and adopts the first sequence number it sees.
			_currentSyncID = 0;
			_nextSyncID = 10;
			_nextSequenceNumber = 0;
			_syncTimeSource = syncTimeSource;
			// Set to now so that the first service pass after the tick count advances sends a sync
			// ID at once, rather than after five seconds.
			_nextLoopBackTest = Environment.TickCount;

			IntPtr associatedInterface = GetAssociatedInterface(0);
			byte pipeId = 1;

			// Alternate setting 1 on interface 0 is selected for streaming, and the same number
			// serves as the pipe id below. On failure false is returned before any pipe exists.
			if (!WinUsb_SetCurrentAlternateSetting(associatedInterface, pipeId))
				return false;

			if (_streamBlocks == null)
			{
				// Five blocks of 180 bytes, each with room for ten 18-byte records.
				_streamBlocks = new AsyncReadWinUsbPipe.Block[5];
				for (int i = 0; i < _streamBlocks.Length; i++)
					_streamBlocks[i] = new AsyncReadWinUsbPipe.Block(180);
			}

			// 10 * 5 * 2 * 10 = 1000 bytes with five blocks; the floor of 20 below only matters if
			// that product were smaller.
			uint bufferSize = (uint)(10 * _streamBlocks.Length * 2 * 10);

			if (bufferSize < 20)
				bufferSize = 20;
			// Published under the lock so ServiceWaitHandle and OnServiceDriver see either null or
			// a fully built pipe.
			lock (_pipeSyncRoot)
			{
				_pipe = new AsyncReadWinUsbPipe(this,
												 associatedInterface,
												 pipeId,
												 0,
												 PipeType.Interrupt,
												 PipePolicy.RawIO,
												 bufferSize,
												 _streamBlocks);
			}
			// Registered after the pipe exists, so the first service pass has a pipe to wait on
			// and read from.
			AddToServiceThread(this);
			return true;
		}

		/// <summary>
		/// Immediately halts all sampling.
		/// </summary>
		/// <remarks>
		/// Sampling cannot be restarted until StartSampling is called, in which case a new time source must be provided.
		/// </remarks>
		public void StopSampling()
		{
			// Clearing the pending sync ID first means TestSynchronize ignores any late echo.
			_currentSyncID = 0;

			AsyncReadWinUsbPipe pipe;
			// Abort is issued while holding the lock, so no ReadNext can start on a pipe being
			// torn down; Dispose happens outside the lock.
			lock (_pipeSyncRoot)
			{
				pipe = _pipe;
				if (pipe != null)
					pipe.Abort();
				_pipe = null;
			}
			if (pipe != null)
			{
				pipe.Dispose();
			}


			// Returns interface 0 to alternate setting 0; the result is not checked, so
			// StopSampling reports nothing on failure.
			IntPtr associatedInterface = GetAssociatedInterface(0);
			WinUsb_SetCurrentAlternateSetting(associatedInterface, 0);


		}

		/// <summary>
		/// Get the most recently acquired messages from the device. This also removes all of the data
		/// from the TestFixture unit's buffer. 
		/// </summary>
		/// <returns>The buffered messages since the last call.</returns>
		public IEnumerable<StreamMessage> Read()
		{
			// Outside a sampling session an empty array is returned, and any queued messages stay
			// until the next StartSampling clears them.
			if (_pipe == null)
				return new StreamMessage[0];

			// The whole list is swapped for a fresh one under the lock. The caller gets every
			// message queued since the last Read, in arrival order, and owns that list while the
			// service pass fills the new one.
			lock (_messageQueueSyncRoot)
			{
				IEnumerable<StreamMessage> messages = _messageQueue;
				_messageQueue = new List<StreamMessage>();
				return messages;
			}

		}

		/// <summary>
		/// Selects signal for processing by the central logic in the device for computing temperature and humidity.
		/// </summary>
		/// <param name="type">The signal to pass to central logic.</param>
		public void SetTnHStreamData(TnHStream type)
		{
			// The TnHStream number itself (0, 1 or 2) is sent as the request value.
			ControlOut((int)Requests.SetTnHStream, (int)type, 0);
		}

		/// <summary>
		/// Packs the three choices into a bit mask: reservoir 1, bias flow 2, bias-flow regulator
		/// 4. For example, reservoir plus bias-flow regulator sends 5. The ControlOut result is
		/// discarded.
		/// </summary>
		public void SetRegulatorStreams(bool reservoirRegulator, bool biasFlow, bool biasFlowRegulator)
		{
			int val = 0;
			if (reservoirRegulator) val += 1;
			if (biasFlow) val += 2;
			if (biasFlowRegulator) val += 4;
			ControlOut((int)Requests.SetRegulatorStream, val, 0);
		}

		/// <summary>
		/// The handle to wait on: the pipe's NextBlockEvent while sampling, or null once
		/// StopSampling or Dispose has cleared the pipe.
		/// </summary>
		protected override WaitHandle ServiceWaitHandle
		{
			get
			{
				lock (_pipeSyncRoot)
				{
					if (_pipe != null)
						return _pipe.NextBlockEvent;
					else
						return null;
				}
			}
		}

		/// <summary>
		/// One service pass: first a possible sync-ID send, then at most one block from the pipe is
		/// parsed into the message queue.
		/// </summary>
		protected override void OnServiceDriver()
		{
		
			// Handle loopback check
			if (_syncTimeSource != null)
			{
				// Subtracting before comparing keeps the test correct when Environment.TickCount
				// wraps past int.MaxValue, provided the arithmetic is unchecked.
				if (Environment.TickCount - _nextLoopBackTest > 0)
				{
					// The next attempt is scheduled five seconds out before sending, so a failed
					// send is retried five seconds later.
					_nextLoopBackTest = Environment.TickCount + 5000;
					// IDs run 10, 11, ... 100 and then 10 again; 0 stays reserved for 'nothing
					// pending'.
					_currentSyncID = _nextSyncID;
					_nextSyncID++;
					if (_nextSyncID > 100)
						_nextSyncID = 10;
					// The clock is read before and after the send so the duration of the control
					// transfer itself can be bounded.
					DateTime timeBefore = _syncTimeSource();
					if (SendSyncID(_currentSyncID))
					{
						_timeSent = _syncTimeSource();
						// Example: readings at t and t+3 ms give a 3 ms gap, which exceeds the 1
						// ms tolerance, so the ID is abandoned and a new one goes out after one
						// second instead of five.
						if (_timeSent - timeBefore > SynchronizationTolerance)
						{
							_nextLoopBackTest = Environment.TickCount + 1000;
							_currentSyncID = 0;
						}
					}
					else
					{
						// A failed send leaves nothing pending; the five-second schedule set above
						// still applies.
						_currentSyncID = 0;
					}
				}
			}

			byte[] read;
			// The pipe is read under the lock so StopSampling cannot dispose it mid-read; parsing
			// happens after the lock is released.
			lock (_pipeSyncRoot)
			{
				if (_pipe == null)
					return;

				read = _pipe.ReadNext();
			}
			
			// A null or empty result means no finished block on this pass.
			if (read == null)
				return;


			if (read.Length == 0)
				return;

			lock (_messageQueueSyncRoot)
			{
				// Once more than 10000 unread messages pile up, everything queued is dropped, a
				// single DataLost marks the gap, and this block is discarded too. The check runs
				// before parsing, so the queue can exceed 10000 by up to one block's records.
				if (_messageQueue.Count > 10000)
				{
					_messageQueue.Clear();
					_messageQueue.Add(new StreamMessage.DataLost(String.Format("TestFixture instrument '{0}' queue overflow.", this.InstanceId), null));
					return;
				}

				// Records are fixed at StreamMessage.ByteSize (18) bytes, so a 180-byte block
				// yields ten; the block length is expected to be a whole multiple of 18.
				for (int i = 0; i < read.Length; i += StreamMessage.ByteSize)
				{
					StreamMessage message = null;

					// BoxFlow and Bp are recognised by their top three bits because their low five
					// bits carry the sequence number; every other type is a full-byte code matched
					// in the switch.
					if (StreamMessage.BoxFlow.IsMessageType(read[i]))
					{
						StreamMessage.BoxFlow boxFlowMessage = new StreamMessage.BoxFlow(read, i);
						message = boxFlowMessage;
						// Both signal record types feed the same sync and sequence checks, so
						// interleaved BoxFlow and Bp records count on one shared sequence counter.
						TestSynchronize(boxFlowMessage.SyncID);
						TestSequenceNumber(boxFlowMessage.Sequence);
					}
					else if (StreamMessage.Bp.IsMessageType(read[i]))
					{
						StreamMessage.Bp bpMessage = new StreamMessage.Bp(read, i);
						message = bpMessage;
						TestSynchronize(bpMessage.SyncID);
						TestSequenceNumber(bpMessage.Sequence);
					}
					else
					{
						switch (read[i])
						{
							case StreamMessage.Status.MessageType:
								message = new StreamMessage.Status(read, i);
								break;
							case StreamMessage.DataLost.MessageType:
								// A device DataLost record carries a signed 16-bit value after the
								// type byte; it is reported only as text, with no exception
								// attached.
								message = new StreamMessage.DataLost(String.Format("Data Lost in TestFixture Unit : {0}", BitConverter.ToInt16(read, i + 1)), null);
								break;
							case StreamMessage.BiasFlowRegulator.MessageType:
								message = new StreamMessage.BiasFlowRegulator(read, i);
								break;
							case StreamMessage.Regulator.MessageType:
								message = new StreamMessage.Regulator(read, i);
								break;
							case StreamMessage.Humidity.MessageType:
								message = new StreamMessage.Humidity(read, i);
								break;
							case StreamMessage.Temperature.MessageType:
								message = new StreamMessage.Temperature(read, i);
								break;
							case StreamMessage.BiasFlow.MessageType:
								message = new StreamMessage.BiasFlow(read, i);
								break;
							case StreamMessage.MassFlow.MessageType:
								message = new StreamMessage.MassFlow(read, i);
								break;
							default:
								// Unknown types are logged and skipped; the loop still advances a
								// full 18 bytes.
								Debug.WriteLine(String.Format("Unknown Stream Message Detected : {0}", read[i]));
								break;
						}
					}

					if (message != null)
						_messageQueue.Add(message);
				}
			}
		}

		/// <summary>
		/// Called with _messageQueueSyncRoot already held by OnServiceDriver. Only the first record
		/// echoing the pending ID produces a Synchronize message, because clearing _currentSyncID
		/// turns later echoes of the same ID into no-ops.
		/// </summary>
		private void TestSynchronize(byte syncId)
		{
			if (_currentSyncID != 0 && syncId == _currentSyncID)
			{
				_currentSyncID = 0;
				// The message carries the clock reading taken just after the ID was sent, not the
				// time the echo arrived.
				_messageQueue.Add(new StreamMessage.Synchronize(_timeSent));
			}
		}

		/// <summary>
		/// Also runs under the queue lock. It expects the five-bit counter to run 1, 2, ... 31, 1:
		/// for example, with 31 expected and 31 received, the next expected value becomes 1.
		/// </summary>
		private void TestSequenceNumber(byte sequence)
		{
			// After a reset (0), the received number is adopted without comparison and then
			// incremented below.
			if (_nextSequenceNumber == 0)
				_nextSequenceNumber = sequence;
			else if (_nextSequenceNumber != sequence)
			{
				Debug.WriteLine(String.Format("SequenceError Detected : {0}, {1}", _nextSequenceNumber, sequence));
				// On a gap, one SequenceError is queued and tracking restarts from the next
				// record. If no sync ID is waiting, one is sent at the next service pass once the
				// tick count has advanced.
				_messageQueue.Add(new StreamMessage.SequenceError());
				_nextSequenceNumber = 0;
				if (_currentSyncID == 0)
					_nextLoopBackTest = Environment.TickCount;
				return;
			}

			_nextSequenceNumber++;
			if (_nextSequenceNumber > 31)
				_nextSequenceNumber = 1;
		}


		/// <summary>
		/// Sends the ID as the request value with index 0; returns true only if the control
		/// transfer succeeded.
		/// </summary>
		private bool SendSyncID(byte id)
		{
			return ControlOut ((int)TestFixtureDriver.Requests.SetSyncIDRequest, id, 0);
		}



		public bool SetVoltageMode(bool mode)
		{
			// The on/off choice goes in the index field as 0 or 1, with value 0; the literal
			// request code equals Requests.SetVoltageMode.
			return ControlOut(0x00004024, 0, Convert.ToUInt16(mode));
		}

		public bool GetVoltageMode()
		{
			// One-byte reply in which any nonzero byte means true; a null reply makes the indexing
			// throw NullReferenceException.
			byte[] buffer = ControlIn (0x0000c024, 0, 0, 1);
			return buffer[0] != 0;
		}


		public float GetCalibratorVolume()
		{
			// The volume float sits after the length and tag bytes; the header itself is not
			// checked here.
			byte[] buffer = ControlIn ((int)TestFixtureDriver.Requests.GetCalibratorInformation, 0, 0, CalibratorVolumeDescriptorLength);
			return BitConverter.ToSingle(buffer, 2);
		}

		public bool SetCalibratorVolume(float mlVolume)
		{
			byte[] valueBytes = BitConverter.GetBytes(mlVolume);
			// Descriptor: length 6, tag 0x20, then the float's four bytes in BitConverter order.
			byte[] contents = new byte[]{CalibratorVolumeDescriptorLength,0x20, valueBytes[0], valueBytes[1],  valueBytes[2],  valueBytes[3]};
			return ControlOut((int)Requests.SetCalibratorInformation, 0, 0, contents);
		}



		public CalibrationStatus GetCalibrationStatus ()
		{
			// Reply layout: length, tag 0x21, state code, status string index, detail string
			// index, percent complete.
			byte[] results = ControlIn((int)Requests.GetCalibrationStatus, 0, 0, 6);
			if (results == null)
				return null;

			// The first byte must equal the number of bytes actually returned, which catches short
			// replies; otherwise a general Exception is thrown.
			if (results[0] != results.Length || results[1] != 0x21)
				throw new Exception("Unexpected data returned from TestFixture unit");

			string status = "";
			// String index 0 means no string and gives empty text; any other index is resolved
			// with a separate string-descriptor request.
			if (results[3] != 0)
				status = GetStringDescriptor(results[3]);
			string detail = "";
			if (results[4] != 0)
				detail = GetStringDescriptor(results[4]);

			CalibrationStatus.CalibrationState state;
			// Device codes 1, 2, 4 and 5 map to named states; 0, 3 and any other value are treated
			// as WaitingToBegin.
			switch (results[2])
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

			return new CalibrationStatus(state, status, detail, results[5]);
		}




		/// <summary>
		/// Begins calibrated signal capture based on internal parameters of the device.
		/// </summary>
		/// <returns>True if successful, false if communication failure.</returns>
		public bool BeginCalibration ()
		{
			// _calibrationSite doubles as the 'calibration in progress' flag. While it holds
			// anything but -1, a second Begin without Cancel or Save throws.
			if (_calibrationSite != -1)
				throw new InvalidOperationException("Calibration must be canceled or saved before a new one can begin");
			// Value 1 starts capture. The site is recorded only if the request succeeded, so a
			// failed start leaves the driver free to try again.
			if (ControlOut((int)Requests.SignalCalibrationControl, 1, 4))
			{
				_calibrationSite = 4;
				return true;
			}
			return false;
		}
		/// <summary>
		/// Begins calibrated signal capture based on indexed internal parameters of the device.
		/// </summary>
		/// <param name="siteIndex">The slot of the hardware to target, or 4 of all slots</param>
		/// <returns>True if successful, false if communitcation failure</returns>
		public bool BeginCalibration(int siteIndex)
		{
			if (_calibrationSite != -1)
				throw new InvalidOperationException("Calibration must be canceled or saved before a new one can begin");
			// siteIndex is not range-checked; whatever the device accepted is remembered for
			// Cancel and Save.
			if (ControlOut((int)Requests.SignalCalibrationControl, 1, siteIndex))
			{
				_calibrationSite = siteIndex;
				return true;
			}
			return false;
		}




		/// <summary>
		/// Cancels a currently running calibration.
		/// </summary>
		/// <returns>true if operation was successful, false otherwise.</returns>
		/// <exception cref="InvalidOperationException">Thrown if calibration is not currently running.</exception>
		public bool CancelCalibration ()
		{
			if (_calibrationSite == -1)
				throw new InvalidOperationException("Canceling a calibration which was not started");
			try
			{
				// Value 0 stops capture for the remembered site.
				return ControlOut((int)Requests.SignalCalibrationControl, 0, _calibrationSite);
			}
			finally
			{
				// Reset in finally, so the driver leaves calibration state even when the request
				// fails or throws.
				_calibrationSite = -1;
			}
		}




		/// <summary>
		/// State variable storing the calibration site to save data to when Save operation is called.
		/// </summary>
		private int _calibrationSite = -1;

		/// <summary>
		/// Saves a calibration which has completed successfully.
		/// </summary>
		/// <param name="currentDate">The destination time under which the calibration shall be saved on the device.</param>
		/// <returns>true if operation was successful, false otherwise.</returns>
		/// <exception cref="InvalidOperationException">Thrown if the calibration has not been started first.</exception>
		public bool SaveCalibration (DateTime currentDate)
		{
			if (_calibrationSite == -1)
				throw new InvalidOperationException("Canceling a calibration which was not started");
			try
			{
				// The date is sent in DateTime.ToBinary's 64-bit form, which GetCalibration
				// reverses with DateTime.FromBinary, so the DateTime Kind travels with it.
				byte[] timeBytes = BitConverter.GetBytes(currentDate.ToBinary());
				// Descriptor: length 10, tag 0x22, then the eight bytes of that 64-bit value.
				byte[] contents = new byte[10] { 10, 0x22, timeBytes[0], timeBytes[1], timeBytes[2], timeBytes[3], timeBytes[4], timeBytes[5], timeBytes[6], timeBytes[7] };
				return ControlOut((int)Requests.EndSignalCalibration, 0, _calibrationSite, contents);
			}
			finally
			{
				// As in CancelCalibration, the site is forgotten whether or not the save
				// succeeded.
				_calibrationSite = -1;
			}
		}




		/// <summary>
		/// Gets the saved calibration available for a site.
		/// </summary>
		/// <param name="siteIndex">
		/// Zero based index of the site to retrieve the calibration information for, if 4 returns
		/// the system interim calibration.
		/// </param>
		/// <param name="interimCalibration">True if interim calibration, false if actual.</param>
		/// <returns>A SiteCalibration instance representing the calibration saved for the requested site.</returns>
		public SiteCalibration GetCalibration(int siteIndex, bool interimCalibration)
		{
			// Value 1 requests the interim calibration and 0 the actual one.
			int subOpcode = 0;
			if (interimCalibration)
				subOpcode = 1;
			// 62 bytes = length and tag (2) + timestamp (8) + thirteen 4-byte floats (52).
			byte[] data = ControlIn((int)Requests.GetSignalCalibration, subOpcode, siteIndex, 62);
			if (data == null)
				return null;

			// The length byte must match the reply size and the tag must be 0x23; otherwise a
			// general Exception is thrown.
			if (data[0] != data.Length || data[1] != 0x23)
				throw new Exception("Unexpected data returned from TestFixture unit");

			DateTime timestamp = DateTime.FromBinary(BitConverter.ToInt64(data, 2));

			// Floats follow in a fixed order: four for the BoxFlow calibration (read as V1, U1,
			// V2, U2), four for the BloodPressure calibration in the same order, then five for the
			// bias-flow PipeFlowCalibration.
			int nextOffset = 10;
			float bfV1 = BitConverter.ToSingle(data, nextOffset);
			nextOffset += 4;
			float bfU1 = BitConverter.ToSingle(data, nextOffset);
			nextOffset += 4;
			float bfV2 = BitConverter.ToSingle(data, nextOffset);
			nextOffset += 4;
			float bfU2 = BitConverter.ToSingle(data, nextOffset);
			nextOffset += 4;

			float bpV1 = BitConverter.ToSingle(data, nextOffset);
			nextOffset += 4;
			float bpU1 = BitConverter.ToSingle(data, nextOffset);
			nextOffset += 4;
			float bpV2 = BitConverter.ToSingle(data, nextOffset);
			nextOffset += 4;
			float bpU2 = BitConverter.ToSingle(data, nextOffset);
			nextOffset += 4;

			float bfzv = BitConverter.ToSingle(data, nextOffset);
			nextOffset += 4;
			float pfDV1 = BitConverter.ToSingle(data, nextOffset);
			nextOffset += 4;
			float pflow1 = BitConverter.ToSingle(data, nextOffset);
			nextOffset += 4;
			float pfDV2 = BitConverter.ToSingle(data, nextOffset);
			nextOffset += 4;
			float pflow2 = BitConverter.ToSingle(data, nextOffset);
			nextOffset += 4;

			// The wire order is V1, U1, V2, U2, but SignalCalibration takes both voltages first,
			// hence the reordered arguments; the range and quantum constants are fixed here, not
			// read from the device.
			return new SiteCalibration(new SignalCalibration(bfV1, bfV2, bfU1, bfU2, 2.4414064e-07f, 2.048f, -2.048f),
			                           new SignalCalibration(bpV1, bpV2, bpU1, bpU2, 2.4414064e-07f, 2.048f, -2.048f),
			                           new PipeFlowCalibration(bfzv, pfDV1, pflow1, pfDV2, pflow2, 0, 4.096f, 0.00012500763f), timestamp);
		}

		
		public float GetNebulizerEfficiency(int siteIndex)
		{
			// The reply must be exactly as long as its first byte says and tagged '*', which is
			// 0x2A, the same tag SetNebulizerEfficiency writes. A null or mismatched reply throws
			// InvalidOperationException rather than returning a value.
			byte[] results = ControlIn((int)Requests.GetNebulizerEfficiency, 0, siteIndex, 6);
			if (results == null || results.Length != results[0] || results[1] != '*')
			{
				throw new InvalidOperationException("Unexpected response from the TestFixture hardware.");
			}
			return BitConverter.ToSingle(results, 2);
		}

		public bool SetNebulizerEfficiency(int siteIndex, float efficiencymlPerMin)
		{
			byte[] nebEffBytes = BitConverter.GetBytes(efficiencymlPerMin);
			// Descriptor: length 6, tag 0x2A, then the rate as a float.
			byte[] contents = new byte[6] { 6, 0x2A, nebEffBytes[0], nebEffBytes[1], nebEffBytes[2], nebEffBytes[3] };
			return ControlOut((int)Requests.SetNebulizerEfficiency, 0, siteIndex, contents);
		}

		public void GetNebulizerSettings(int channel, out float volumeml, out float durationMins)
		{
			byte[] results = ControlIn((int)Requests.GetNebulizerSettings, 0, channel, NebulizerSettingsDescriptorLength);
			// Checks both the actual reply length and the length byte against 10, plus the tag '%'
			// (37).
			if( results == null || results.Length != NebulizerSettingsDescriptorLength || results[0] != NebulizerSettingsDescriptorLength || results[1] != '%')
			{
				throw new InvalidOperationException("Unexpected response from the TestFixture hardware.");
			}
			// Volume is at offset 2 and duration at offset 6, the same order SetNebulizerSettings
			// writes.
			volumeml = BitConverter.ToSingle(results, 2);
			durationMins = BitConverter.ToSingle(results, 6);
		}

		public bool SetNebulizerSettings(int channel, float volumeml, float durationMins)
		{
			byte[] volBytes = BitConverter.GetBytes(volumeml);
			byte[] minBytes = BitConverter.GetBytes(durationMins);
			byte[] contents = new byte[] { NebulizerSettingsDescriptorLength, 37, volBytes[0], volBytes[1], volBytes[2], volBytes[3], minBytes[0], minBytes[1], minBytes[2], minBytes[3] };
			return ControlOut((int)Requests.SetNebulizerSettings, 0, channel, contents);
		}

		public bool NebulizerStart(int siteIndex)
		{
			// NebulizerControl values: 0 off, 1 on, 2 start, each addressed to one site through
			// the index field.
			return ControlOut((int)Requests.NebulizerControl, 2, siteIndex);
		}

		public bool NebulizerOff(int siteIndex)
		{
			return ControlOut((int)Requests.NebulizerControl, 0, siteIndex);
		}

		public bool NebulizerOn(int siteIndex)
		{
			return ControlOut((int)Requests.NebulizerControl, 1, siteIndex);
		}

		public bool SetDisplayPage(int siteIndex, int page, string upperLine, string lowerLine)
		{
			// Each line is padded with spaces or cut to exactly 24 characters, so the payload is
			// always 24 UTF-16 code units (48 bytes) per line; a null line throws
			// NullReferenceException.
			string upper24 = upperLine.PadRight(24, ' ').Substring(0, 24);
			string lower24 = lowerLine.PadRight(24, ' ').Substring(0, 24);

			byte[] upperBytes = Encoding.Unicode.GetBytes(upper24);
			Debug.Assert(upperBytes.Length == 48);
			byte[] lowerBytes = Encoding.Unicode.GetBytes(lower24);
			Debug.Assert(lowerBytes.Length == 48);

			// 98-byte descriptor: length, tag 38, upper line at bytes 2..49, lower line at bytes
			// 50..97.
			byte[] contents = new byte[SetDisplayPageDescriptorLength];
			contents[0] = SetDisplayPageDescriptorLength;
			contents[1] = 38;
			Array.Copy(upperBytes, 0, contents, 2, upperBytes.Length);
			Array.Copy(lowerBytes, 0, contents, 2 + upperBytes.Length, lowerBytes.Length);

			// The page number travels in the value field and the site in the index.
			return ControlOut((int)Requests.SetDisplayPage, page, siteIndex, contents);
		}

		public bool SetPlayState(int siteIndex, bool enabled, bool state)
		{
			// Bit 0 is enabled and bit 1 is state, the same bits GetPlayState decodes. Example:
			// enabled with state false sends 1; both true sends 3.
			int value = 0;
			if (enabled) value++;
			if (state) value+=2;
			return ControlOut((int)Requests.SetPlayState, value, siteIndex);
		}

		public void GetPlayState(int siteIndex, out bool enabled, out bool state)
		{
			// Only the first byte of the reply is used.
			byte[] data = ControlIn((int)Requests.GetPlayState, 0, siteIndex, 1);
			enabled = (data[0] & 1) != 0;
			state = (data[0] & 2) != 0;
		}

		public bool BiasFlowOn (int siteIndex, float mlPerMin)
		{
			// Two separate requests: the rate is written first, and the flow is switched on only
			// if that write succeeded.
			if (!SetBiasFlowRate(siteIndex, mlPerMin))
				return false;
			return BiasFlowOn(siteIndex);
		}

		public bool SetBiasFlowRate (int siteIndex, float mlPerMin)
		{
			byte[] flowBytes = BitConverter.GetBytes(mlPerMin);
			// Descriptor: length 6, tag 39, then the rate float.
			byte[] contents = new byte[] {BiasFlowDescriptorLength, 39, flowBytes[0], flowBytes[1], flowBytes[2], flowBytes[3]};
			return ControlOut((int)Requests.SetBiasFlowSettings, 0, siteIndex, contents);
		}

		public float GetBiasFlowRate(int siteIndex)
		{
			byte[] data = ControlIn((int)Requests.GetBiasFlowSettings, 0, siteIndex, BiasFlowDescriptorLength);
			// Reads the float after the length and tag bytes without checking them.
			return BitConverter.ToSingle(data, 2);
		}

		public bool BiasFlowOn (int siteIndex)
		{
			// BiasFlowControl value 1 switches on and 0 switches off (see BiasFlowOff).
			return ControlOut((int)Requests.BiasFlowControl, 1, siteIndex);
		}

		public bool BiasFlowOff (int siteIndex)
		{
			return ControlOut((int)Requests.BiasFlowControl, 0, siteIndex);
		}

		public bool BiasFlowManualOpen(int siteIndex, float percent)
		{
			// Sent in tenths of a percent, truncated toward zero: 12.34 becomes 123.
			int duty = (int)(percent * 10);
			return ControlOut((int)Requests.BiasFlowManualOpen, duty, siteIndex);
		}

		public ValveState GetValveState()
		{
			// 40 bytes = length and tag 0x21 (2) + two bit-mask words (4) + eleven vv words (22) +
			// four pump words (8) + two period words (4).
			byte[] data = ControlIn((int)Requests.GetValveState, 0, 0, 40);
			if (data == null)
				return null;

			// Header check as in the other getters; a mismatch throws a general Exception.
			if (data[0] != data.Length || data[1] != 0x21)
				throw new Exception("Unexpected data returned from FinePointe NAM unit");

			using (MemoryStream stream = new MemoryStream(data))
			{
				using (BinaryReader reader = new BinaryReader(stream))
				{
					// skip 2 bytes
					reader.ReadBytes(2);

					// parse V
					bool[] v = new bool[10];
					// Bit i of the first little-endian word becomes v[i] for i = 0..9; a word of
					// 0x0005, for example, sets v[0] and v[2]. Bits 10 to 15 are ignored.
					ushort bit = 0x0001;
					UInt16 value = reader.ReadUInt16();
					for (int i = 0; i < v.Length; i++, bit <<= 1)
					{
						v[i] = (bit & value) != 0;
					}

					// parse 3wv
					bool[] v3w = new bool[11];
					// Same decoding, from the next word, for the eleven v3w entries.
					bit = 0x0001;
					value = reader.ReadUInt16();
					for (int i = 0; i < v3w.Length; i++, bit <<= 1)
					{
						v3w[i] = (bit & value) != 0;
					}

					// parse vv
					uint[] vv = new uint[11];
					for (int i = 0; i < vv.Length; i++)
					{
						// Each vv and pump entry is a 16-bit little-endian value widened to uint.
						vv[i] = reader.ReadUInt16();
					}

					// parse pump
					uint[] pump = new uint[4];
					for (int i = 0; i < pump.Length; i++)
					{
						pump[i] = reader.ReadUInt16();
					}

					// parse vvPeriod and pumpPeriod
					uint vvPeriod = reader.ReadUInt16();
					uint pumpPeriod = reader.ReadUInt16();

					return new ValveState(v, v3w, vv, pump, vvPeriod, pumpPeriod);
				}
			}
		}

		public bool SetValveState(ValveState state)
		{
			// Builds the same 40-byte layout GetValveState parses and sends it in one request.
			// Missing V or V3W bits become 0, missing VV or Pump words become 0xffff, and longer
			// arrays are cut to 10, 11, 11 and 4 entries.
			using (MemoryStream stream = new MemoryStream())
			{
				using (BinaryWriter writer = new BinaryWriter(stream))
				{
					writer.Write((byte) 40);
					writer.Write((byte) 0x21);

					// write v values and valves
					{
						ushort bit = 0x0001;
						ushort value = 0;
						for (int i=0; i<state.V.Length && i<10; i++, bit <<= 1)
						{
							if (state.V[i])
							{
								// Adding the bit works like OR here because each bit is added at
								// most once.
								value += bit;
							}
						}
						writer.Write(value);
					}

					// write 3wv values
					{
						ushort bit = 0x0001;
						ushort value = 0;
						for (int i=0; i<state.V3W.Length && i<11; i++, bit <<= 1)
						{
							if (state.V3W[i])
							{
								value += bit;
							}
						}
						writer.Write(value);
					}

					// write vv values
					for (int i=0; i<11; i++)
					{
						if (i < state.VV.Length)
						{
							// The uint is cast to ushort, so only its low 16 bits are sent.
							writer.Write((ushort) state.VV[i]);
						}
						else
						{
							writer.Write((ushort) 0xffff);
						}

					}

					// write pump values
					for (int i=0; i<4; i++)
					{
						if (i<state.Pump.Length)
						{
							writer.Write((ushort) state.Pump[i]);
						}
						else
						{
							writer.Write((ushort) 0xffff);
						}
					}

					// write vvPeriod and pumpPeriod
					writer.Write((ushort) state.VVPeriod);
					writer.Write((ushort) state.PumpPeriod);

					// Value and index are both 0; the payload alone carries the state.
					return ControlOut((int)Requests.SetValveState, 0, 0, stream.ToArray());
				}
			}
		}
		

		/// <summary>
		/// These enum numbers are host-side only. SetRegulatorSettings and GetRegulatorSettings
		/// translate them to device bytes, in which the flush modes are 7 to 10 rather than 4 to 7.
		/// </summary>
		public enum RegulatorMode
		{
			Unknown,
			Push = 1,			
			Pull = 2,	
			Off = 3,
			FlushSite1 = 4,
			FlushSite2 = 5,
			FlushSite3 = 6,
			FlushSite4 = 7,
		}

		/// <summary>
		/// Immutable pair of mode and target pressure, used both for sending and for reading back.
		/// </summary>
		public class RegulatorSettings
		{
			private float _targetPressure;
			private RegulatorMode _mode;

			public RegulatorSettings (RegulatorMode mode, float targetPressure)
			{
				_targetPressure = targetPressure;
				_mode = mode;
			}

			public RegulatorMode Mode { get { return _mode; } }

			public float TargetPressure { get { return _targetPressure; } }
		}

		/// <summary>
		/// Sets the settings for the reservoir pressure regulator.
		/// </summary>
		/// <param name="settings">A RegulatorSettings object describing the new settings to put the regulator into</param>
		public bool SetRegulatorSettings (RegulatorSettings settings)
		{
			byte[] pressureBytes = BitConverter.GetBytes(settings.TargetPressure);
			byte modeByte;
			// Unknown, or any undefined enum value, is sent as mode byte 0.
			switch (settings.Mode)
			{
				case RegulatorMode.Off:
					modeByte = 3;
					break;
				case RegulatorMode.Push:
					modeByte = 1;
					break;
				case RegulatorMode.Pull:
					modeByte = 2;
					break;
				case RegulatorMode.FlushSite1:
					modeByte = 7;
					break;
				case RegulatorMode.FlushSite2:
					modeByte = 8;
					break;
				case RegulatorMode.FlushSite3:
					modeByte = 9;
					break;
				case RegulatorMode.FlushSite4:
					modeByte = 10;
					break;
				default:
					modeByte = 0;
					break;
			}
			// Descriptor: length 7, tag 41 (0x29), pressure float, mode byte.
			byte[] messageBytes = new byte[] {RegulatorSettingsDescriptorLength, 41, pressureBytes[0], pressureBytes[1], pressureBytes[2], pressureBytes[3], modeByte};
			return ControlOut((int)Requests.SetRegulatorSettings, 0, 0, messageBytes);
		}

		public RegulatorSettings GetRegulatorSettings()
		{
			byte[] settings = ControlIn((int)Requests.GetRegulatorSettings, 0, 0, RegulatorSettingsDescriptorLength);
			if (settings == null)
				return null;
			// Only the two header bytes are checked against 7 and 0x29; the reply length itself is
			// not.
			if (settings[0] != RegulatorSettingsDescriptorLength || settings[1] != 0x29)
			{
				throw new InvalidOperationException("Unexpected result from TestFixture device.");
			}

			RegulatorMode mode;
			// Inverse of the mapping in SetRegulatorSettings; bytes 0, 4, 5, 6 and anything above
			// 10 come back as Unknown.
			switch (settings[6])
			{
				case 1:
					mode = RegulatorMode.Push;
					break;
				case 2:
					mode = RegulatorMode.Pull;
					break;
				case 3:
					mode = RegulatorMode.Off;
					break;
				case 7:
					mode = RegulatorMode.FlushSite1;
					break;
				case 8:
					mode = RegulatorMode.FlushSite2;
					break;
				case 9:
					mode = RegulatorMode.FlushSite3;
					break;
				case 10:
					mode = RegulatorMode.FlushSite4;
					break;
				default:
					mode = RegulatorMode.Unknown;
					break;
			}
			return new RegulatorSettings(mode, BitConverter.ToSingle(settings, 2));
		}








		public bool ManualControlAllOff ()
		{
			// RegulatorControl with value 0; ManualValves and the manual bias-flow calls use the
			// same request with other values.
			return ControlOut((int)Requests.RegulatorControl, 0, 0);
		}


		public bool ManualOverride(int arg)
		{
			// arg is passed through unchanged as the request value.
			return ControlOut((int)Requests.ManualOverride, arg, 0);
		}







		/// <summary>
		/// Issues up to three RegulatorControl requests in order (valve mode, leak valve, pump) and
		/// stops at the first failure, so earlier requests stay applied when false is returned. A
		/// null leakValve or pump leaves that part untouched.
		/// </summary>
		public bool ManualValves (ValveMode vMode, bool? leakValve, bool? pump)
		{
			// Mode values sent: Push 1, Pull 2, Charge 3, Hold 4, CloseV1 14; Unknown or any other
			// value sends nothing for the mode.
			switch (vMode)
			{
				case ValveMode.Charge:
					if (!ControlOut((int)Requests.RegulatorControl, 3, 0))
						return false;
					break;
				case ValveMode.Hold:
					if (!ControlOut((int)Requests.RegulatorControl, 4, 0))
						return false;
					break;
				case ValveMode.Pull:
					if (!ControlOut((int)Requests.RegulatorControl, 2, 0))
						return false;
					break;
				case ValveMode.Push:
					if (!ControlOut((int)Requests.RegulatorControl, 1, 0))
						return false;
					break;
				case ValveMode.CloseV1:
					if (!ControlOut((int)Requests.RegulatorControl, 14, 0))
						return false;
					break;
			}
			// Leak valve: true sends 5, false sends 6.
			if (leakValve.HasValue)
			{
				if (leakValve.Value)
				{
					if (!ControlOut((int)Requests.RegulatorControl, 5, 0))
						return false;
				}
				else
				{
					if (!ControlOut((int)Requests.RegulatorControl, 6, 0))
						return false;
				}
			}
			// Pump: true sends 7, false sends 8.
			if (pump.HasValue)
			{
				if (pump.Value)
				{
					if (!ControlOut((int)Requests.RegulatorControl, 7, 0))
						return false;
				}
				else
				{
					if (!ControlOut((int)Requests.RegulatorControl, 8, 0))
						return false;
				}
			}
			return true;
		}

		public bool ManualBiasFlowOff ()
		{
			return ControlOut((int)Requests.RegulatorControl, 13, 0);
		}

		public bool ManualBiasFlow (int bfChannel)
		{
			// The channel is offset by 9: channel 0 sends 9 and channel 3 sends 12, just below the
			// 13 that ManualBiasFlowOff uses. There is no range check.
			return ControlOut((int)Requests.RegulatorControl, bfChannel + 9, 0);
		}

		public bool SetGasSelect (int gasIndex)
		{
			return ControlOut((int)Requests.GasSelect, gasIndex, 0);
		}

		public int GetGasSelect()
		{
			byte[] data = ControlIn((int)Requests.GetGasSelect, 0, 0, 1);
			// -1 is returned when the read fails or the reply is not exactly one byte.
			if (data != null && data.Length == 1)
				return data[0];
			return -1;
		}



		public bool IsSiteConnected(int siteIndex)
		{
			// One-byte reply in which any nonzero value means connected.
			return ControlIn((int)Requests.GetChamberInformation, 0, siteIndex, 1)[0] != 0;
		}

        public SystemInformation GetSystemInformation()
        {
			// The 6-byte reply is handed to SystemInformation without its length or tag bytes
			// being checked.
			byte[] data = ControlIn((int)Requests.GetSystemInformation, 0, 0, 6);
			if (data == null)
				return null;
			return new SystemInformation(data);
        }

		public bool SetSystemInformation(int siteCapacity, int speciesCode, TimeSpan boxFlowSamplePeriod, TimeSpan bloodPressureSamplePeriod)
		{
			SystemInformation info = new SystemInformation(siteCapacity, speciesCode, boxFlowSamplePeriod, bloodPressureSamplePeriod);
			// SystemInformation.GetBytes serializes the values into a 6-byte descriptor tagged
			// 0x28.
			return ControlOut((int)Requests.SetSystemInformation, 0, 0, info.GetBytes());
		}




		public bool SetChargeDuty(double percent)
		{
			// Tenths of a percent, truncated to UInt16: 45.67 becomes 456. Index 0xffff is sent
			// when no pump is given; the other overload sends the pump number.
			UInt16 duty = (UInt16)(percent * 10);
			return ControlOut(0x4033, duty, 0xffff);
		}

		public bool SetChargeDuty(int pump, double percent)
		{
			UInt16 duty = (UInt16)(percent * 10);
			return ControlOut(0x4033, duty, pump);
		}

		public double GetChargeDuty()
		{
			// Read back in tenths of a percent, so a raw 456 becomes 45.6. A reply of any length
			// other than 2 throws.
			byte[] result = ControlIn(0xc033, 0, 0, 2);
			if (result.Length != 2)
				throw new Exception("Unexpected response from TestFixture unit.");
			double duty = BitConverter.ToUInt16(result, 0) / 10.0;
			return duty;
		}
		public bool SetPWMDuty(int channel, double percent)
		{
			// Same tenths-of-a-percent scaling, with the channel in the index field.
			UInt16 duty = (UInt16)(percent * 10);
			return ControlOut(0x4445, duty, channel);
		}

		public bool SetValves (int valves)
		{
			// The valves value goes in the index field, with value 0.
			return ControlOut(0x4446, 0, valves);
		}


		/// <summary>
		/// Selects what GetDiagnostic queries; for the two read cases the number matches the index
		/// sent.
		/// </summary>
		public enum Diagnostic
		{
			QueueSize = 0,
			NackIn = 1,
			NackOut = 2,
		}

		/// <summary>
		/// null means the read failed or, for QueueSize, the reply was not exactly one byte.
		/// </summary>
		public byte? GetDiagnostic (Diagnostic value)
		{
			byte[] buffer;
			switch (value)
			{
				case Diagnostic.QueueSize:
					buffer = ControlIn(0xc09a, 0, 0, 1);
					if (buffer == null)
						return null;
					if (buffer.Length != 1)
					{
						// The parameterless Win32Exception picks up the last Win32 error, and its
						// text is logged.
						System.Diagnostics.Debug.WriteLine(String.Format("Last Error: {0}", new Win32Exception().Message));
						return null;
					}
					return buffer[0];
				case Diagnostic.NackIn:
					buffer = ControlIn(0xc09a, 0, 1, 1);
					if (buffer == null)
						return null;
					return buffer[0];
				case Diagnostic.NackOut:
					// Sends a fixed six-byte payload; success returns 1 and failure returns null.
					if (ControlOut(0x409a, 0, 1, new byte[] { 0x49, 0x03, 0x02, 0x06, 0x02, 0x04 }))
						return 1;
					return null;
			}
			return null;
		}


		// Vendor Requests
        private enum Requests : ushort
        {
            /// <summary>
            /// Request codes passed to ControlOut and ControlIn; each Get code that has a Set
            /// partner differs from it only in the high byte.
            /// </summary>
            SetSyncIDRequest = 0x4099,
            GetCalibratorInformation = 0xc020,
            SetCalibratorInformation = 0x4020,
            GetCalibrationStatus = 0xc022,
            SetVoltageMode = 0x4024,
            GetVoltageMode = 0xc024,
            SignalCalibrationControl = 0x4025,
            EndSignalCalibration = 0x4027,
            GetSignalCalibration = 0xc423,
            SetTnHStream = 0x4028,
            SetRegulatorStream = 0x4029,
            GetNebulizerEfficiency = 0xc431,
            SetNebulizerEfficiency = 0x4431, 
            GetNebulizerSettings = 0xc430,
            SetNebulizerSettings = 0x4430,
            NebulizerControl = 0x4432,
            SetDisplayPage = 0x4440,
            GetPlayState = 0xc441,
            SetPlayState = 0x4441,
            GetBiasFlowSettings = 0xc442,
            SetBiasFlowSettings = 0x4442,
            BiasFlowControl = 0x4443,
            BiasFlowManualOpen = 0x4444,
            GetRegulatorSettings = 0xc042,
            SetRegulatorSettings = 0x4042,
            RegulatorControl = 0x4043,
            GasSelect = 0x4045,
            GetGasSelect = 0xc045,
            GetChamberInformation = 0xc444,
            GetSystemInformation = 0xc044,
            SetSystemInformation = 0x4044,
            GetValveState = 0xc030,
            SetValveState = 0x4030,
            ManualOverride = 0x4050,
		}

		/// <summary>
		/// Called on the service pass twice per sync attempt; its readings end up in Synchronize
		/// messages.
		/// </summary>
		public delegate DateTime SychronizationTimeSource ();

		public enum TnHStream
		{
			Corrected = 0,
			Uncorrected = 1,
			Zero = 2,
		}

		/// <summary>
		/// Host-side choice for ManualValves; these numbers are not the values sent (CloseV1, for
		/// example, sends 14).
		/// </summary>
		public enum ValveMode
		{
			Unknown,
			Push = 1,
			Pull = 2,
			Charge = 3,
			Hold = 4,
			CloseV1 = 5,
		}

		#region Stream Messages
		/// <summary>
		/// Base of the parsed device records and of the host-generated DataLost, Synchronize and
		/// SequenceError messages; each device record is 18 bytes.
		/// </summary>
		public abstract class StreamMessage
		{
			public const int ByteSize = 18;

			protected StreamMessage()
			{
			}

			/// <summary>
			/// Per-site bit flags, carried as a 16-bit word in each Status record.
			/// </summary>
			[Flags]
			public enum SiteStatus
			{
				BiasFlowEnabled = 0x0001,
				BiasFlowError = 0x0002,
				NebulizerOn = 0x0004,
				NebulizerError = 0x0008,
				NebulizerConnected = 0x0010,
				BoxFlowConnected = 0x0020,
				BPConnected = 0x0040,
				BiopotentialConnected = 0x0080,
				TempHumidityConnected = 0x0100,
				ChamberConnected = 0x0200,
				PlayEnabled = 0x0400,
				PlayState = 0x0800,
			}

			public class Status  : StreamMessage
			{
				public const byte MessageType = 0x02;

				private SiteStatus[] _status;
				private float _pbarometric;

				/// <summary>
				/// Layout: type byte, one further byte skipped, four 16-bit site words, then
				/// barometric pressure as a float at record offset 10, using 14 of the 18 bytes.
				/// </summary>
				public Status(byte[] bufferData, int offset)
				{
					offset += 2;
					_status = new SiteStatus[MaximumSites];
					for (int i=0; i<_status.Length; i++)
					{
						_status[i] = (SiteStatus)BitConverter.ToInt16(bufferData, offset);
						offset += 2;
					}
					_pbarometric = BitConverter.ToSingle(bufferData, offset);
				}

				public Status (SiteStatus[] status, float pbarometric)
				{
					// Keeps the caller's array rather than copying it.
					_status = status;
					_pbarometric = pbarometric;
				}

				public SiteStatus[] Sites { get { return _status; } }

				public float BarometricPressure { get { return _pbarometric; } }
			}


			public class Regulator : StreamMessage
			{
				public const byte MessageType = 0x05;

				private float _reservoirPressure;
				private ushort _pumpDuty;
				private ushort _leakDuty;
				private short _pumpError;
				private short _leakError;

				/// <summary>
				/// After the type byte: reservoir pressure float, pump duty, pump error, leak duty,
				/// leak error. Pump error comes before leak duty, 13 bytes in all.
				/// </summary>
				public Regulator(byte[] data, int offset)
				{
					offset++;
					_reservoirPressure = BitConverter.ToSingle(data, offset);
					offset += 4;
					_pumpDuty = BitConverter.ToUInt16(data, offset);
					offset += 2;
					_pumpError = BitConverter.ToInt16(data, offset);
					offset += 2;
					_leakDuty = BitConverter.ToUInt16(data, offset);
					offset += 2;
					_leakError = BitConverter.ToInt16(data, offset);
				}

				public float ReservoirPressure { get { return _reservoirPressure; } }
				public ushort PumpDuty { get { return _pumpDuty; } }
				public short PumpError { get { return _pumpError; } }
				public ushort LeakDuty { get { return _leakDuty; } }
				public short LeakError { get { return _leakError; } }
			}


			public class BiasFlow : StreamMessage
			{
				public const byte MessageType = 0x04;

				private float[] _biasFlow;

				/// <summary>
				/// Type byte, then one float per site, 17 bytes in all.
				/// </summary>
				public BiasFlow(byte[] data, int offset)
				{
					offset++;
					_biasFlow = new float[4];
					_biasFlow[0] = BitConverter.ToSingle(data, offset);
					offset += 4;
					_biasFlow[1] = BitConverter.ToSingle(data, offset);
					offset += 4;
					_biasFlow[2] = BitConverter.ToSingle(data, offset);
					offset += 4;
					_biasFlow[3] = BitConverter.ToSingle(data, offset);
				}

				public BiasFlow(float[] biasFlow)
				{
					_biasFlow = biasFlow;
				}

				public float[] Sites { get { return _biasFlow; } }

				/// <summary>
				/// Replaces the per-site values held by this message with the given array
				/// reference.
				/// </summary>
				public void ChangeSignals(float[] biasFlow)
				{
					_biasFlow = biasFlow;
				}
			}

			public class BiasFlowRegulator : StreamMessage
			{
				public const byte MessageType = 0x06;

				private ushort[] _duty;
				private short[] _error;

				/// <summary>
				/// Four duty/error pairs interleaved after the type byte (duty[0], error[0],
				/// duty[1], ...), 17 bytes in all.
				/// </summary>
				public BiasFlowRegulator(byte[] data, int offset)
				{
					offset++;
					_duty = new ushort[4];
					_error = new short[4];
					for (int i = 0; i < 4; i++)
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

				public ushort[] Duties { get { return _duty; } }

				public short[] Errors { get { return _error; } }

				public void ChangeData(ushort[] duty, short[] error)
				{
					_duty = duty;
					_error = error;
				}
			}

			public class Temperature : StreamMessage
			{
				/// <summary>
				/// Type byte 0 selects this record in OnServiceDriver's switch.
				/// </summary>
				public const byte MessageType = 0;

				private float[] _temperature;

				/// <summary>
				/// Same layout as BiasFlow: type byte, then four floats.
				/// </summary>
				public Temperature(byte[] data, int offset)
				{
					offset++;
					_temperature = new float[4];
					_temperature[0] = BitConverter.ToSingle(data, offset);
					offset += 4;
					_temperature[1] = BitConverter.ToSingle(data, offset);
					offset += 4;
					_temperature[2] = BitConverter.ToSingle(data, offset);
					offset += 4;
					_temperature[3] = BitConverter.ToSingle(data, offset);
				}

				public Temperature(float[] temperature)
				{
					_temperature = temperature;
				}

				public float[] Sites { get { return _temperature; } }

				public void ChangeSignals(float[] temperature)
				{
					_temperature = temperature;
				}
			}

			public class Humidity : StreamMessage
			{
				public const byte MessageType = 0x01;

				private float[] _humidity;

				/// <summary>
				/// Same layout as Temperature.
				/// </summary>
				public Humidity(byte[] data, int offset)
				{
					offset++;
					_humidity = new float[4];
					_humidity[0] = BitConverter.ToSingle(data, offset);
					offset += 4;
					_humidity[1] = BitConverter.ToSingle(data, offset);
					offset += 4;
					_humidity[2] = BitConverter.ToSingle(data, offset);
					offset += 4;
					_humidity[3] = BitConverter.ToSingle(data, offset);
				}

				public Humidity(float[] humidity)
				{
					_humidity = humidity;
				}

				public float[] Sites { get { return _humidity; } }

				public void ChangeSignals(float[] humidity)
				{
					_humidity = humidity;
				}
			}

			public class BoxFlow : StreamMessage
			{
				private byte _sequence;
				private byte _syncId;
				private float[] _boxFlow;
				public static bool IsMessageType(byte firstByte)
				{
					// Top three bits 001 mark a BoxFlow record, so any first byte from 0x20 to
					// 0x3F matches; the low five bits are the sequence number.
					return (firstByte & 0xE0u) == 0x20;
				}

				public BoxFlow(float[] boxFlow)
				{
					_boxFlow = boxFlow;
					_sequence = 0;
					_syncId = 0;
				}

				public BoxFlow(byte[] bufferData, int offset)
				{
					// Layout: type/sequence byte, sync ID byte, then four site floats, exactly 18
					// bytes. The assertion only runs in debug builds.
					Debug.Assert(bufferData.Length >= ByteSize + offset);
					_boxFlow = new float[MaximumSites];
					_sequence = (byte)(bufferData[offset++] & 0x1fu);
					_syncId = bufferData[offset++];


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
					get { return _boxFlow; }
				}

				public byte Sequence
				{
					get { return _sequence; }
				}

				public byte SyncID
				{
					get { return _syncId; }
				}

				public void ChangeSignals(float[] boxflow)
				{
					_boxFlow = boxflow;
				}
			}

			public class Bp : StreamMessage
			{
				private float[] _bloodPressure;
				private byte _sequence;
				private byte _syncId;



				public static bool IsMessageType(byte firstByte)
				{
					// Top three bits 010 mark a Bp record, so first bytes 0x40 to 0x5F match.
					return (firstByte & 0xE0u) == 0x40;
				}

				public Bp(float[] bloodPressure)
				{
					_bloodPressure = bloodPressure;
					_sequence = 0;
					_syncId = 0;
				}

				public Bp(byte[] bufferData, int offset)
				{
					// Same 18-byte layout as BoxFlow.
					Debug.Assert(bufferData.Length >= ByteSize + offset);
					_bloodPressure = new float[MaximumSites];
					_sequence = (byte)(bufferData[offset++] & 0x1fu);
					_syncId = bufferData[offset++];
					for (int i = 0; i < MaximumSites; i++)
					{
						_bloodPressure[i] = BitConverter.ToSingle(bufferData, offset);
						offset += 4;
					}
				}

				public Bp(byte[] bufferData) :
					this(bufferData, 0)
				{
				}

				public float[] Sites
				{
					get { return _bloodPressure; }
				}

				public byte Sequence
				{
					get { return _sequence; }
				}

				public byte SyncID
				{
					get { return _syncId; }
				}

				public void ChangeSignals(float[] bloodPressure)
				{
					_bloodPressure = bloodPressure;
				}

			}


			/// <summary>
			/// Created by the driver both for losses the device reports and for host queue
			/// overflow; MessageType is the device's code.
			/// </summary>
			public class DataLost : StreamMessage
			{
				public const byte MessageType = 0x03;

				private string _message;
				private Exception _exception;

				public DataLost(string message, Exception e)
				{
					_message = message;
					_exception = e;
				}

				public string Message
				{
					get { return _message; }
				}

				public Exception Exception
				{
					get { return _exception; }
				}
			}



			/// <summary>
			/// Host-generated marker, queued when a sent sync ID comes back in a stream record;
			/// Time is the clock reading taken right after that ID was sent.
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
					get { return _time; }
				}
			}


			/// <summary>
			/// Marker queued when a BoxFlow or Bp sequence number broke the expected run; it
			/// carries no data.
			/// </summary>
			public class SequenceError : StreamMessage
			{
			}

			public class MassFlow : StreamMessage
			{
				public const byte MessageType = 0x07;

				private float _massFlow;

				public MassFlow(byte[] data, int offset)
				{
					// Type byte, then one float.
					offset++;
					_massFlow = BitConverter.ToSingle(data, offset);
				}

				public MassFlow(float massFlow)
				{
					_massFlow = massFlow;
				}

				public float Value { get { return _massFlow; } }
			}



		}
		#endregion

		#region CalibrationStatus

		/// <summary>
		/// Result of GetCalibrationStatus: state, resolved status and detail strings, and the raw
		/// percent byte as sent (0 to 255).
		/// </summary>
		public class CalibrationStatus
		{
			public enum CalibrationState
			{
				WaitingToBegin,
				Running,
				Complete,
				Failed,
				Cancelled,
			}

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
				get { return _state; }
			}

			public string Status
			{
				get { return _status; }
			}

			public string Detail
			{
				get { return _detail; }
			}

			public int PercentComplete
			{
				get { return _percentComplete; }
			}
		}
		#endregion

		#region PipeFlowCalibration

		/// <summary>
		/// Two-point bias-flow calibration. It models delta voltage as a*flow^2 + b*flow through
		/// the origin and inverts that model to turn voltages into flow.
		/// </summary>
		public class PipeFlowCalibration
		{
			public class Pair
			{
				private float _deltaVoltage;
				private float _flow;

				public Pair(float deltaVoltage, float flow)
				{
					_deltaVoltage = deltaVoltage;
					_flow = flow;
				}

				public float DeltaVoltage { get { return _deltaVoltage; } }
				public float Flow { get { return _flow; } }
			}

			private float _zeroPressureVoltage;
			private Pair[] _samples;
			private float _maximumVoltage;
			private float _minimumVoltage;
			private float _quantumVoltage;

			private double _a;
			private double _b;

			public PipeFlowCalibration(float zeroPressureVoltage,
			                           float deltaVoltage1,
			                           float flow1,
			                           float deltaVoltage2,
			                           float flow2,
			                           float minVoltage,
			                           float maxVoltage,
			                           float quantVoltage)
			{
				_zeroPressureVoltage = zeroPressureVoltage;
				_samples = new Pair[] { new Pair(deltaVoltage1, flow1), new Pair(deltaVoltage2, flow2) };
				_maximumVoltage = maxVoltage;
				_minimumVoltage = minVoltage;
				_quantumVoltage = quantVoltage;
				ComputeCoefficients();
			}

			public float ZeroPressureVoltage { get { return _zeroPressureVoltage; } }
			public Pair[] Samples { get { return _samples; } }
			public float MaximumVoltage { get { return _maximumVoltage; } }
			public float MinimumVoltage { get { return _minimumVoltage; } }
			public float QuantumVoltage { get { return _quantumVoltage; } }

			private void ComputeCoefficients()
			{
				// Solves dV = a*f^2 + b*f for both samples. Example: samples (flow 1, dV 3) and
				// (flow 2, dV 8) give denom = 1*1*2 - 2*2*1 = -2, a = (3*2 - 1*8)/-2 = 1 and b =
				// (1*1*8 - 2*2*3)/-2 = 2. If the flows are equal or either is 0, denom is 0 and
				// the divisions give infinity or NaN.
				float denom = Samples[0].Flow * Samples[0].Flow * Samples[1].Flow - Samples[1].Flow * Samples[1].Flow * Samples[0].Flow;

				_a = (Samples[0].DeltaVoltage * Samples[1].Flow - Samples[0].Flow * Samples[1].DeltaVoltage)/denom;

				_b = (Samples[0].Flow * Samples[0].Flow * Samples[1].DeltaVoltage - Samples[1].Flow * Samples[1].Flow * Samples[0].DeltaVoltage)/denom;
			}

			public double VoltageToFlow(double voltage)
			{
				// The zero-pressure voltage is subtracted first, so a reading equal to
				// ZeroPressureVoltage maps to flow 0.
				return DeltaVoltageToFlow(voltage - ZeroPressureVoltage);
			}

			public double DeltaVoltageToFlow(double deltaVoltage)
			{
				// Picks, by the signs of a and b, the quadratic root that is 0 at delta 0; when a
				// is negative the test on the delta's sign flips. With a = 1 and b = 2, delta 3
				// gives (-2 + sqrt(4 + 12))/2 = 1 and delta -3 gives (-2 + sqrt(16))/-2 = -1. An a
				// of exactly 0 divides by zero.
				if (_a >= 0 && _b >= 0)
				{
					if (deltaVoltage < 0)
					{
						return (-_b + Math.Sqrt(_b * _b - 4 * _a * deltaVoltage)) / (-2 * _a);
					}
					else
					{
						return (-_b + Math.Sqrt(_b * _b + 4 * _a * deltaVoltage)) / (2 * _a);
					}
				}
				else if (_a >= 0 && _b < 0)
				{
					if (deltaVoltage < 0)
					{
						return (-_b - Math.Sqrt(_b*_b - 4*_a*deltaVoltage)) / (-2*_a);
					}
					else
					{
						return (-_b - Math.Sqrt(_b * _b + 4 * _a * deltaVoltage)) / (2 * _a);
					}
				}
				else if (_a < 0 && _b >= 0)
				{
					if (deltaVoltage > 0)
					{
						return (-_b + Math.Sqrt(_b * _b - 4 * _a * deltaVoltage)) / (-2 * _a);
					}
					else
					{
						return (-_b + Math.Sqrt(_b * _b + 4 * _a * deltaVoltage)) / (2 * _a);
					}
				}
				else
				{
					if (deltaVoltage > 0)
					{
						return (-_b - Math.Sqrt(_b * _b - 4 * _a * deltaVoltage)) / (-2 * _a);
					}
					else
					{
						return (-_b - Math.Sqrt(_b * _b + 4 * _a * deltaVoltage)) / (2 * _a);
					}
				}
			}
		}
		#endregion

		#region SignalCalibration

		/// <summary>
		/// Stores two voltage/unit points with the voltage range and quantum passed in; this class
		/// performs no conversion.
		/// </summary>
		public class SignalCalibration
		{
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

			private Pair[] _samples;
			private float _quantumVoltage;
			private float _maximumVoltage;
			private float _minimumVoltage;

			public SignalCalibration(float v1, float v2, float u1, float u2, float quantumVoltage, float maximumVoltage, float minimumVoltage)
			{
				_samples = new Pair[] { new Pair(v1, u1), new Pair(v2, u2) };
				_minimumVoltage = minimumVoltage;
				_maximumVoltage = maximumVoltage;
				_quantumVoltage = quantumVoltage;
			}

			public Pair[] Samples { get { return _samples; } }
			public float QuantumVoltage { get { return _quantumVoltage; } }
			public float MaximumVoltage { get { return _maximumVoltage; } }
			public float MinimumVoltage { get { return _minimumVoltage; } }
		}
		#endregion

		#region SiteCalibration
		/// <summary>
		/// Groups the three calibrations and the date that GetCalibration reads back.
		/// </summary>
		public class SiteCalibration
		{
			private SignalCalibration _boxFlow;
			private SignalCalibration _bloodPressure;
			private PipeFlowCalibration _biasFlow;
			private DateTime _calibrationDate;

			public SiteCalibration(SignalCalibration boxFlow,
			                       SignalCalibration bloodPressure,
			                       PipeFlowCalibration biasFlow,
			                       DateTime calDate)
			{
				_boxFlow = boxFlow;
				_bloodPressure = bloodPressure;
				_biasFlow = biasFlow;
				_calibrationDate = calDate;
			}

			public SignalCalibration BoxFlow { get { return _boxFlow; } }

			public SignalCalibration BloodPressure { get { return _bloodPressure; } }

			public PipeFlowCalibration BiasFlow { get { return _biasFlow; } }

			public DateTime CalibrationDate { get { return _calibrationDate; } }
		}
		#endregion

		#region Sub-classes

		#region Class ValveState

		/// <summary>
		/// Valve and pump state, either parsed or to be sent. Arrays are kept by reference and may
		/// differ in length from the wire layout, which SetValveState pads or truncates.
		/// </summary>
		public class ValveState
		{
			private bool[] v;
			private bool[] v3w;
			private uint[] vv;
			private uint[] pump;
			private uint vvPeriod;
			private uint pumpPeriod;

			public ValveState(bool[] v, bool[] v3w, uint[] vv, uint[] pump, uint vvPeriod, uint pumpPeriod)
			{
				this.v = v;
				this.v3w = v3w;
				this.vv = vv;
				this.pump = pump;
				this.vvPeriod = vvPeriod;
				this.pumpPeriod = pumpPeriod;
			}

			public bool[] V
			{
				get { return this.v; }
			}

			public bool[] V3W
			{
				get { return this.v3w; }
			}

			public uint[] VV
			{
				get { return vv; }
			}

			public uint[] Pump
			{
				get { return this.pump; }
			}

			public uint VVPeriod
			{
				get { return vvPeriod; }
			}

			public uint PumpPeriod
			{
				get { return pumpPeriod; }
			}
		}
		#endregion

		#region class System Info

		/// <summary>
		/// Four one-byte settings, exchanged as a 6-byte descriptor.
		/// </summary>
		public class SystemInformation
		{
			private int _siteCapacity;
			private int _speciesCode;
			private TimeSpan _boxFlowSamplePeriod;
			private TimeSpan _bpBiopotentialSamplePeriod;

			internal const int ByteLength = 6; //includes length and report id bytes in first and second positions.

			internal SystemInformation(byte[] data)
			{
				// Reads bytes 2 to 5 after the length and tag, so the two periods are whole
				// milliseconds from 0 to 255.
				_siteCapacity = data[2];
				_speciesCode = data[3];
				_boxFlowSamplePeriod = TimeSpan.FromMilliseconds(data[4]);
				_bpBiopotentialSamplePeriod = TimeSpan.FromMilliseconds(data[5]);
			}

			public SystemInformation(int siteCapacity, int speciesCode, TimeSpan boxFlowSamplePeriod, TimeSpan bloodPressureSamplePeriod)
			{
				_speciesCode = speciesCode;
				_siteCapacity = siteCapacity;
				_boxFlowSamplePeriod = boxFlowSamplePeriod;
				_bpBiopotentialSamplePeriod = bloodPressureSamplePeriod;
			}

			public int SiteCapacity { get { return _siteCapacity; } }
			public int SpeciesCode { get { return _speciesCode; } }
			public TimeSpan BoxFlowSamplePeriod { get { return _boxFlowSamplePeriod; } }
			public TimeSpan BPBiopotentialSamplePeriod { get { return _bpBiopotentialSamplePeriod; } }

			internal byte[] GetBytes()
			{
				// Each field is cast to a byte, so only values 0 to 255 are sent unchanged, and
				// the periods lose any fractional millisecond: 2.7 ms is sent as 2.
				return new byte[] { 6, 0x28, (byte)_siteCapacity, (byte)_speciesCode, (byte)_boxFlowSamplePeriod.TotalMilliseconds, (byte)_bpBiopotentialSamplePeriod.TotalMilliseconds };
			}
		}
		#endregion

		#endregion

	}
}
