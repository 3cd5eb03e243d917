using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.ComponentModel;

namespace Melvilor.Station.Driver
{
	/// <summary>
	///   Interface driver for FlowSense device embedded in <see cref="Instrument">instruments</see>.
	///   <para>Thread Safety: As an interface class, instances of the <c>SOMTestDriver</c> class are thread safe.  
	///     However, for any objects returned from this interface to be thread safe, they must be made thread-safe
	///     by the using code.</para>
	/// </summary>
	public class SOMTestDriver : WinUsbDevice
	{
		/// <summary>
		///   Description of the FlowSense driver to be returend by the device manager. 
		/// </summary>
		public static readonly WindowsDevice.DeviceType DeviceDescription = new WindowsDevice.DeviceType("ca24c467-6f4b-413f-a6d6-bd67389eb4b2",
			"000F", "SOM Test Device", typeof(SOMTestDriver));

		/// <summary>
		///   Maximum number of flow channels supported by the FlowSense device family.
		///   Configured units must contain exactly this number of channels.
		/// </summary>
		public const int MaximumChannels = 4;

		/// <summary>
		///   Device manager commands understood by the FlowSense device family.
		/// </summary>
		private enum Requests : ushort
		{
			/// <summary>
			///   Set the current sync-time identifier.
			///   Zero is used to suspend sync-time processing.
			///   Value is ignored.
			///   Index:  Sync-time identifier to use next
			/// </summary>
			SetSyncID = 0x4099,

			/// <summary>
			///   Return the current calibrator characteristics provided by
			///   the instrument owner as date entered.  The calibrator
			///   information is a 10 byte packet consisting of
			///   the following (in order):
			///     1 byte - length[10]
			///     1 byte -	ID[163]
			///     4 byte - float, volume in mL
			///     4 byte -	float, pressure in cmH2O
			/// Index:  0
			/// Value:	0
			/// </summary>
			GetCalibratorInformation = 0xC0A0,

			/// <summary>
			///   Set the current calibrator characteristics.   The data format
			///   matches <see cref="Requests.GetCalibratorInformation" />
			///   Value:  0 (unused)
			///   Index:  0 (unused)
			/// </summary>
			SetCalibratorInformation = 0x40A0,

			/// <summary>
			///   Read the current calibration status as a 6 byte packet:
			///     1 byte - length[6]
			///     1 byte - ID[162]
			///     1 byte - calibration state (1 running, 2 complete, 4 failed, 5 cancelled, otherwise waiting to begin)
			///     1 byte - string descriptor index of the status text (0 if none)
			///     1 byte - string descriptor index of the detail text (0 if none)
			///     1 byte - percent complete
			///   Index:	0
			///   Value:	0
			/// </summary>
			GetFlowCalibratorStatus = 0xC0A2,

			/// <summary>
			///   Set the mode in which the calibrator is to be left.
			///     bit 0 set - flow signal held at zero voltage (for use in null tests)
			///     bit 1 set - pressure signal held at zero voltage (for use in null tests)
			///     otherwise the live data signal is used (normal operation)
			/// </summary>
			SetVoltageMode = 0x40A4,

			/// <summary>
			///   Return the current voltage mode.   The data format is
			///   the same as for SetVoltageMode.
			///   Value:  0 (unused)
			///   Index:  0 (unused)
			/// </summary>
			GetVoltageMode = 0xC0A4,

			/// <summary>
			///   Start a calibration cycle on the internal calibrator.
			///   The current calibration, if any will be terminated
			///   without reporting a a result.
			///   Value:  <c>true</c> to start a new calibration cycle
			///           <c>false</c> to abort current calibration without reporting a result and stop calibrator.
			///   Index:  0 (unused)
			/// </summary>
			SetFlowCalibrator = 0x40A5,

			/// <summary>
			///   Save the completed calibration.  The data packet holds the length[10],
			///   ID[167] and the 8 byte calibration date from DateTime.ToBinary().
			/// </summary>
			SaveCalibration = 0x40A7,

			/// <summary>
			///   Return a descriptor of the signal calibration.  The format of the
			///   descriptor is a 150 byte packet consisting of the following:
			///		1	byte		length[150]
			///		1	byte		ID[19]
			///		8	bytes	date as 64 bit integer from DateTime.ToBinary() in .NET library
			///   followed, for each of the 4 flow channels and then the pressure signal, by:
			///		4	byte		float, zero voltage
			///		4	byte		float, zero in metric units
			///		4	byte		float, full scale voltage
			///		4	byte		float, full scale in metric units
			///		4	byte		float, maximum voltage
			///		4	byte		float, minimum voltage
			///		4	byte		float, quantum voltage
			/// Value:  0
			/// Index:  0 - normal data , 1 - interim (i.e. not yet calibrated) data
			/// </summary>
			GetSignalCalibration = 0xC413,

