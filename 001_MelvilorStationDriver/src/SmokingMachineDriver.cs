using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;

namespace Melvilor.Station.Driver
{
	/// <summary>
	/// USB driver for the smoke generator device.
	/// </summary>
	public class SmokingMachineDriver : WinUsbDevice
	{
		/// <summary>
		/// Device type description for the smoke generator.
		/// </summary>
		public static readonly DeviceType DeviceDescription = new DeviceType(
			"ca24c467-6f4b-413f-a6d6-bd67389eb4b2",
			"000A",
			"Smoke Generator",
			typeof(SmokingMachineDriver)
		);


		/// <summary>
		/// Device identifiers
		/// </summary>
		public enum DeviceID
		{
			/// <summary>
			/// MinActuator and MaxActuator alias the first and last actuator, Intake (0) and
			/// Ejector (6). IsActuator treats exactly 0 through 6 as actuators. A new actuator must
			/// fall inside this range, or the aliases must move.
			/// </summary>
			MinActuator = Intake,
			Intake = 0x00,
			Exhaust = 0x01,
			Lung = 0x02,
			Carriage = 0x03,
			Chamber = 0x04,
			Lighter = 0x05,
			Ejector = 0x06,
			MaxActuator = Ejector,
			Pump = 0x07,
			ThreeWayValveOne = 0x08,
			ThreeWayValveTwo = 0x09,
			OnOffValve = 0x0A,
			Vibrator = 0x0B,
			Flame = 0x0C,
			CigaretteSize = 0x0D,
		}


		/// <summary>
		/// Describes the various messages that come in on the request pipe on alt 1 
		/// </summary>
		public abstract class StreamMessage
		{
			// <summary>
			// Default constructor
			// </summary>
			protected StreamMessage()
			{
			}


			/// <summary>
			/// Units of bytes that messages are in the data pipe
			/// </summary>
			public const int ByteSize = 18; 

			/// <summary>
			/// Structure describing the 18 byte many-variable vector
			/// </summary>
			public class Vector : StreamMessage
			{
				#region Public Properties
				public byte Sequence
				{
					get;
					private set;
				}


				public byte SyncID
				{
					get;
					private set;
				}
				

				public short Lung
				{
					get;
					private set;
				}

				public short Intake
				{
					get;
					private set;
				}

				public short Exhaust
				{
					get;
					private set;
				}

				public short Chamber
				{
					get;
					private set;
				}

				public short Carriage
				{
					get;
					private set;
				}

				public short Lighter
				{
					get;
					private set;
				}

				public short Ejector
				{
					get;
					private set;
				}


				public short Detector
				{
					get;
					private set;
				}				
				#endregion


				#region Public Constructor/Methods
				/// <summary>
				/// Parser method to construct the vector
				/// </summary>
				/// <param name="buffer">The data buffer ptr</param>
				/// <param name="offset">Place in buffer to read</param>
				public Vector(byte[] buffer, int offset = 0)
				{
					// Words are read by BitConverter in host byte order, which is little-endian on
					// x86 Windows.
					Debug.Assert(buffer.Length >= ByteSize + offset);

					// <byte Sequence>					 Byte 0
					// <byte SyncID>					 Byte 1
					// <word Lung>						 Byte 2-3
					// <word Intake>					 Byte 4-5
					// <word Exhaust>					 Byte 6-7
					// <word Chamber>					 Byte 8-9
					// <word Carriage>					 Byte 10-11
					// <word Lighter>					 Byte 12-13
					// <word Ejector>					 Byte 14-15
					// <word Detector>					 Byte 16-17

					// Byte 0
					Sequence = buffer[offset++];

					// Byte 1
					SyncID = buffer[offset++];

					// Byte 2-3
					Lung = BitConverter.ToInt16(buffer, offset);
					offset += sizeof(short);

					// Byte 4-5
					Intake = BitConverter.ToInt16(buffer, offset);
					offset += sizeof(short);

					// Byte 6-7
					Exhaust = BitConverter.ToInt16(buffer, offset);
					offset += sizeof(short);

					// Byte 8-9
					Chamber = BitConverter.ToInt16(buffer, offset);
					offset += sizeof(short);

					// Byte 10-11
					Carriage = BitConverter.ToInt16(buffer, offset);
					offset += sizeof(short);

					// Byte 12-13
					Lighter = BitConverter.ToInt16(buffer, offset);
					offset += sizeof(short);

					// Byte 14-15
					Ejector = BitConverter.ToInt16(buffer, offset);
					offset += sizeof(short);

					// Byte 16-17
					Detector = BitConverter.ToInt16(buffer, offset);
					offset += sizeof(short);
				}