			/// <summary>
			///   Just as for FinePointe, re-initialize the
			///   system to cause the unit to reset and re-determine
			///   it's current inventory.   This should be the last
			///   operation performed after issuing the flash request
			///   from the host.
			/// </summary>
			SystemInitialize = 0x4021,
		}


		/// <summary>
		///   Callback delegate to the driver to synchronize the instrument to the host time
		///   at the time of the request for service of the sychronization packet.
		/// </summary>
		public delegate DateTime SychronizationTimeSource();

		#region Private declarations
		private object pipeSyncRoot = new object();
		private AsyncReadWinUsbPipe pipe = null;

		private DateTime timeSent;					// time the sync packet was sent
		private int nextLoopBackTest;				// time next loopback test should be done

		private byte currentSyncID = 0;				// current sync packet under test (0 if none), matched by ID
		private byte nextSyncID = 10;				// next sync packet to send

		private byte nextSequenceNumber;			// next data packet to expect for continuity
		private SychronizationTimeSource syncTimeSource;// object used to synchronize the instrument

		private List<StreamMessage> messageQueue = new List<StreamMessage>();
		private object messageQueueSyncRoot = new object();

		private const int CalibratorInformationDescriptorLength = 10;
		private AsyncReadWinUsbPipe.Block[] streamBlocks = null;
		private const int CalibrationDescriptorSize = 150;

		private static readonly TimeSpan SynchronizationTolerance = new TimeSpan(10000);		// 1 ms
		#endregion

		#region API
		/// <summary>
		///   Initializes a new instance of the <see cref="SOMTestDriver"/> class.
		/// </summary>
		/// <param name="path">The device path or file name.</param>
		/// <param name="deviceInstanceId">The device instance Id.</param>
		/// <param name="typeClass">The type class of the derived driver class.</param>
		public SOMTestDriver(string path, string deviceInstanceId, Guid typeClass)
			: base(path, deviceInstanceId, typeClass, 1024)
		{
			// Only the FlowSense class identifier is accepted, so a derived driver must still
			// carry the same class ID as DeviceDescription.
			if (typeClass != DeviceDescription.ClassID)
				throw new ArgumentException();
		}

		/// <summary>
		///   Initializes a new instance of the <see cref="SOMTestDriver"/> class.
		/// </summary>
		/// <remarks>
		///   This constructor is convenient for creating a driver object 
		///   for the standard FlowSense device. 
		/// </remarks>
		/// <param name="path">The device path or file name.</param>
		/// <param name="deviceInstanceId">The device instance Id.</param>
		public SOMTestDriver(string path, string deviceInstanceId)
			: this(path, deviceInstanceId, DeviceDescription.ClassID)
		{
		}

		/// <summary>
		///   Open driver for device using device info set context.
		/// </summary>
		public override bool Open()
		{
			return Open(DevicePath);
		}

		/// <summary>
		///   Method used to instance the boot loader interface for the winusb device
		/// </summary>
		public override BootLoaderInterface CreateBootLoaderInterface()
		{
			return new WindowsDevice.BootLoaderInterfaceV200(this, DeviceDescription);
		}

		/// <summary>
		///   Get the calibrator volume and pressure used for calibration. 
		/// </summary>
		/// <param name="volume">The known volume in use by the unit as read from the unit.</param>
		/// <param name="pressure">The known pressure in use by the unit as read from the unit.</param>
		public void GetCalibratorProperties(out float volume, out float pressure)
		{
			// The request asks for exactly the 10 byte calibrator packet; volume starts at byte 2
			// and pressure at byte 6, after the length and ID bytes.
			byte[] data = ControlIn((UInt16)Requests.GetCalibratorInformation, 0, 0, CalibratorInformationDescriptorLength);
			if (data == null || data.Length != CalibratorInformationDescriptorLength)
				throw new Exception("Unexpected data returned from Advanced Bias Flow unit");
			volume = BitConverter.ToSingle(data, 2);
			pressure = BitConverter.ToSingle(data, 6);
		}

		/// <summary>
		///   Set the Calibrator Volume and Pressure for use in the calibration unit.
		/// </summary>
		/// <param name="mlVolume">Calibration unit volume.</param>
		/// <param name="cmH2OPressure">Calibration unit pressure.</param>
		public bool SetCalibratorProperties(float mlVolume, float cmH2OPressure)
		{
			byte[] vb = BitConverter.GetBytes(mlVolume);
			byte[] pb = BitConverter.GetBytes(cmH2OPressure);
			// The packet mirrors the GetCalibratorInformation layout: byte 0 is the total length
			// (10), byte 1 the packet ID, then two little-endian floats.
			byte[] settings = {
				CalibratorInformationDescriptorLength, 0xa3,		// length, type (device defined)
				vb[0], vb[1], vb[2], vb[3],							// volume
				pb[0], pb[1], pb[2], pb[3]							// pressure
           };
			return ControlOut((UInt16)Requests.SetCalibratorInformation, 0, 0, settings);
		}

		/// <summary>
		///   Get the latest or interim calibration data.
		/// </summary>
		/// <param name="interimCalibration">
		///   <c>true</c> is the interim result if one.
		///   <c>false</c> is the last value saved calibration.
		/// </param>
		/// <returns>
		///    null if there is no calibration stored or the interim calibration is requested and there is none,
		///    otherwise, a calibration object.
		/// </returns>
		public Calibration GetCalibration(bool interimCalibration)
		{
			// Index 1 selects the interim (not yet saved) calibration and index 0 the stored one;
			// the Value field is unused.
			int index = 0;
			if (interimCalibration)
				index = 1;
			byte[] data = ControlIn((UInt16)Requests.GetSignalCalibration, 0, index, CalibrationDescriptorSize);
			// A null reply means the device rejected the request, which is how "no calibration" is
			// reported rather than a zero-filled packet.
			if (data == null)
				return null;		// bad command or no calibration available

			// All three checks must pass: the device's length byte must match the bytes received,
			// the ID must be 0x13, and the packet must be the full 150 bytes, so a short read
			// never reaches the float parsing below.
			if ((data[0] != data.Length) || (data[1] != 0x13) || (data.Length != CalibrationDescriptorSize))
				throw new Exception("Unexpected data returned from Advanced Bias Flow unit");
			DateTime calDate = DateTime.FromBinary(BitConverter.ToInt64(data, 2));
			// Per-signal data begins after the length byte, the ID byte and the 8 byte date, which
			// is offset 10.
			int offset = 10;
			// Each signal takes 7 floats of 4 bytes, so 4 flow channels plus pressure use 5 x 28 =
			// 140 bytes, and 10 + 140 = 150 matches CalibrationDescriptorSize.
			SignalCalibration[] flow = new SignalCalibration[MaximumChannels];
			for (int i = 0; i < flow.Length; i++)
			{
				float vz = BitConverter.ToSingle(data, offset);
				offset += 4;
				float uz = BitConverter.ToSingle(data, offset);
				offset += 4;
				float vf = BitConverter.ToSingle(data, offset);
				offset += 4;
				float uf = BitConverter.ToSingle(data, offset);
				offset += 4;
				// The wire order is maximum and then minimum voltage, but the SignalCalibration
				// constructor takes minimum first, so the arguments are swapped on purpose below.
				float vamax = BitConverter.ToSingle(data, offset);
				offset += 4;
				float vamin = BitConverter.ToSingle(data, offset);
				offset += 4;
				float vq = BitConverter.ToSingle(data, offset);
				offset += 4;
				flow[i] = new SignalCalibration(vz, uz, vf, uf, vamin, vamax, vq);
			}
			// Pressure follows the four flow blocks at offset 10 + 4 x 28 = 122, in the same
			// seven-float layout.
			float vpz = BitConverter.ToSingle(data, offset);
			offset += 4;
			float upz = BitConverter.ToSingle(data, offset);
			offset += 4;
			float vpf = BitConverter.ToSingle(data, offset);
			offset += 4;
			float upf = BitConverter.ToSingle(data, offset);
			offset += 4;
			float vpamax = BitConverter.ToSingle(data, offset);
			offset += 4;
			float vpamin = BitConverter.ToSingle(data, offset);
			offset += 4;
			float vqp = BitConverter.ToSingle(data, offset);
			offset += 4;
			SignalCalibration pressure = new SignalCalibration(vpz, upz, vpf, upf, vpamin, vpamax, vqp);
			return new Calibration(flow, pressure, calDate);
		}

		/// <summary>
		///   Begin a calibration cycle if none is in progress.   To terminate a calibration on 
		///   receipt of this command, <c>Invoke</c> <see cref="CancelCalibration"/>, then <c>Invoke</c> <c>BeginCalibration</c> again.  
		/// </summary>
		public bool BeginCalibration()
		{
			// Value 1 starts a new cycle; any cycle already in progress is ended by the device
			// without reporting a result.
			return ControlOut((UInt16)Requests.SetFlowCalibrator, 0, 1);
		}