				/// <summary>
				/// Prints the vector in a list
				/// </summary>
				public override string ToString()
				{
					return Sequence.ToString() + '\t'
						+ SyncID.ToString() + '\t'
						+ Lung + '\t'
						+ Intake + '\t'
						+ Exhaust + '\t'
						+ Chamber + '\t'
						+ Carriage + '\t'
						+ Lighter + '\t'
						+ Ejector + '\t'
						+ Detector;
				}
				#endregion
			}


			public class StateChangeMessage : StreamMessage
			{
				// <summary>
				//  P H A S E S     O F    S M O K I N G 
				// </summary>
				public enum Phase : byte
				{
					PHASE_UNKNOWN = 0,
					PHASE_STARTUP,
					PHASE_WAITING,
					PHASE_STARTING_SMOKING,
					PHASE_CALIBRATING_DETECTOR,
					PHASE_START_SMOKING,
					PHASE_START_OPEN_CHAMBER,
					PHASE_OPEN_CHAMBER,
					PHASE_START_DELIVER_CIGARETTE,
					PHASE_DELIVER_CIGARETTE,
					PHASE_START_RESET_CIGARETTE,
					PHASE_RESET_CIGARETTE,
					PHASE_BEGIN_REATTEMPT,
					PHASE_START_SEAT_CIGARETTE,
					PHASE_SEAT_CIGARETTE,
					PHASE_START_CLOSE_CHAMBER,
					PHASE_CLOSE_CHAMBER,
					PHASE_START_DELIVER_LIGHTER,
					PHASE_DELIVER_LIGHTER,
					PHASE_START_LIGHTING,
					PHASE_LIGHTING,
					PHASE_START_PUFFING,
					PHASE_PUFFING,
					PHASE_START_EVACUATE_CHAMBER,
					PHASE_EVACUATE_CHAMBER,
					PHASE_START_EJECT_CIGARETTE,
					PHASE_EJECT_CIGARETTE,
					PHASE_START_RESET_EJECT,
					PHASE_RESET_EJECT,
					PHASE_INTERCIGARETTE,
					PHASE_WAIT_FOR_NEXT_PUFF,
					PHASE_STOP_SMOKING,
					PHASE_DIAGNOSTICS
				};

				public const byte MessageType = 0x01;

				public Phase SmokingPhase
				{
					get;
					private set;
				}
			
				public short RetryNumber
				{
					get;
					private set;
				}			

				public short SeatingPressure
				{
					get;
					private set;
				}

				public short CurrentCigarette// 0-based
				{
					get;
					private set;
				}


				/// <summary>
				/// Reserved shorts
				/// </summary>
				public short Reserved0
				{
					get;
					private set;
				}

				/// <summary>
				/// Reserved shorts
				/// </summary>
				public short Reserved1
				{
					get;
					private set;
				}
				
				/// <summary>
				/// Reserved shorts
				/// </summary>
				public short Reserved2
				{
					get;
					private set;
				}

				/// <summary>
				/// Reserved shorts
				/// </summary>
				public short Reserved3
				{
					get;
					private set;
				}

				/// <summary>
				/// Reserved shorts
				/// </summary>
				public short Reserved4
				{
					get;
					private set;
				}



				/// <param name="buffer">The data buffer</param>
				/// <param name="offset">Place in buffer to read</param>
				public StateChangeMessage(byte[] buffer, int offset = 0)
				{
					Debug.Assert(buffer.Length >= ByteSize + offset);
					Debug.Assert(MessageType == buffer[offset++], "Unexpected message type: " + buffer[offset - 1].ToString());

					// <byte MessageType = 1>			 Byte 0
					// <byte Phase>						 Byte 1
					// <word Retry>						 Byte 2-3
					// <word SeatingForce>				 Byte 4-5
					// <word CurrntCigarette>			 Byte 6-7

					// <word Reserved0>					 Byte 8-9
					// <word Reserved1>					 Byte 10-11
					// <word Reserved2>					 Byte 12-13
					// <word Reserved3>					 Byte 14-15
					// <word Reserved4>					 Byte 16-17			

					// Byte 1
					SmokingPhase = (Phase) buffer[offset++];

					// Byte 2-3
					RetryNumber = BitConverter.ToInt16(buffer, offset);
					offset += sizeof(short);

					// Byte 4-5
					SeatingPressure = BitConverter.ToInt16(buffer, offset);
					offset += sizeof(short);

					// Byte 6-7
					CurrentCigarette = BitConverter.ToInt16(buffer, offset);

					// Bytes 8-17 of this message are not read, and the reserved fields are always
					// 0.
					Reserved0 = 0;
					Reserved1 = 0;
					Reserved2 = 0;
					Reserved3 = 0;
					Reserved4 = 0;
				}

				public override string ToString()
				{
					// The placeholders are numbered out of order so that the cigarette is printed
					// before the retry count and pressure.
					return string.Format("{0}\tCurrentCigarette = {3}\tRetry#{1}\tSeating Pressure = {2}", SmokingPhase, RetryNumber, SeatingPressure, CurrentCigarette);
				}
			}


			public class DataLostItem : StreamMessage
			{
				public const byte MessageType = 14;

				private string message;
				private Exception exception;

				public DataLostItem(string message, Exception e)
				{
					this.message = message;
					this.exception = e;
				}

				public string Message		{ get { return message;   } }
				public Exception Exception	{ get { return exception; } }
			}


			public class SynchronizeItem : StreamMessage
			{
				private DateTime time;

				public SynchronizeItem(DateTime time)
				{
					this.time = time;
				}

				public DateTime Time		{ get { return time; } }
			}


			public class SequenceError : StreamMessage
			{

			}


			public enum ActuatorState : byte
			{
				Unknown,
				Stopped,
				Retracting,
				Retracted,
				Extending,
				Extended,
			};


			public class DeviceStateMessage : StreamMessage
			{			
				public const byte MessageType = 0x02;

				#region Public Properties
				public ActuatorState Intake
				{
					get;
					private set;
				}

				public ActuatorState Exhaust
				{
					get;
					private set;
				}

				public ActuatorState Lung
				{
					get;
					private set;
				}

				public ActuatorState Carriage
				{
					get;
					private set;
				}

				public ActuatorState Chamber
				{
					get;
					private set;
				}

				public ActuatorState Lighter
				{
					get;
					private set;
				}

				public ActuatorState Ejector
				{
					get;
					private set;
				}

				public bool Pump
				{
					get;
					private set;
				}

				public bool ThreeWayValveOne
				{
					get;
					private set;
				}

				public bool ThreeWayValveTwo
				{
					get;
					private set;
				}

				public bool OnOffValve
				{
					get;
					private set;
				}

				public bool Vibrator
				{
					get;
					private set;
				}

				public bool Flame
				{
					get;
					private set;
				}
				#endregion


				/// <param name="buffer">The data buffer</param>
				/// <param name="offset">Place in buffer to read</param>
				public DeviceStateMessage(byte[] buffer, int offset = 0)
				{
					Debug.Assert(buffer.Length >= ByteSize + offset);
					Debug.Assert(MessageType == buffer[offset++], "Unexpected message type: " + buffer[offset - 1].ToString());

					// <byte MessageType = 2>			 Byte 0
					// <byte Intake>	  				 Byte 1
					// <byte Exhaust>					 Byte 2
					// <byte Lung>						 Byte 3
					// <byte Carriage>					 Byte 4
					// <byte Chamber>					 Byte 5
					// <byte Lighter>					 Byte 6
					// <byte Ejector>					 Byte 7
					// <byte Pump>						 Byte 8
					// <byte ThreeWayValveOne>			 Byte 9
					// <byte ThreeWayValveTwo>			 Byte 10
					// <byte OnOffValve>				 Byte 11
					// <byte Vibrator>					 Byte 12
					// <byte Flame>						 Byte 13

					Intake = (ActuatorState) buffer[offset++];
					Exhaust = (ActuatorState) buffer[offset++];
					Lung = (ActuatorState) buffer[offset++];
					Carriage = (ActuatorState) buffer[offset++];
					Chamber = (ActuatorState) buffer[offset++];
					Lighter = (ActuatorState) buffer[offset++];
					Ejector = (ActuatorState) buffer[offset++];
					
					Pump = buffer[offset++] != 0;
					ThreeWayValveOne = buffer[offset++] != 0;
					ThreeWayValveTwo = buffer[offset++] != 0;
					OnOffValve = buffer[offset++] != 0;
					Vibrator = buffer[offset++] != 0;
					// Flame is byte 13, the last one read. Bytes 14-17 are ignored.
					Flame = buffer[offset] != 0;
				}