		/// <summary>
		///   Cancel any current calibration cycle that is in progress.
		/// </summary>
		public bool CancelCalibration()
		{
			// Value 0 aborts the current cycle without reporting a result and stops the
			// calibrator.
			return ControlOut((UInt16)Requests.SetFlowCalibrator, 0, 0);
		}

		/// <summary>
		///   Save the result of the last calibration in the flash database.  It is an error to invoke
		///   this method without a successful calibration to save.
		/// </summary>
		/// <param name="currentDate">
		///   Date of the calibration being saved.
		/// </param>
		/// <returns>
		///   <c>true</c> if success.
		/// </returns>
		public bool SaveCalibration(DateTime currentDate)
		{
			// ToBinary keeps the DateTimeKind alongside the ticks, so GetCalibration's FromBinary
			// gets back the same kind of date.
			byte[] binDate = BitConverter.GetBytes(currentDate.ToBinary());
			// This uses the same 10 byte length as the calibrator packet (2 header bytes plus 8
			// date bytes), but with ID 0xA7.
			byte[] settings = {
				CalibratorInformationDescriptorLength, 0xa7,			// length, type (device defined)
				binDate[0], binDate[1], binDate[2], binDate[3],
				binDate[4], binDate[5], binDate[6], binDate[7]
           };
			return ControlOut((UInt16)Requests.SaveCalibration, 0, 0, settings);
		}

		/// <summary>
		///   Set the mode the calibration unit is placed into after calibration.
		/// </summary>
		/// <param name="pressureMode">
		///   <c>true</c> to place the pressure instrument into Zero points mode for null test.
		///   <c>false</c> to place the pressure instrument into live calibration mode.
		///   pressureMode and flowMode can't both be true or false at the same time.
		///  </param>
		/// <param name="flowMode">
		///   <c>true</c> to place the flow instrument into Zero points mode for null test.
		///   <c>false</c> to place the flow instrument into live calibration mode.
		///   pressureMode and flowMode can't both be true or false at the same time.
		///    </param>
		/// <returns>
		///   <c>true</c> if success.
		/// </returns>
		public bool SetVoltageMode(bool pressureMode, bool flowMode)
		{
			// Bit 0 (value 1) holds the flow signal at zero and bit 1 (value 2) holds the pressure
			// signal; for example, both true sends 3.
			int value = 0;
			if (pressureMode)
			{
				value += 2;
			}
			if (flowMode)
			{
				value += 1;
			}
			return ControlOut((UInt16)Requests.SetVoltageMode, 0, value);
		}

		/// <summary>
		///   Get the mode the calibration unit is placed into after calibration.
		/// </summary>
		/// <param name="pressureMode">
		///   <c>true</c> to place the pressure instrument into Zero points mode for null test.
		///   <c>false</c> to place the pressure instrument into live calibration mode.
		///   pressureMode and flowMode can't both be true or false at the same time.
		///  </param>
		/// <param name="flowMode">
		///   <c>true</c> to place the flow instrument into Zero points mode for null test.
		///   <c>false</c> to place the flow instrument into live calibration mode.
		///   pressureMode and flowMode can't both be true or false at the same time.
		///    </param>
		/// <returns>
		///   <c>true</c> if success.
		/// </returns>
		public bool GetVoltageMode(out bool pressureMode, out bool flowMode)
		{
			pressureMode = false;
			flowMode = false;
			// A single mode byte is expected, and any other length is treated as failure with both
			// outputs left false.
			byte[] data = ControlIn((UInt16)Requests.GetVoltageMode, 0, 0, 1);
			if (data == null || data.Length != 1)
				return false;
			if ((data[0] & (1 << 0)) != 0)
				flowMode = true;
			if ((data[0] & (1 << 1)) != 0)
				pressureMode = true;
			return true;
		}