				public byte[] ToBinary()
				{
					// Device states go into bytes 0-12 with no type byte in front, and bytes 13-17
					// stay zero.
					byte[] temp = new byte[ByteSize];
					byte offset = 0;

					temp[offset++] = (byte) Intake;
					temp[offset++] = (byte) Exhaust;
					temp[offset++] = (byte) Lung;
					temp[offset++] = (byte) Carriage;
					temp[offset++] = (byte) Chamber;
					temp[offset++] = (byte) Lighter;
					temp[offset++] = (byte) Ejector;

					temp[offset++] = (byte) (Pump ? 1 : 0);
					temp[offset++] = (byte) (ThreeWayValveOne ? 1 : 0);
					temp[offset++] = (byte) (ThreeWayValveTwo ? 1 : 0);
					temp[offset++] = (byte) (OnOffValve ? 1 : 0);
					temp[offset++] = (byte) (Vibrator ? 1 : 0);
					temp[offset++] = (byte) (Flame ? 1 : 0);

					return temp;
				}
			}
			

			public class CalibrationStateMessage : StreamMessage
			{
				public const byte MessageType = 0x03;

				#region Public Properties
				public DeviceID Device
				{
					get;
					private set;
				}

				public short Min
				{
					get;
					private set;
				}

				public short Max
				{
					get;
					private set;
				}

				public short Current
				{
					get;
					private set;
				}
				#endregion


				/// <param name="buffer">The data buffer</param>
				/// <param name="offset">Place in buffer to read</param>
				public CalibrationStateMessage(byte[] buffer, int offset = 0)
				{
					Debug.Assert(buffer.Length >= ByteSize + offset);
					Debug.Assert(MessageType == buffer[offset++], "Unexpected message type: " + buffer[offset - 1].ToString());

					// <byte MessageType = 3>			 Byte 0
					// <byte DeviceID>  				 Byte 1
					// <word Min>						 Byte 2-3
					// <word Max>						 Byte 4-5
					// <word Current>					 Byte 6-7
					Device = (DeviceID) buffer[offset++];
					Min = BitConverter.ToInt16(buffer, offset);
					offset += 2;
					
					Max = BitConverter.ToInt16(buffer, offset);
					offset += 2;

					Current = BitConverter.ToInt16(buffer, offset);
					offset += 2;
				}
			}
		}
			

		/// <summary>
		/// This is a callback function that can be registered with the Driver object to
		/// provide a time base for mapping between the system and driver time stamps. 
		/// </summary>
		public delegate DateTime SychronizationTimeSource();


		public SmokingMachineDriver(string path, string deviceInstanceId, Guid typeClass)
				: base(path, deviceInstanceId, typeClass, 1024)
		{
			// Rejects any device class other than the smoke generator's.
			if (typeClass != DeviceDescription.ClassID)
				throw new ArgumentException();
		}
				

		public SmokingMachineDriver(string path, string deviceInstanceId)
				: this(path, deviceInstanceId, DeviceDescription.ClassID)
		{ }


		public override bool Open()
		{
			return Open(DevicePath);
		}


		public override BootLoaderInterface CreateBootLoaderInterface()
		{
			return new BootLoaderInterfaceV200(this, DeviceDescription);
		}


		//
		// S M O K E   M A C H I N E   P R O T O C O L
		//
		public void SmokingTestBegin()
		{
			if (!ControlOut(
					0x4030,
					0,
					0))
				throw new IOException("Error in SmokingTestBegin.");
		}


		public void SmokingTestGetStatus(out int lastCigarette, out int status)
		{
			// Two bytes are expected: the last cigarette and the status, each 0-255.
			byte[] values = ControlIn(0xC030, 0, 1, 2);

			if (null == values || 2 != values.Length)
				throw new IOException("Error in SmokingTestGetStatus.");

			lastCigarette	= values[0];
			status			= values[1];
		}


		public void SmokingTestEnd()
		{
			if (!ControlOut(
					0x4030,
					1,
					0))
				throw new IOException("Error in SmokingTestEnd.");
		}


		public float GetCurrentCigaretteDisplayedSize()
		{
			byte[] data = ControlIn(0xC062, 0, 0, 4);

			if (null == data || data.Length != 4)
				throw new IOException("Error in GetCurrentCigaretteDisplayedSize.");

			// The four bytes are read as a float in host byte order, the same form the setter
			// sends.
			return BitConverter.ToSingle(data, 0);
		}


		public void SetCurrentCigaretteDisplayedSize(float value)
		{
			if (!ControlOut(
					0x4062,
					0,
					0,
					BitConverter.GetBytes(value)))
				throw new IOException("Error in SetCurrentCigaretteDisplayedSize.");
		}


		bool SendSyncID(byte id)
		{
			return ControlOut(
				0x4099,
				id,
				0);
		}


		public bool OnSetDeviceState(DeviceID device, byte state)
		{		
			// The state travels in the setup value and the device ID in the index.
			return ControlOut(
				0x4040,
				state,
				(byte)device);
		}


		public bool OnEnterTradeShowMode()
		{
			return ControlOut(
				   0x4050,
				   1,
				   0);
		}


		public bool OnExitTradeShowMode()
		{
			return ControlOut(
				   0x4050,
				   0,
				   0);
		}


		public bool OnSetActuatorMin(DeviceID actuator, int min)
		{
			ConstrainActuatorPosition(ref min);
			return ControlOut(
					0x4060,
					min,
					(int)actuator);
		}


		public bool OnSetActuatorMax(DeviceID actuator, int max)
		{
			ConstrainActuatorPosition(ref max);
			return ControlOut(
					0x4061,
					max,
					(int)actuator);
		}


		public bool OnSetCalibrationMode(bool on)
		{
			return ControlOut(
					  0x4070,
					  on ? 1 : 0,
					  0);
		}


		bool IsActuator(DeviceID device)
		{
			// True only for Intake through Ejector. Pump, valves, vibrator, flame and cigarette
			// size are not actuators.
			return DeviceID.MinActuator <= device && device <= DeviceID.MaxActuator;
		}


		/// <summary>
		/// Clamps the position to 0-1024 before it is sent, so -5 becomes 0 and 2000 becomes 1024.
		/// </summary>
		void ConstrainActuatorPosition(ref int pos)
		{
			if (pos < 0)
				pos = 0;
			if (pos > 1024)
				pos = 1024;
		}


		#region Synchroniaztion Management
		// A callback to get an apples to apples measurement of System and Driver clock time
		SychronizationTimeSource syncTimeSource;						// <-- what function call returns the sync time


		/// <summary>
		/// Paired with the time taken just before the send. Both readings come from the same
		/// callback, so system and driver times can be compared.
		/// </summary>
		DateTime timeSent;												// <-- the system time after the sync ID request was sent


		byte nextSequenceNumber;										// <-- waiting for this sequnce number
		
		
		int nextLoopBackTest;											// <-- when we test next for Sync ID

		
		/// <summary>
		/// 10000 ticks is 1 ms. A sync ID send that takes longer than this gives no usable clock
		/// pairing.
		/// </summary>
		static readonly TimeSpan SynchronizationTolerance = new TimeSpan(10000); // <-- amount of tolerance in time between driver and system before bad

		
		byte currentSyncID = 0;											// <-- the SyncId verifying ready for sampling


		/// <summary>
		/// Sync IDs cycle through 10 to 100. Zero in currentSyncID means no sync is currently
		/// verified.
		/// </summary>
		byte nextSyncID = 10;											// <-- where we start on our sync ID sequencing
		#endregion


		#region Driver Servicing
		/// <summary>
		/// Event signalled when the pipe has the next block ready
		/// </summary>
		protected override WaitHandle ServiceWaitHandle { get { lock (pipeSyncRoot) { return null != pipe ? pipe.NextBlockEvent : null; } } }
		object pipeSyncRoot = new object();
		AsyncReadWinUsbPipe pipe = null;