		/// <summary>
		///   Return the current calibration status of the Advanced Bias Flow Unit.
		/// </summary>
		public CalibrationStatus GetCalibrationStatus()
		{
			byte[] status = ControlIn((UInt16)Requests.GetFlowCalibratorStatus, 0, 0, 6);
			if (status == null)
				return null;

			// The length byte must equal the number of bytes received and the ID must be 0xA2;
			// unlike GetCalibration, a short packet fails only on the first check.
			if ((status[0] != status.Length) || (status[1] != 0xa2))
				throw new Exception("Unexpected data returned from Advanced Bias Flow unit");

			//
			//	Unpack data
			//
			String statusString = "";
			// A descriptor index of 0 means there is no text, so the extra string-descriptor
			// request is skipped and the result stays empty.
			if (status[3] != 0)
			{
				statusString = GetStringDescriptor(status[3]);
			}
			String detailString = "";
			if (status[4] != 0)
				detailString = GetStringDescriptor(status[4]);
			CalibrationStatus.CalibrationState state;
			// Device codes do not match the enum values (the device's 4 means Failed, which is
			// enum 3, and 5 means Cancelled, enum 4), so the mapping has to stay explicit; any
			// unknown code reads as WaitingToBegin.
			switch (status[2])
			{
				case 0x01:
					state = CalibrationStatus.CalibrationState.Running;
					break;
				case 0x02:
					state = CalibrationStatus.CalibrationState.Complete;
					break;
				case 0x04:
					state = CalibrationStatus.CalibrationState.Failed;
					break;
				case 0x05:
					state = CalibrationStatus.CalibrationState.Cancelled;
					break;
				default:
					state = CalibrationStatus.CalibrationState.WaitingToBegin;
					break;
			}
			return new CalibrationStatus(state, statusString, detailString, status[5]);
		}

		/// <summary>
		///   Begin taking flow samples from the FlowSense and direct the resulting
		///   files to the user supplied object.   
		/// </summary>
		/// <param name="syncTimeSource">
		///   Host-supplied object to respond to requests from the 
		///   driver to provide the time to synchronize into the sample 
		///   stream.   Pass <c>null</c> to disable synchronization packets 
		///   from being returned.
		/// </param>
		/// <returns>
		///   <c>true</c> if sampling is started successfully.
		///   <c>false</c> is unable to start sampling.
		/// </returns>
		public bool StartSampling(SychronizationTimeSource syncTimeSource)
		{
			// Only one sampling session is allowed at a time; StopSampling must clear the pipe
			// before this can be called again.
			if (pipe != null)
				throw new InvalidOperationException();

			// Records left from an earlier session are dropped.
			lock (messageQueueSyncRoot)
				messageQueue.Clear();

			currentSyncID = 0;
			// Sync IDs cycle from 10 to 100, so 0 can stay reserved to mean that no sync packet is
			// outstanding.
			nextSyncID = 10;
			nextSequenceNumber = 0;
			this.syncTimeSource = syncTimeSource;
			// Setting this to the current tick makes the first service pass send a sync packet
			// right away.
			nextLoopBackTest = Environment.TickCount;

			IntPtr interface0 = GetAssociatedInterface(0);
			// Alternate setting 1 enables the streaming endpoint; StopSampling returns the
			// interface to setting 0.
			if (!WinUsb_SetCurrentAlternateSetting(interface0, 1))
				return false;

			if (streamBlocks == null)
			{
				/// Preinitialize and constantly reuse the same block buffers to avoid reallocating every read cycle.
				streamBlocks = new AsyncReadWinUsbPipe.Block[10];
				for (int i = 0; i < streamBlocks.Length; i++)
					streamBlocks[i] = new AsyncReadWinUsbPipe.Block(25 * 10);		/// Each block holds 10 messages of 25 bytes.
			}
			// With 10 blocks this gives 10 x 10 x 2 = 200 bytes per read request, so the 20 byte
			// floor only matters if the block count changes.
			UInt32 readLength = (UInt32)(10 * streamBlocks.Length * 2);
			if (readLength < 20)
				readLength = 20;
			lock (pipeSyncRoot)
			{
				pipe = new AsyncReadWinUsbPipe(this, interface0, 1, 0, PipeType.Interrupt, PipePolicy.RawIO, readLength,
				   streamBlocks);
			}
			// From here on the service thread waits on ServiceWaitHandle and calls OnServiceDriver
			// for each filled block.
			AddToServiceThread(this);
			return true;
		}

		/// <summary>
		///   Stop sampling from the FlowSense.  This also terminates the <see cref="Read"/> method.
		///   It is optional for the <c>Read</c> method to return 0 on timeout, or no data available.
		/// </summary>
		public void StopSampling()
		{
			// Clearing this first stops any late sync reply from being matched after sampling has
			// ended.
			currentSyncID = 0;
			AsyncReadWinUsbPipe p = null;
			lock (pipeSyncRoot)
			{
				p = pipe;
				if (p != null)
				{
					// The pipe is aborted inside the lock so the service thread cannot call
					// ReadNext on a pipe that is being torn down; Dispose runs outside the lock.
					p.Abort();
				}
				pipe = null;
			}
			if (p != null)
			{
				p.Dispose();
			}
			IntPtr interface0 = GetAssociatedInterface(0);
			WinUsb_SetCurrentAlternateSetting(interface0, 0);
		}