		/// <summary>
		/// Any synchronous protocol calls should be moved to this thread to not mess with the timing
		/// </summary>
		protected override void OnServiceDriver()
		{
			// If we can sample
			if (null != syncTimeSource)
			{
				// Only test on timeout
				if (Environment.TickCount - nextLoopBackTest > 0)
				{
					// Start next loop back test
					nextLoopBackTest = Environment.TickCount + 5000;

					// Get next Sync ID
					currentSyncID = nextSyncID;

					// Advance to next Sync ID Request
					nextSyncID++;

					// Round-Robin Sync ID's
					if (nextSyncID > 100)
						nextSyncID = 10;
					
					// Record the time
					DateTime timeReceived = syncTimeSource();

					// Send the SYNC ID
					if (SendSyncID(currentSyncID))
					{
						// Record time after packet out
						timeSent = syncTimeSource();

						// Is this a valid request given the transmission time?
						if ((timeSent - timeReceived) > SynchronizationTolerance)
						{
							// retry much sooner
							nextLoopBackTest = Environment.TickCount + 1000;
							// The send took longer than the tolerance, so this ID is not trusted.
							// The test is retried in 1 s instead of 5 s.
							currentSyncID = 0; // <-- we're just starting
						}
					}
					else
						currentSyncID = 0;
				}
			}

			// Read the set of data samples from the double buffered pipe, and convert
			// to a queue of messages available to the device.
			byte[] buffer = null;
			lock (pipeSyncRoot)
			{
				if (null == pipe)
					return;

				buffer = pipe.ReadNext();
			}

			// A null or empty read means no block was ready, and nothing is queued.
			if (null == buffer)
				return;

			if (0 == buffer.Length)
				return;

			// Interlocked queue management on eventual events
			lock (messageQueueSyncRoot)
			{
				// If we're over 10000, the application queue is probably hung, 
				// flag the entire queue is lost and begin accepting new data again.
				if (messageQueue.Count > 10000)
				{
					messageQueue.Clear();
					messageQueue.Add(new StreamMessage.DataLostItem(
											string.Format("FinePointe NAM instrument '{0}' queue overflow.", InstanceId),
											null));

					// Dump the data and don't service it.
					return;
				}

				// Copy the Data in each message out, decode and send them all to the next queue
				for (int offset = 0; offset < buffer.Length; offset += StreamMessage.ByteSize)
				{
					StreamMessage msg = null;

					// The first byte of every 18-byte record selects its decoder. Types 1, 2 and 3
					// are decoded as state, device-state and calibration messages. Any other value
					// is read as a Vector whose first byte is its sequence number. This works only
					// because tracked sequence numbers stay within 16-255 and so never equal a
					// message type.
					switch (buffer[offset])
					{
					// State change message
					case StreamMessage.StateChangeMessage.MessageType:
						msg = new StreamMessage.StateChangeMessage(buffer, offset);
						break;
					case StreamMessage.DeviceStateMessage.MessageType:
						msg = new StreamMessage.DeviceStateMessage(buffer, offset);
						break;;
					case StreamMessage.CalibrationStateMessage.MessageType:
						msg = new StreamMessage.CalibrationStateMessage(buffer, offset);
						break;

					// Vector message
					default:
						var vector = new StreamMessage.Vector(buffer, offset);
						msg = vector;
						TestSynchronize(vector.SyncID);
						TestSequenceNumber(vector.Sequence);
						break;
					}

					messageQueue.Add(msg);
				}
			}
		}


		/// <param name="syncId"></param>
		void TestSynchronize(byte syncId)
		{
			if (0 != currentSyncID && syncId == currentSyncID)
			{
				currentSyncID = 0;
				messageQueue.Add(new StreamMessage.SynchronizeItem(timeSent));
			}
		}


		/// <param name="sequence"></param>
		void TestSequenceNumber(byte sequence)
		{
			// A zero expected number means tracking was reset. Whatever sequence arrives is
			// accepted as the new starting point.
			if (0 == nextSequenceNumber)
				nextSequenceNumber = sequence;

			else if (sequence != nextSequenceNumber)
			{
				Debug.WriteLine(string.Format("SequenceError Detected : {0}, {1}", nextSequenceNumber, sequence));

				// This is called only from inside the messageQueueSyncRoot lock in
				// OnServiceDriver. The error marker is queued just before the vector that exposed
				// the gap.
				messageQueue.Add(new StreamMessage.SequenceError());

				// Restart sequence tracking with the next vector
				nextSequenceNumber = 0;

				// force next loopback test to be much sooner
				if (0 == currentSyncID)
					nextLoopBackTest = Environment.TickCount;
				// Returns without advancing, because the expected number was reset to 0 and the
				// next vector re-seeds it.
				return;
			}
			
			// Allow 16-255 in the circle
			nextSequenceNumber++;

			// Keeps the tracked sequence within 16-255. After 255 the byte wraps to 0 and is
			// lifted to 16, so the expected order runs 254, 255, 16, 17. Zero stays reserved to
			// mean "not tracking".
			if (nextSequenceNumber < 16)
				nextSequenceNumber = 16;
		}
		#endregion