		/// <summary>
		///   Read data messages available from the device.   Called
		///   periodically after StartSampling, and before StopSampling.
		/// </summary>
		public IEnumerable<StreamMessage> Read()
		{
			if (pipe == null)
				return new StreamMessage[0];
			lock (messageQueueSyncRoot)
			{
				// The whole queue is swapped for an empty list under the lock, so the caller owns
				// the returned list and the service thread never adds to it again.
				IEnumerable<StreamMessage> newMessages = messageQueue;
				messageQueue = new List<StreamMessage>();
				return newMessages;
			}
		}
		#endregion

		#region Service details
		/// <summary>
		///   Responsible for reading data from the serialized pipe
		/// </summary>
		protected override System.Threading.WaitHandle ServiceWaitHandle
		{
			get
			{
				lock (pipeSyncRoot)
				{
					// Returning null once sampling has stopped gives the service loop nothing to
					// wait on for this driver.
					if (pipe == null)
						return null;
					return pipe.NextBlockEvent;
				}
			}
		}

		/// <summary>
		///   Responsible for looking the read data, and sending requests to query
		///   the loopback synchronization packet.
		/// </summary>
		protected override void OnServiceDriver()
		{
			//
			//	Try to send the sync packet if one is not in progress.   Otherwise,
			//	check to see if it's time to send one, but timeout the request if the
			//	caller wasn't able to respond in time.
			//
			if (syncTimeSource != null)
			{
				// TickCount wraps about every 24.9 days; the difference compare stays right across
				// the wrap.
				if (Environment.TickCount - nextLoopBackTest > 0)
				{
					// While a sync is outstanding, a new one is sent at most every 5 seconds.
					nextLoopBackTest = Environment.TickCount + 5000;

					currentSyncID = nextSyncID;
					nextSyncID++;
					// IDs run from 10 to 100 and then wrap back to 10.
					if (nextSyncID > 100)
						nextSyncID = 10;

					// Host time is taken both before and after the control transfer; the sync is
					// kept only if the two readings are within 1 ms of each other, so the send
					// time is known to within that tolerance.
					DateTime timeBeforeSync = syncTimeSource();
					if (SendSyncID(currentSyncID))
					{
						timeSent = syncTimeSource();
						if (timeSent - timeBeforeSync > SynchronizationTolerance)
						{
							// If the send took too long, the sync is dropped and tried again in 1
							// second instead of 5.
							nextLoopBackTest = Environment.TickCount + 1000;
							currentSyncID = 0;
						}
					}
					else
					{
						currentSyncID = 0;   // failed to even send the packet
					}
				}
			}
			//	
			//	Read and queue data messages
			//
			byte[] source = null;
			lock (pipeSyncRoot)
			{
				if (pipe == null)
					return;
				source = pipe.ReadNext();
			}
			if (source == null)
				return;  // no data available
			// An empty block stands for a read error or lost data and produces no messages.
			if (source.Length == 0)
				return;  // error or lost data
			lock (messageQueueSyncRoot)
			{
				// If the caller stops calling Read, the backlog is thrown away once it passes
				// 10000 messages and replaced by a single DataLostItem; this block's data is
				// dropped too.
				if (messageQueue.Count > 10000)
				{
					// overflow
					messageQueue.Clear();
					messageQueue.Add(new StreamMessage.DataLostItem(
					   string.Format("Advanced Bias Flow instrument '{0}' queue overflow.", this.InstanceId), null));
					return;
				}
				// The block is handled as a run of fixed 25 byte messages; a trailing fragment
				// shorter than that would make the Vector parser read past the end.
				for (int vp = 0; vp < source.Length; vp += StreamMessage.ByteSize)
				{
					StreamMessage msg = null;
					// Only the high nibble carries the message type, so 0x20 through 0x2F all
					// count as data lost; a Vector's first byte is its sequence number, which is
					// why the comparison works only while sequence stays below 16.
					int id = source[vp] & 0xF0;
					switch (id)
					{
						case StreamMessage.DataLostItem.MessageType:
							msg = new StreamMessage.DataLostItem(
							   string.Format("Data Lost in Advanced Bias Flow Unit : {0}", BitConverter.ToUInt16(source, vp + 1)), null);
							break;
						default:
							StreamMessage.Vector v = new StreamMessage.Vector(source, vp);
							msg = v;
							// Both checks add messages straight into messageQueue, so they rely on
							// this method already holding messageQueueSyncRoot.
							TestSynchronize(v.SyncID);
							TestSequenceNumber(v.Sequence);
							break;
					}
					messageQueue.Add(msg);
				}
			}
		}

		/// <summary>
		///   Compare the sync id and if matched synchronize the host to the host reference time.
		///   The id will be zero if this instance doesn't have a packet outstanding, and
		///   based on time.
		/// </summary>
		private void TestSynchronize(byte syncId)
		{
			// Only the first packet carrying the outstanding ID counts; clearing it means repeated
			// IDs in later packets add no further synchronize messages.
			if ((currentSyncID != 0) && (syncId == currentSyncID))
			{
				currentSyncID = 0;
				// The synchronize message records the host time taken right after the ID was sent,
				// and it goes into the queue ahead of the vector that carried the ID.
				messageQueue.Add(new StreamMessage.SynchronizeItem(timeSent));
			}
		}

		/// <summary>
		///   Compare the sequence number to a packets next expected, and
		///   if in error add a message to the queue.
		/// </summary>
		private void TestSequenceNumber(byte sequence)
		{
			// A sequence of 0 from the device, or a reset expectation, restarts tracking from this
			// packet without reporting an error.
			if (nextSequenceNumber == 0 || sequence == 0)
			{
				nextSequenceNumber = sequence;	// first packet
			}
			else if (nextSequenceNumber != sequence)
			{
				Debug.WriteLine(string.Format("SequenceError Detected : {0}, {1}", nextSequenceNumber, sequence));
				messageQueue.Add(new StreamMessage.SequenceError());
				// After an error, the next packet is taken as the new starting point.
				nextSequenceNumber = 0;
				if (currentSyncID == 0)
					nextLoopBackTest = Environment.TickCount;  // starting fresh, try to sync now
				return;
			}
			nextSequenceNumber++;
			// Sequence numbers run from 1 to 15 and then wrap back to 1; for example, after 15 the
			// next expected value is 1.
			if (nextSequenceNumber >= 16)
				nextSequenceNumber = 1;
		}

		/// <summary>
		///   Set the sync packet identifier to the current device session.
		/// </summary>
		private bool SendSyncID(byte id)
		{
			// The ID travels in the Value field of the setup packet, and Index is 0.
			return ControlOut((UInt16)Requests.SetSyncID, id, 0);
		}
		#endregion

		#region Calibration data
		/// <summary>
		///   Calibration of a single signal as two voltage/unit samples plus the
		///   voltage range and quantum of the signal.
		/// </summary>
		public class SignalCalibration
		{
			private Pair[] samples;
			private float minimumVoltage;
			private float maximumVoltage;
			private float quantumVoltage;

			public SignalCalibration(float v1, float u1, float v2, float u2, float minVoltage, float maxVoltage, float quantVoltage)
			{
				samples = new Pair[] { new Pair(v1, u1), new Pair(v2, u2) };
				minimumVoltage = minVoltage;
				maximumVoltage = maxVoltage;
				quantumVoltage = quantVoltage;
			}

			public Pair[] Samples { get { return samples; } }
			public float MaximumVoltage { get { return maximumVoltage; } }
			public float MinimumVoltage { get { return minimumVoltage; } }
			public float QuantumVoltage { get { return quantumVoltage; } }

			/// <summary>
			///   A voltage and the matching value in metric units.
			/// </summary>
			public class Pair
			{
				private float voltage;
				private float unit;

				public Pair(float voltage, float unit)
				{
					this.voltage = voltage;
					this.unit = unit;
				}

				public float Voltage { get { return voltage; } }
				public float Unit { get { return unit; } }
			}
		}

		/// <summary>
		///   Calibration of all flow channels and the pressure signal.
		/// </summary>
		public class Calibration
		{
			private SignalCalibration[] flow;
			private SignalCalibration pressure;
			private DateTime calibrationDate;

			public Calibration(SignalCalibration[] flow, SignalCalibration pressure, DateTime calDate)
			{
				this.flow = flow;
				this.pressure = pressure;
				calibrationDate = calDate;
			}

			public SignalCalibration[] Flow { get { return flow; } }
			public SignalCalibration Pressure { get { return pressure; } }
			public DateTime CalibrationDate { get { return calibrationDate; } }
		}

		/// <summary>
		///   Progress of a calibration cycle as reported by the device.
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

			public CalibrationState State { get { return state; } }
			public string Status { get { return status; } }
			public string Detail { get { return detail; } }
			public int PercentComplete { get { return percentComplete; } }

			public enum CalibrationState
			{
				WaitingToBegin = 0,
				Running = 1,
				Complete = 2,
				Failed = 3,
				Cancelled = 4,
			}
		}
		#endregion