		/// <summary>
		/// We only follow this protocol on the single instrument interface at alt 1
		/// </summary>
		public bool StartSampling(SychronizationTimeSource syncTimeSource)
		{
			// Sampling can be started only once. A second start without StopSampling throws.
			if (null != pipe)
				throw new InvalidOperationException();

			// Records left from an earlier session are dropped.
			lock (messageQueueSyncRoot)
				messageQueue.Clear();

			// Resets the sync and sequence tracking so the new stream re-seeds them. Setting
			// nextLoopBackTest to now makes the first sync test run on the next service pass.
			currentSyncID = 0;
			nextSyncID = 10;
			nextSequenceNumber = 0;
			this.syncTimeSource = syncTimeSource;
			nextLoopBackTest = Environment.TickCount;
			
			// Find the interface
			IntPtr hInterface = GetAssociatedInterface(0);
			// The stream pipe exists only on alternate setting 1. If the switch fails, no pipe is
			// created and the method returns false.
			if (WinUsb_SetCurrentAlternateSetting(hInterface, 1))
			{
				// Prepare if needed
				if (null == streamBlocks)
				{
					// 20 blocks of 360 bytes each. Each block holds 20 records of 18 bytes.
					streamBlocks = new AsyncReadWinUsbPipe.Block[20];
					for (int i = 0; i < streamBlocks.Length; i++)
						streamBlocks[i] = new AsyncReadWinUsbPipe.Block(360);
				}
				
				// With 20 blocks this gives 20 * 20 * 15 = 6000 bytes for the pipe. The check
				// below only matters if the block count were zero.
				uint pipeBufferSize = 20 * (uint)streamBlocks.Length * 15;

				// Absolute Minimal value check
				if (pipeBufferSize < 20)
					pipeBufferSize = 20;

				// Now we can abort and flush and replace the new pipe!
				lock (pipeSyncRoot)
				{
					// Create the pipe to the device
					pipe = new AsyncReadWinUsbPipe(this, hInterface, 1, 0,
					                                PipeType.Interrupt, PipePolicy.RawIO,
					                                pipeBufferSize,	streamBlocks);
				}

				AddToServiceThread(this);

				return true;
			}
			return false;
		}


		/// <summary>
		/// We only follow this protocol on the single instrument interface at alt 1
		/// </summary>
		public void StopSampling()
		{
			currentSyncID = 0;

			// Now we can abort and flush and replace the new pipe!
			AsyncReadWinUsbPipe p = null;
			// The pipe is aborted and the field cleared under the lock. The service thread then
			// sees null and stops reading before the pipe is disposed.
			lock (pipeSyncRoot)
			{
				p = pipe;
				if (null != p)
				{
					// This Abort must happen first
					p.Abort();
				}
				pipe = null;
			}

			// Dispose runs outside pipeSyncRoot, so the service thread is never held waiting on
			// that lock while the pipe shuts down.
			if (null != p)
			{
				// We cannot have locks in this!
				p.Dispose();
			}

			// Find the interface
			IntPtr hInterface = GetAssociatedInterface(0);

			// Return to alternate setting 0
			WinUsb_SetCurrentAlternateSetting(hInterface, 0);
		}


		#region "Buffer management"
		/// <summary>
		/// This is our backing store for our own blocks on this pipe
		/// </summary>
		AsyncReadWinUsbPipe.Block[] streamBlocks = null;


		object messageQueueSyncRoot = new object();
		List<StreamMessage> messageQueue = new List<StreamMessage>();


		/// <summary>
		/// Hands the queued messages to the caller and starts a new queue
		/// </summary>
		public IEnumerable<StreamMessage> Read()
		{
			// When not sampling, an empty sequence is returned and the queue is left in place.
			if (null == pipe)
				return new StreamMessage[] { };

			lock (messageQueueSyncRoot)
			{
				var q = messageQueue;
				// The caller takes ownership of the returned list. New messages go into a fresh
				// list, so the returned one is never changed afterwards.
				messageQueue = new List<StreamMessage>();
				return q;
			}
		}
		#endregion
	}
}