		#region Abstract Interface
		/// <summary>
		///   Base class for all possible messages from a single instance
		/// </summary>
		public abstract class StreamMessage
		{
			public const int ByteSize = 25;
			protected StreamMessage()
			{
			}

			public class Vector : StreamMessage
			{
				public const byte MessageType = 0;

				private byte sequence;
				private byte syncID;
				private float[] flow;
				private float pressure;

				public Vector(float[] flow, float pressure)
				{
					this.flow = flow;
					this.pressure = pressure;
					sequence = 0;
					syncID = 0;
				}

				// from raw bytes into numeric parts
				public Vector(byte[] bufferData, int offset)
				{
					// Layout: sequence byte, sync ID byte, four float flows and one float
					// pressure, 2 + 20 = 22 of the 25 byte slot.
					flow = new float[MaximumChannels];
					sequence = bufferData[offset++];
					syncID = bufferData[offset++];
					for (int i = 0; i < MaximumChannels; i++)
					{
						flow[i] = BitConverter.ToSingle(bufferData, offset);
						offset += 4;
					}
					pressure = BitConverter.ToSingle(bufferData, offset);
				}

				public float[] Flow { get { return flow; } }
				public float Pressure { get { return pressure; } }
				public byte Sequence { get { return sequence; } }
				public byte SyncID { get { return syncID; } }

				public void ChangeSignals(float[] flow, float pressure)
				{
					this.flow = flow;
					this.pressure = pressure;
				}
			}

			public class DataLostItem : StreamMessage
			{
				public const byte MessageType = 0x20;

				private string message;
				private Exception exception;

				public DataLostItem(string message, Exception e)
				{
					this.message = message;
					exception = e;
				}
				public string Message { get { return message; } }
				public Exception Exception { get { return exception; } }
			}

			public class SynchronizeItem : StreamMessage
			{
				private DateTime time;

				public SynchronizeItem(DateTime time)
				{
					this.time = time;
				}
				public DateTime Time { get { return time; } }
			}

			public class SequenceError : StreamMessage
			{
				public SequenceError()
				{
				}
			}
		}
		#endregion

		#region Diagnostics
		/// <summary>
		///   Enumeration of diagnostic values provided by the <see cref="GetDiagnostic"/> method.
		/// </summary>
		public enum Diagnostic
		{
			/// <summary>
			///   Return worst case number of data packets in queue for processing.  
			///   A high value indicates that the host is not servicing the data packets
			///   quick enough.  Read and reset this value after each time you invoke
			///   the <see cref="SOMTestDriver.Read"/> method.
			/// </summary>
			QueueSize,

			/// <summary>
			///   Get the total number of input pipe for NACK responses.   
			///   This metric provides a view of whether the link to the instrument is
			///   reliable or not, by showing the total number of times the syncronization request packet was re-transmitted.
			///   New synchronization request packets are sent every few seconds, so you should read
			///   diagnostics before, and after a change to detect steadiness of the link.
			/// </summary>
			NackIn,

			/// <summary>
			///   Get or test the number of Nack's sent from the device on the output pipe.
			///   This metric provides a view of whether the link from the FlowSense device to the host
			///   is reliable or not.   A NACK indicates an un-responded packet send attempt.
			/// </summary>
			NackOut
		}

		/// <summary>
		///   Provide diagnostics on aspects of the device driver and link operation. 
		/// </summary>
		/// <param name="value">
		///   Diagnostic to be returned.
		/// </param>
		/// <returns>
		///   Value as defined by request, or all FF for any request which could not be
		///   performed, such as invoking NackOut while sampling is in progress..
		/// </returns>
		public byte? GetDiagnostic(Diagnostic value)
		{
			byte[] data;
			switch (value)
			{
				case Diagnostic.QueueSize:
					// Request 0xC09A selects the diagnostic by Index: 0 for queue size, 1 for
					// NackIn.
					data = ControlIn(0xC09A, 0, 0, 1);
					if (data == null)
						return null;
					if (data.Length != 1)
					{
						Debug.WriteLine(string.Format("Last Error: {0}", new Win32Exception().Message));
						return null;
					}
					return data[0];
				case Diagnostic.NackIn:
					data = ControlIn(0xC09A, 0, 1, 1);
					if (data == null)
						return null;
					return data[0];
				case Diagnostic.NackOut:
					// This sends a fixed 6 byte test payload with Index 1; success returns 1
					// instead of a count read from the device.
					if (ControlOut(0x409A, 0, 1, new byte[] {
						0x49, 0x03, 0x02, 0x06, 0x02, 0x04, }))
						return 1;
					return null;
				default:
					return null;
			}
		}
		#endregion
	}
}
