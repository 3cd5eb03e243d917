/*
 * Drives a USB instrument through WinUSB. A stream of fixed 18-byte records is read from an
 * interrupt pipe and parsed into StreamMessage objects, while settings, calibration, nebulizer,
 * flow, regulator and display commands go out as vendor control transfers carrying small
 * descriptors made of a length byte, a tag byte and a payload. StartSampling switches the
 * interface to alternate setting 1, opens the pipe and registers the driver with the service
 * thread. Each OnServiceDriver pass then parses the next pipe block into a shared queue, and Read
 * hands the caller everything queued so far. Two locks guard the shared state, one for the pipe
 * and one for the queue. When a time source is given, each service pass may also send a sync ID,
 * and the Flow record that echoes it yields a Synchronize message; StopSampling or Dispose tears
 * the pipe down and returns the interface to alternate setting 0.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Collections.Generic;

#pragma warning disable 1591, 0419
namespace Melvilor.Station.Driver
{	
	#region Melvilor.Station.Drivers.FinePointeTowerDriver
	/// <summary>
	/// 
	/// </summary>
	public class FinePointeTowerDriver : WinUsbDevice
	{
		#region Fields (17) 

		/// <summary>
		/// 
		/// </summary>
		public const int MaximumPorts = 12;
		/// <summary>
		/// Six bytes: the length byte, the tag byte and one 4-byte float.
		/// </summary>
		private const int CalibratorVolumeDescriptorLength = 6;
		/// <summary>
		/// 27 bytes: 2 header bytes, an 8-byte date, a 1-byte port number and four 4-byte floats (2
		/// + 8 + 1 + 16).
		/// </summary>
		private const int SignalCalibrationByteSize = 27;
		/// <summary>
		/// 50 bytes: 2 header bytes plus three calibrations of four floats each (2 + 3 × 16).
		/// </summary>
		private const int PressureCalibrationByteSize = 50;
		/// <summary>
		/// Ten bytes: 2 header bytes plus a volume float and a duration float.
		/// </summary>
		private const int NebulizerSettingsDescriptorLength = 10;
		/// <summary>
		/// 98 bytes: 2 header bytes plus two 24-character lines at 2 bytes per UTF-16 code unit (2
		/// + 48 + 48).
		/// </summary>
		private const int SetDisplayPageDescriptorLength = 98;
		/// <summary>
		/// Fourteen bytes: 2 header bytes plus three floats; GetFlowRate2 also asks for this
		/// length.
		/// </summary>
		private const int FlowDescriptorLength = 14;
		private const int FlowDescriptor2Length = 14;
		/// <summary>
		/// Seven bytes: 2 header bytes, a 4-byte target pressure and 1 mode byte.
		/// </summary>
		private const int RegulatorSettingsDescriptorLength = 7;
		/// <summary>
		/// Lock for the pipe field. StartSampling, StopSampling, Dispose, ServiceWaitHandle and
		/// OnServiceDriver all read or swap the pipe under it.
		/// </summary>
		private object pipeSyncRoot = new object();
		/// <summary>
		/// Non-null only between a successful StartSampling and the next StopSampling or Dispose; a
		/// null value means the driver isn't streaming.
		/// </summary>
		private WinUsbDevice.AsyncReadWinUsbPipe pipe = null;
		/// <summary>
		/// Host time read just after the most recent sync ID was sent; TestSynchronize places it in
		/// the Synchronize message once the echo arrives.
		/// </summary>
		private DateTime timeSent;
		/// <summary>
		/// Sync ID awaiting its echo in a Flow record, or 0 when none is pending.
		/// </summary>
		private byte currentSyncID = 0;
		/// <summary>
		/// ID to use for the next loopback sync; it cycles through 10 to 100.
		/// </summary>
		private byte nextSyncID = 10;
		/// <summary>
		/// Environment.TickCount value after which the next loopback sync is due.
		/// </summary>
		private int nextLoopBackTest;
		/// <summary>
		/// Sequence number expected in the next Flow record; 0 means no expectation yet, so the
		/// next record sets it.
		/// </summary>
		private byte nextSequenceNumber;
		/// <summary>
		/// Parsed messages waiting for Read. Guarded by messageQueueSyncRoot, and replaced by a new
		/// list on each Read.
		/// </summary>
		private List<StreamMessage> messageQueue = new List<StreamMessage>();
		/// <summary>
		/// Lock for messageQueue. TestSynchronize and TestSequenceNumber add to the queue without
		/// taking it, because they run inside OnServiceDriver's hold of this lock.
		/// </summary>
		private object messageQueueSyncRoot = new object();

		/// <summary>
		/// 
		/// </summary>
		public static readonly WindowsDevice.DeviceType DeviceDescription = new WindowsDevice.DeviceType(
			"{ca24c467-6f4b-413f-a6d6-bd67389eb4b2}", "0011", "FinePointe Tower", typeof(FinePointeTowerDriver));

		/// <summary>
		/// Host clock supplied by the caller of StartSampling; when it is null, loopback
		/// synchronization is skipped.
		/// </summary>
		private FinePointeTowerDriver.SychronizationTimeSource syncTimeSource;
		/// <summary>
		/// One millisecond: a sync send whose bracketing clock reads differ by more than this is
		/// discarded.
		/// </summary>
		private static readonly TimeSpan SynchronizationTolerance = new TimeSpan(TimeSpan.TicksPerMillisecond);
		/// <summary>
		/// Read buffers handed to the pipe, allocated on the first StartSampling and reused by
		/// later sessions.
		/// </summary>
		private WinUsbDevice.AsyncReadWinUsbPipe.Block[] streamBlocks = null;
		#endregion Fields 

		#region Constructors (2) 

		/// <summary>
		/// 
		/// </summary>
		/// <param name="path"></param>
		/// <param name="deviceInstanceId"></param>
		/// <param name="typeClass"></param>
		public FinePointeTowerDriver(string path, string deviceInstanceId, Guid typeClass) :
			base(path, deviceInstanceId, typeClass, 1024)
		{
			// Rejects a device interface class that isn't this driver's, so the driver can't be
			// bound to another kind of device.
			if (typeClass != DeviceDescription.ClassID)
				throw new ArgumentException();
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="path"></param>
		/// <param name="deviceInstanceId"></param>
		public FinePointeTowerDriver(string path, string deviceInstanceId) : this (path, deviceInstanceId, DeviceDescription.ClassID) { }

		#endregion Constructors 

		#region Messages (3) 

		/// <summary>
		/// 
		/// </summary>
		public abstract class StreamMessage
		{
			#region Constants (1) 

			/// <summary>
			/// 
			/// </summary>
			public const int ByteSize = 0x12;

			#endregion Constants 

			#region Constructors (1) 

			/// <summary>
			/// 
			/// </summary>
			protected StreamMessage() { }

			#endregion Constructors 

			#region Messages (10) 

			/// <summary>
			/// 
			/// </summary>
			public class Status : StreamMessage
			{
				#region Constants (1) 

				/// <summary>
				/// 
				/// </summary>
				public const byte MessageType = 0x02;

				#endregion Constants 

				#region Fields (3) 

				private SystemStatus status;
				private float pbarometric;
				private float nebulizerRemaining;

				#endregion Fields 

				#region Constructors (2) 

				/// <summary>
				/// 
				/// </summary>
				/// <param name="bufferData"></param>
				/// <param name="offset"></param>
				public Status(byte[] bufferData, int offset)
				{
					// Skips the type byte and one further byte; the status word follows at +2, the
					// port mask at +4, barometric pressure at +6 and nebulizer remaining at +10,
					// using 14 of the 18 record bytes.
					offset += 2;
					this.status = (SystemStatus)BitConverter.ToInt16(bufferData, offset);
					offset += 2;
					this.IsPortConnected = new bool[MaximumPorts];
					short mask = BitConverter.ToInt16(bufferData, offset);
					// Bit i of the mask gives port i, for 12 ports; for example a mask of 0x0005
					// marks ports 0 and 2 as connected and all others as not.
					for (int i = 0; i < this.IsPortConnected.Length; i++, mask >>= 1)
					{
						this.IsPortConnected[i] = (mask & 0x01) != 0;
					}
					offset += 2;
					// Multi-byte fields are read with BitConverter, so they follow the host's byte
					// order.
					this.pbarometric = BitConverter.ToSingle(bufferData, offset);
					offset += 4;
					this.nebulizerRemaining = BitConverter.ToSingle(bufferData, offset);
					offset += 4;
				}

				/// <summary>
				/// 
				/// </summary>
				/// <param name="status"></param>
				/// <param name="pbarometric"></param>
				public Status(SystemStatus status, float pbarometric)
				{
					// This constructor leaves IsPortConnected null and NebulizerRemaining at zero.
					this.status = status;
					this.pbarometric = pbarometric;
				}

				#endregion Constructors 

				#region Properties (4) 

				/// <summary>
				/// 
				/// </summary>
				public SystemStatus StatusCode { get { return this.status; } }
				/// <summary>
				/// 
				/// </summary>
				public bool[] IsPortConnected { get; private set; }
				/// <summary>
				/// 
				/// </summary>
				public float BarometricPressure { get { return this.pbarometric; } }
				/// <summary>
				/// 
				/// </summary>
				public float NebulizerRemaining { get { return this.nebulizerRemaining; } }

				#endregion Properties 

				#region Methods (1) 

				/// <summary>
				/// 
				/// </summary>
				/// <param name="patm"></param>
				public void ChangeSignal(float patm)
				{
					// Overwrites the stored pressure on this instance, so every holder of the same
					// message sees the new value.
					this.pbarometric = patm;
				}

				#endregion Methods 
			}

			/// <summary>
			/// 
			/// </summary>
			public class FlowRegulator : StreamMessage
			{
				#region Constants (2) 

				/// <summary>
				/// 
				/// </summary>
				public const byte InFlowMessageType = 0x07;
				/// <summary>
				/// 
				/// </summary>
				public const byte OutFlowMessageType = 0x08;

				#endregion Constants 

				#region Constructors (2) 

				/// <summary>
				/// 
				/// </summary>
				/// <param name="data"></param>
				/// <param name="offset"></param>
				public FlowRegulator(byte[] data, int offset)
				{
					// Layout: the type byte (7 or 8) decides inflow or outflow, then flow float at
					// +1, pressure float at +5, 16-bit duty at +9 and signed 16-bit error at +11,
					// 13 bytes in all.
					this.IsInFlow = data[offset] == InFlowMessageType;
					this.IsOutFlow = data[offset] == OutFlowMessageType;
					++offset;
					this.FlowLperMin = BitConverter.ToSingle(data, offset);
					offset += 4;
					this.PressurecmH2O = BitConverter.ToSingle(data, offset);
					offset += 4;
					this.Duty = BitConverter.ToUInt16(data, offset);
					offset += 2;
					this.Error = BitConverter.ToInt16(data, offset);
					offset += 2;
				}

				/// <summary>
				/// 
				/// </summary>
				/// <param name="isInFlow"></param>
				/// <param name="flow"></param>
				/// <param name="pressure"></param>
				/// <param name="duty"></param>
				/// <param name="error"></param>
				public FlowRegulator(bool isInFlow, float flow, float pressure, int duty, int error)
				{
					// Exactly one of IsInFlow and IsOutFlow is set here, unlike the byte
					// constructor, where a type byte other than 7 or 8 would leave both false.
					this.IsInFlow = isInFlow;
					this.IsOutFlow = !isInFlow;
					this.FlowLperMin = flow;
					this.PressurecmH2O = pressure;
					this.Duty = duty;
					this.Error = error;
				}

				#endregion Constructors 

				#region Properties (5) 

				/// <summary>
				/// 
				/// </summary>
				public bool IsInFlow { get; private set; }
				/// <summary>
				/// 
				/// </summary>
				public bool IsOutFlow { get; private set; }
				/// <summary>
				/// 
				/// </summary>
				public float FlowLperMin { get; private set; }
				/// <summary>
				/// 
				/// </summary>
				public float PressurecmH2O { get; private set; }
				/// <summary>
				/// 
				/// </summary>
				public int Duty { get; private set; }
				/// <summary>
				/// 
				/// </summary>
				public int Error { get; private set; }

				#endregion Properties 

				#region Methods (1) 

				/// <summary>
				/// 
				/// </summary>
				/// <param name="flow"></param>
				/// <param name="pressure"></param>
				public void ChangeSignals(float flow, float pressure)
				{
					// Replaces flow and pressure in place; duty and error keep their values.
					this.FlowLperMin = flow;
					this.PressurecmH2O = pressure;
				}

				#endregion Methods 
			}

			/// <summary>
			/// 
			/// </summary>
			public class Regulator : StreamMessage
			{
				#region Constants (2) 

				/// <summary>
				/// 
				/// </summary>
				public const byte InFlowMessageType = 5;
				/// <summary>
				/// 
				/// </summary>
				public const byte OutFlowMessageType = 6;

				#endregion Constants 

				#region Constructors (1) 

				/// <summary>
				/// 
				/// </summary>
				/// <param name="data"></param>
				/// <param name="offset"></param>
				public Regulator(byte[] data, int offset)
				{
					// Layout: the type byte (5 or 6), then flow float at +1, reservoir pressure
					// float at +5, pump duty at +9, pump error at +11, leak duty at +13 and leak
					// error at +15, 17 bytes in all.
					this.IsInFlow = data[offset] == InFlowMessageType;
					this.IsOutFlow = data[offset] == OutFlowMessageType;
					++offset;
					this.FlowLperMin = BitConverter.ToSingle(data, offset);
					offset += 4;
					this.ReservoirPressure = BitConverter.ToSingle(data, offset);
					offset += 4;
					this.PumpDuty = BitConverter.ToUInt16(data, offset);
					offset += 2;
					this.PumpError = BitConverter.ToInt16(data, offset);
					offset += 2;
					this.LeakDuty = BitConverter.ToUInt16(data, offset);
					offset += 2;
					this.LeakError = BitConverter.ToInt16(data, offset);
					offset += 2;
				}

				#endregion Constructors 

				#region Properties (7) 

				/// <summary>
				/// 
				/// </summary>
				public bool IsInFlow { get; private set; }
				/// <summary>
				/// 
				/// </summary>
				public bool IsOutFlow { get; private set; }
				/// <summary>
				/// 
				/// </summary>
				public float FlowLperMin { get; private set; }
				/// <summary>
				/// 
				/// </summary>
				public float ReservoirPressure { get; private set; }
				/// <summary>
				/// 
				/// </summary>
				public ushort PumpDuty { get; private set; }
				/// <summary>
				/// 
				/// </summary>
				public ushort LeakDuty { get; private set; }
				/// <summary>
				/// 
				/// </summary>
				public short PumpError { get; private set; }
				/// <summary>
				/// 
				/// </summary>
				public short LeakError { get; private set; }

				#endregion Properties 
			}

			/// <summary>
			/// 
			/// </summary>
			public class Flow : StreamMessage
			{
				#region Constructors (2) 

				/// <summary>
				/// 
				/// </summary>
				/// <param name="data"></param>
				/// <param name="offset"></param>
				public Flow(byte[] data, int offset)
				{
					// The first byte carries both the port group and the sequence: 0x60–0x7F
					// selects ports 8–11, 0x40–0x5F ports 4–7, and 0x20–0x3F ports 0–3.
					this.Sequence = data[offset++];
					if (this.Sequence >= 0x60)
						this.BasePortIndex = 8;
					else if (this.Sequence >= 0x40)
						this.BasePortIndex = 4;
					else
						this.BasePortIndex = 0;

					// Keeps the low five bits as the sequence number, 0 to 31; for example a first
					// byte of 0x45 gives base port 4 and sequence 5.
					this.Sequence &= 0x1f;
					// The second byte echoes the latest sync ID the device received, which
					// TestSynchronize compares against the pending one.
					this.SyncID = data[offset++];
					// Four floats follow at +2, +6, +10 and +14, one per port from BasePortIndex
					// upward, so the record fills all 18 bytes.
					this.FlowData = new float[4];
					this.FlowData[0] = BitConverter.ToSingle(data, offset);
					offset += 4;
					this.FlowData[1] = BitConverter.ToSingle(data, offset);
					offset += 4;
					this.FlowData[2] = BitConverter.ToSingle(data, offset);
					offset += 4;
					this.FlowData[3] = BitConverter.ToSingle(data, offset);
					offset += 4;
				}

				/// <summary>
				/// 
				/// </summary>
				/// <param name="basePortIndex"></param>
				/// <param name="flowData"></param>
				public Flow(int basePortIndex, float[] flowData)
				{
					// Keeps the caller's array reference, and Sequence and SyncID stay 0.
					this.BasePortIndex = basePortIndex;
					this.FlowData = flowData;
				}

				#endregion Constructors 

				#region Properties (4) 

				/// <summary>
				/// 
				/// </summary>
				public int BasePortIndex { get; private set; }
				/// <summary>
				/// 
				/// </summary>
				public byte Sequence { get; private set; }
				/// <summary>
				/// 
				/// </summary>
				public byte SyncID { get; private set; }
				/// <summary>
				/// 
				/// </summary>
				public float[] FlowData { get; private set; }

				#endregion Properties 

				#region Methods (1) 

				/// <summary>
				/// 
				/// </summary>
				/// <param name="basePortIndex"></param>
				/// <param name="flowData"></param>
				public void ChangeSignals(int basePortIndex, float[] flowData)
				{
					// Like the constructor, this stores the given array reference rather than a
					// copy.
					this.BasePortIndex = basePortIndex;
					this.FlowData = flowData;
				}

				#endregion Methods 

				#region Methods (1) 

				// Public Methods (1) 

				/// <summary>
				/// 
				/// </summary>
				/// <param name="firstByte"></param>
				/// <returns></returns>
				public static bool IsMessageType(byte firstByte)
				{
					// Any first byte from 0x20 to 0x7F is a Flow record. OnServiceDriver tests
					// this before the exact type codes 0x00–0x08, which lie below that range.
					return firstByte >= 0x20 && firstByte <= 0x7F;
				}

				#endregion Methods 
			}

			/// <summary>
			/// 
			/// </summary>
			public class Pressure : StreamMessage
			{
				#region Constants (1) 

				/// <summary>
				/// 
				/// </summary>
				public const byte MessageType = 0x01;

				#endregion Constants 

				#region Constructors (2) 

				/// <summary>
				/// 
				/// </summary>
				/// <param name="data"></param>
				/// <param name="offset"></param>
				public Pressure(byte[] data, int offset)
				{
					// Layout: the type byte, then tower pressure at +1, negative reservoir at +5
					// and positive reservoir at +9, 13 bytes in all.
					++offset;
					this.Tower = BitConverter.ToSingle(data, offset);
					offset += 4;
					this.NegativeReseroir = BitConverter.ToSingle(data, offset);
					offset += 4;
					this.PositiveReseroir = BitConverter.ToSingle(data, offset);
					offset += 4;
				}

				/// <summary>
				/// 
				/// </summary>
				/// <param name="tower"></param>
				/// <param name="negativePressure"></param>
				/// <param name="positivePressure"></param>
				public Pressure(float tower, float negativePressure, float positivePressure)
				{
					// Arguments are stored as given, with negative before positive, matching the
					// record order.
					this.Tower = tower;
					this.NegativeReseroir = negativePressure;
					this.PositiveReseroir = positivePressure;
				}

				#endregion Constructors 

				#region Properties (3) 

				/// <summary>
				/// 
				/// </summary>
				public float Tower { get; private set; }
				/// <summary>
				/// 
				/// </summary>
				public float NegativeReseroir { get; private set; }
				/// <summary>
				/// 
				/// </summary>
				public float PositiveReseroir { get; private set; }

				#endregion Properties 

				#region Methods (1) 

				/// <summary>
				/// 
				/// </summary>
				/// <param name="tower"></param>
				/// <param name="negativePressure"></param>
				/// <param name="positivePressure"></param>
				public void ChangeData(float tower, float negativePressure, float positivePressure)
				{
					this.Tower = tower;
					this.NegativeReseroir = negativePressure;
					this.PositiveReseroir = positivePressure;
				}

				#endregion Methods 
			}

			/// <summary>
			/// 
			/// </summary>
			public class TnH : StreamMessage
			{
				#region Constants (1) 

				/// <summary>
				/// 
				/// </summary>
				public const byte MessageType = 0x00;

				#endregion Constants 

				#region Constructors (2) 

				/// <summary>
				/// 
				/// </summary>
				/// <param name="data"></param>
				/// <param name="offset"></param>
				public TnH(byte[] data, int offset)
				{
					// Layout: the type byte, then temperature and humidity pairs, interleaved as
					// T0, H0, T1, H1 at +1, +5, +9 and +13.
					++offset;
					Temperature = new float[2];
					Humidity = new float[2];
					Temperature[0] = BitConverter.ToSingle(data, offset);
					offset += 4;
					Humidity[0] = BitConverter.ToSingle(data, offset);
					offset += 4;
					Temperature[1] = BitConverter.ToSingle(data, offset);
					offset += 4;
					Humidity[1] = BitConverter.ToSingle(data, offset);
					offset += 4;
				}

				/// <summary>
				/// 
				/// </summary>
				/// <param name="temperature"></param>
				/// <param name="humidity"></param>
				public TnH(float[] temperature, float[] humidity)
				{
					// Stores the given array references; nothing checks their lengths.
					this.Temperature = temperature;
					this.Humidity = humidity;
				}

				#endregion Constructors 

				#region Properties (2) 

				/// <summary>
				/// 
				/// </summary>
				public float[] Temperature { get; private set; }
				/// <summary>
				/// 
				/// </summary>
				public float[] Humidity { get; private set; }

				#endregion Properties 

				#region Methods (1) 

				/// <summary>
				/// 
				/// </summary>
				/// <param name="temperature"></param>
				/// <param name="humidity"></param>
				public void ChangeSignals(float[] temperature, float[] humidity)
				{
					this.Temperature = temperature;
					this.Humidity = humidity;
				}

				#endregion Methods 
			}

			/// <summary>
			/// 
			/// </summary>
			public class Photometer : StreamMessage
			{
				#region Constants (1) 

				/// <summary>
				/// 
				/// </summary>
				public const byte MessageType = 0x04;

				#endregion Constants 

				#region Constructors (2) 

				/// <summary>
				/// 
				/// </summary>
				/// <param name="data"></param>
				/// <param name="offset"></param>
				public Photometer(byte[] data, int offset)
				{
					// Layout: the type byte, then two voltage floats at +1 and +5, 9 bytes in all.
					++offset;
					Voltage = new float[2];
					Voltage[0] = BitConverter.ToSingle(data, offset);
					offset += 4;
					Voltage[1] = BitConverter.ToSingle(data, offset);
					offset += 4;
				}

				/// <summary>
				/// 
				/// </summary>
				/// <param name="photometerVoltage"></param>
				public Photometer(float[] photometerVoltage)
				{
					// Keeps the caller's array as Voltage.
					this.Voltage = photometerVoltage;
				}

				#endregion Constructors 

				#region Properties (1) 

				/// <summary>
				/// 
				/// </summary>
				public float[] Voltage { get; private set; }

				#endregion Properties 

				#region Methods (1) 

				/// <summary>
				/// 
				/// </summary>
				/// <param name="voltage"></param>
				public void ChangeSignals(float[] voltage)
				{
					this.Voltage = voltage;
				}

				#endregion Methods 
			}

			/// <summary>
			/// 
			/// </summary>
			public class DataLost : StreamMessage
			{
				#region Constants (1) 

				/// <summary>
				/// 
				/// </summary>
				public const byte MessageType = 0x03;

				#endregion Constants 

				#region Fields (2) 

				/// <summary>
				/// Text and optional exception describing lost data; in the shown code the
				/// exception is passed as null.
				/// </summary>
				private string message;
				private Exception exception;

				#endregion Fields 

				#region Constructors (1) 

				/// <summary>
				/// 
				/// </summary>
				/// <param name="message"></param>
				/// <param name="e"></param>
				public DataLost(string message, Exception e)
				{
					// Built in two places: for device type-0x03 records, whose message includes
					// the 16-bit value at +1, and for host queue overflow.
					this.message = message;
					this.exception = e;
				}

				#endregion Constructors 

				#region Properties (2) 

				/// <summary>
				/// 
				/// </summary>
				public string Message { get { return this.message; } }
				/// <summary>
				/// 
				/// </summary>
				public Exception Exception { get { return this.exception; } }

				#endregion Properties 
			}

			/// <summary>
			/// 
			/// </summary>
			public class Synchronize : StreamMessage
			{
				#region Fields (1) 

				/// <summary>
				/// Host time taken just after the matching sync ID was sent. In the queue this
				/// message comes before the Flow record that echoed the ID.
				/// </summary>
				private DateTime time;

				#endregion Fields 

				#region Constructors (1) 

				/// <summary>
				/// 
				/// </summary>
				/// <param name="time"></param>
				public Synchronize(DateTime time)
				{
					this.time = time;
				}

				#endregion Constructors 

				#region Properties (1) 

				/// <summary>
				/// 
				/// </summary>
				public DateTime Time { get { return this.time; } }

				#endregion Properties 
			}

			/// <summary>
			/// 
			/// </summary>
			public class SequenceError : StreamMessage
			{
				#region Constructors (1) 

				/// <summary>
				/// 
				/// </summary>
				public SequenceError() { }

				#endregion Constructors 
			}

			#endregion Messages 

			#region Enumerations (1) 

			/// <summary>
			/// 
			/// </summary>
			[Flags]
			public enum SystemStatus
			{
				/// <summary>
				/// 
				/// </summary>
				TH1Enabled = 0x0001,
				/// <summary>
				/// 
				/// </summary>
				TH2Enabled = 0x0002,
				/// <summary>
				/// 
				/// </summary>
				NebulizerOn1 = 0x0004,
				/// <summary>
				/// 
				/// </summary>
				NebulizerOn2 = 0x0008,
				/// <summary>
				/// 
				/// </summary>
				NebulizerOn3 = 0x0010,
				/// <summary>
				/// 
				/// </summary>
				NebulizerOn4 = 0x0020,
				/// <summary>
				/// 
				/// </summary>
				NebulizerError = 0x0040,
				/// <summary>
				/// 
				/// </summary>
				NebulizerConnected = 0x0080,
				/// <summary>
				/// 
				/// </summary>
				PlayEnabled = 0x0100,
				/// <summary>
				/// 
				/// </summary>
				PlayState = 0x0200
			}

			#endregion Enumerations 
		}

		#endregion Messages 

		#region Enumerations (3) 

		/// <summary>
		/// 
		/// </summary>
		public enum ValveMode
		{
			/// <summary>
			/// 
			/// </summary>
			Off,
			/// <summary>
			/// 
			/// </summary>
			Charge,
			/// <summary>
			/// 
			/// </summary>
			Release,
			/// <summary>
			/// 
			/// </summary>
			InFlowLeak,
			/// <summary>
			/// 
			/// </summary>
			OutFlowLeak,
			/// <summary>
			/// 
			/// </summary>
			InFlowValve,
			/// <summary>
			/// 
			/// </summary>
			OutFlowValve,
			/// <summary>
			/// 
			/// </summary>
			InFlowPump,
			/// <summary>
			/// 
			/// </summary>
			OutFlowPump,
			/// <summary>
			/// 
			/// </summary>
			Unknown,
		}

		/// <summary>
		/// 
		/// </summary>
		public enum Diagnostic
		{
			/// <summary>
			/// 
			/// </summary>
			QueueSize,
			/// <summary>
			/// 
			/// </summary>
			NackIn,
			/// <summary>
			/// 
			/// </summary>
			NackOut,
		}

		#endregion Enumerations 

		#region Public Methods (34) 

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public override BootLoaderInterface CreateBootLoaderInterface()
		{
			// Uses the same DeviceDescription whose ClassID the constructor checks.
			return new WindowsDevice.BootLoaderInterfaceV200(this, DeviceDescription);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public override bool Open()
		{
			// Opens the path given at construction.
			return Open(this.DevicePath);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose(bool disposing)
		{
			// The pipe is taken out under the lock and disposed after release, so a service pass
			// or ServiceWaitHandle that takes the lock later sees null, not a disposed pipe.
			if (disposing)
			{
				WinUsbDevice.AsyncReadWinUsbPipe saved = null;
				lock (this.pipeSyncRoot)
				{
					saved = this.pipe;
					this.pipe = null;
				}

				if (saved != null)
				{
					saved.Dispose();
				}
			}

			// Returns the interface to alternate setting 0 on every call, disposing or not; a
			// failure is only logged, so base.Dispose still runs.
			try
			{
				IntPtr deviceHandle = this.GetAssociatedInterface(0);
				if (deviceHandle != IntPtr.Zero)
				{
					WinUsbDevice.WinUsb_SetCurrentAlternateSetting(deviceHandle, 0);
				}
			}
			catch (Exception e)
			{
				Debug.WriteLine("Exception during FinePointeTowerDriver.Dispose(): " + e.Message);
			}

			// Base disposal runs last, after the interface handle has been used above.
			base.Dispose(disposing);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="syncTimeSource"></param>
		/// <returns></returns>
		public bool StartSampling(SychronizationTimeSource syncTimeSource)
		{
			// Starting twice without StopSampling throws, because a live pipe would be replaced.
			if (pipe != null)
				throw new InvalidOperationException();

			// Records left from an earlier session are dropped.
			lock (messageQueueSyncRoot)
				messageQueue.Clear();

			// A sync echo left over from an earlier session can't match, because nothing is
			// pending.
			this.currentSyncID = 0;
			// Sync IDs cycle from 10 through 100 and then wrap back to 10, so 0 is never sent and
			// can serve as "no sync pending".
			this.nextSyncID = 10;
			// No sequence expectation yet; the first Flow record sets it.
			this.nextSequenceNumber = 0;
			this.syncTimeSource = syncTimeSource;
			// Makes a loopback sync due on the first service pass.
			this.nextLoopBackTest = Environment.TickCount;
			IntPtr deviceHandle = this.GetAssociatedInterface(0);
			// The interrupt stream pipe belongs to alternate setting 1; if the switch fails, no
			// pipe is created and false is returned.
			byte alternateInterfaceNumber = 1;
			if (!WinUsb_SetCurrentAlternateSetting(deviceHandle, alternateInterfaceNumber))
			{
				return false;
			}

			// Buffers survive StopSampling and are reused, each sized for eight 18-byte records
			// (144 bytes).
			if (this.streamBlocks == null)
			{
				this.streamBlocks = new WinUsbDevice.AsyncReadWinUsbPipe.Block[10];
				for (int i = 0; i < this.streamBlocks.Length; i++)
					this.streamBlocks[i] = new WinUsbDevice.AsyncReadWinUsbPipe.Block(18 * 8);
			}

			// With 10 blocks this is 8 × 10 × 4 = 320 bytes; the 20-byte floor only applies when
			// the block count is small.
			uint transferSize = (uint)(8 * this.streamBlocks.Length * 4);
			if (transferSize < 20)
				transferSize = 20;
			// The pipe is published under the lock that ServiceWaitHandle and OnServiceDriver use
			// to read it.
			lock (this.pipeSyncRoot)
			{
				pipe = new WinUsbDevice.AsyncReadWinUsbPipe(this, deviceHandle, alternateInterfaceNumber, 0, PipeType.Interrupt,
					WinUsbDevice.PipePolicy.RawIO, transferSize, this.streamBlocks);
			}

			// Registration comes last, after the pipe exists, so the service pass finds a pipe to
			// read.
			WinUsbDevice.AddToServiceThread(this);

			return true;
		}

		/// <summary>
		/// 
		/// </summary>
		protected override WaitHandle ServiceWaitHandle
		{
			// Returns null while no pipe exists, otherwise the pipe's event for the next block.
			get
			{
				lock (this.pipeSyncRoot)
				{
					if (pipe == null)
						return null;
					return pipe.NextBlockEvent;
				}
			}
		}

		/// <summary>
		/// 
		/// </summary>
		protected override void OnServiceDriver()
		{
			// Sync runs whenever a time source exists, before and apart from reading data.
			if (this.syncTimeSource != null)
			{
			// Keep system time sync with the device;
				if (Environment.TickCount - this.nextLoopBackTest > 0)
				{
					// A loopback sync is attempted every 5 s. Environment.TickCount is a signed
					// millisecond counter that wraps after about 24.9 days of uptime, so the
					// times are compared by their difference.
					this.nextLoopBackTest = Environment.TickCount + 5000;
					// The chosen ID becomes pending before sending, so an echo arriving during the
					// send can already match.
					this.currentSyncID = this.nextSyncID;
					++this.nextSyncID;
					// Example: after 100 is used, the next ID is 10 again, so IDs stay in 10..100.
					if (this.nextSyncID > 100)
						this.nextSyncID = 10;
					// The host clock is read before and after the send; the reading after is the
					// time kept for the Synchronize message.
					DateTime now = this.syncTimeSource();
					if (this.SendSyncID(this.currentSyncID))
					{
						this.timeSent = this.syncTimeSource();
						// Example: now at t and timeSent at t + 3 ms exceeds the 1 ms tolerance,
						// so the ID is dropped and a new attempt is due in 1 s rather than 5 s.
						if (this.timeSent - now > SynchronizationTolerance)
						{
							this.nextLoopBackTest = Environment.TickCount + 1000;
							this.currentSyncID = 0;
						}
					}
					else
					{
						// A failed send leaves nothing pending; the next attempt waits the full 5
						// s.
						this.currentSyncID = 0;
					}
				}
			}

			byte[] data = null;
			// ReadNext is called under the pipe lock so StopSampling or Dispose can't clear the
			// pipe between the null check and the read.
			lock (this.pipeSyncRoot)
			{
				if (this.pipe == null)
					return;
				data = this.pipe.ReadNext();
			}

			// If data is null, the block wasn't filled this time. Just try again later.
			if (data == null)
				return;

		// If data is empty, the device has indicated the end of the stream. Return with
		// no messages.
			if (data.Length == 0)
				return;

			// Held for the whole parse, so Read swaps the list either before or after a block,
			// never in the middle of one.
			lock (this.messageQueueSyncRoot)
			{
				// Past 10,000 unread messages the queue is emptied, one DataLost message is left,
				// and the block just read is discarded.
				if (this.messageQueue.Count > 10000)
				{
					this.messageQueue.Clear();
					this.messageQueue.Add(new StreamMessage.DataLost(
						string.Format("FinePointe Tower instrument '{0}' queue overflow.", this.InstanceId), null));
					return;
				}

				// Steps through the block in 18-byte records; a block of 144 bytes gives 8 records
				// at offsets 0, 18, ..., 126.
				for (int index = 0; index < data.Length; index += StreamMessage.ByteSize)
				{
					StreamMessage newMessage = null;
					// Checked first, because the Flow range 0x20–0x7F doesn't overlap the exact
					// type codes handled by the switch.
					if (StreamMessage.Flow.IsMessageType(data[index]))
					{
						StreamMessage.Flow flowMessage = new StreamMessage.Flow(data, index);
						newMessage = flowMessage;
						// Any Synchronize message is queued before this Flow record, which is
						// added at the end of the loop body.
						this.TestSynchronize(flowMessage.SyncID);
						// Only Flow records carry a sequence number, so only they are checked for
						// gaps.
						this.TestSequenceNumber(flowMessage.Sequence);
					}
					else switch(data[index])
					{
					// Each case hands the record offset to a parsing constructor that starts at
					// its type byte.
					case StreamMessage.Status.MessageType:
						newMessage = new StreamMessage.Status(data, index);
						break;
					// Device-reported loss: the 16-bit value after the type byte goes into the
					// message text.
					case StreamMessage.DataLost.MessageType:
						newMessage = new StreamMessage.DataLost(
							string.Format("Data Lost in FinePointe Tower Unit : {0}", BitConverter.ToInt16(data, index + 1)),
							null);
						break;
					case StreamMessage.Pressure.MessageType:
						newMessage = new StreamMessage.Pressure(data, index);
						break;
					case StreamMessage.TnH.MessageType:
						newMessage = new StreamMessage.TnH(data, index);
						break;
					// Types 5 and 6 share one parser, which sets IsInFlow or IsOutFlow from the
					// byte.
					case StreamMessage.Regulator.InFlowMessageType:
					case StreamMessage.Regulator.OutFlowMessageType:
						newMessage = new StreamMessage.Regulator(data, index);
						break;
					// Types 7 and 8 share one parser, like the Regulator pair.
					case StreamMessage.FlowRegulator.InFlowMessageType:
					case StreamMessage.FlowRegulator.OutFlowMessageType:
						newMessage = new StreamMessage.FlowRegulator(data, index);
						break;
					case StreamMessage.Photometer.MessageType:
						newMessage = new StreamMessage.Photometer(data, index);
						break;
					// Unrecognized records are only logged and produce no message.
					default:
						Debug.WriteLine(string.Format("Unknown Stream Message Detected : {0}", data[index]));
						break;
					}
					
					// Only successfully parsed records are queued.
					if (newMessage != null)
						this.messageQueue.Add(newMessage);
				}
			}
		}

		/// <summary>
		/// 
		/// </summary>
		public void StopSampling()
		{
			// Clears any pending sync so a late echo can't produce a Synchronize message.
			this.currentSyncID = 0;
			WinUsbDevice.AsyncReadWinUsbPipe saved = null;
			lock (this.pipeSyncRoot)
			{
				saved = this.pipe;
				// The pipe is aborted and cleared while the lock is held, so a later service pass
				// finds null and returns; disposal happens after the lock is released.
				if (saved != null)
					saved.Abort();
				this.pipe = null;
			}

			if (saved != null)
			{
				saved.Dispose();
			}

			// Returns the interface to alternate setting 0, the reverse of StartSampling's switch
			// to setting 1; the result isn't checked.
			IntPtr deviceHandle = this.GetAssociatedInterface(0);
			WinUsbDevice.WinUsb_SetCurrentAlternateSetting(deviceHandle, 0);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public IEnumerable<StreamMessage> Read()
		{
			// When not sampling, returns an empty array, and queued messages stay where they are.
			if (this.pipe == null)
				return new StreamMessage[0];

			lock (this.messageQueueSyncRoot)
			{
				// Hands the whole list to the caller and installs a fresh one, so the caller owns
				// the returned list while the service thread fills the new one.
				IEnumerable<StreamMessage> ret = this.messageQueue;
				this.messageQueue = new List<StreamMessage>();
				return ret;
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="syncId"></param>
		private void TestSynchronize(byte syncId)
		{
			// Matches only the one pending ID; once matched, the ID is cleared, so a repeated echo
			// adds no second Synchronize.
			if ((this.currentSyncID != 0) && (syncId == this.currentSyncID))
			{
				this.currentSyncID = 0;
				// Adds to the queue directly; it relies on OnServiceDriver holding
				// messageQueueSyncRoot.
				this.messageQueue.Add(new StreamMessage.Synchronize(this.timeSent));
			}
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="sequence"></param>
		private void TestSequenceNumber(byte sequence)
		{
			// When there is no expectation, the incoming number is accepted and the expectation
			// becomes that number plus one.
			if (this.nextSequenceNumber == 0)
				this.nextSequenceNumber = sequence;
			else if (this.nextSequenceNumber != sequence)
			{
				// Example: expecting 9 but receiving 10 logs "9, 10", queues a SequenceError and
				// clears the expectation.
				Debug.WriteLine(string.Format("SequenceError Detected : {0}, {1}", this.nextSequenceNumber, sequence));
				this.messageQueue.Add(new StreamMessage.SequenceError());
				// The next Flow record sets a new expectation instead of raising more errors.
				this.nextSequenceNumber = 0;
				// If no sync is pending, the next service pass runs a loopback sync at once
				// instead of waiting up to 5 s.
				if (this.currentSyncID == 0)
					this.nextLoopBackTest = Environment.TickCount;
				return;
			}

			// Example: after a record numbered 31, the expectation wraps to 1, not 0.
			++this.nextSequenceNumber;
			if (this.nextSequenceNumber > 0x1f)
				this.nextSequenceNumber = 1;
		}

		#region Device Interactions

		/// <summary>
		/// 
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		private bool SendSyncID(byte id)
		{
			// The ID goes in the request's value field with index 0 and no data; the result is the
			// ControlOut result.
			return this.ControlOut((ushort)Requests.SetSyncIDRequest, id, 0);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="mode"></param>
		/// <returns></returns>
		public bool SetVoltageMode(bool mode)
		{
			// Sends the flag as 0 or 1 in the index field, with value 0.
			return this.ControlOut((ushort)Requests.SetVoltageMode, 0, Convert.ToUInt16(mode));
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public bool GetVoltageMode()
		{
			// Reads one byte; a null reply counts as false, and otherwise any nonzero byte counts
			// as true.
			byte[] data = this.ControlIn((ushort)Requests.GetVoltageMode, 0, 0, 1);
			return data != null && data[0] != 0;
		}
	
		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public float GetCalibratorVolume()
		{
			// The float is taken from offset 2, after the length and tag bytes.
			byte[] data = this.ControlIn((ushort)Requests.GetCalibratorInformation, 0, 0, CalibratorVolumeDescriptorLength);
			return BitConverter.ToSingle(data, 2);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="mlVolume"></param>
		/// <returns></returns>
		public bool SetCalibratorVolume(float mlVolume)
		{
			byte[] volumeBytes = BitConverter.GetBytes(mlVolume);
			// The float follows a length byte of 6 and tag 0x20, in host byte order from
			// BitConverter.
			byte[] setData = { CalibratorVolumeDescriptorLength, 0x20,
				volumeBytes[0], volumeBytes[1], volumeBytes[2], volumeBytes[3]};
			return this.ControlOut((ushort)Requests.SetCalibratorInformation, 0, 0, setData);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public CalibrationStatus GetCalibrationStatus()
		{
			// A null reply gives null; otherwise the reply must be a 6-byte descriptor with tag
			// 0x21, or an exception is thrown.
			byte[] statusData = this.ControlIn((ushort)Requests.GetCalibrationStatus, 0, 0, 6);
			if (statusData == null)
				return null;

			// The first byte must equal the bytes actually received, so a short reply is rejected
			// before indexing.
			if (statusData[0] != statusData.Length || statusData[1] != 0x21)
				throw new Exception("Unexpected data returned from FinePointe Tower unit");

			// Bytes 3 and 4 are USB string descriptor indices; 0 means no string, so the text
			// stays empty without a request.
			string statusText = "";
			if (statusData[3] != 0)
				statusText = GetStringDescriptor(statusData[3]);

			string detailText = "";
			if (statusData[4] != 0)
				detailText = GetStringDescriptor(statusData[4]);

			// Byte 2 maps 1 to Running, 2 to Complete, 4 to Failed and 5 to Cancelled; 0, 3 and
			// any other code give WaitingToBegin.
			CalibrationStatus.CalibrationState state = CalibrationStatus.CalibrationState.WaitingToBegin;
			switch(statusData[2]) {
			case 1: state = CalibrationStatus.CalibrationState.Running; break;
			case 2: state = CalibrationStatus.CalibrationState.Complete; break;
			case 4: state = CalibrationStatus.CalibrationState.Failed; break;
			case 5: state = CalibrationStatus.CalibrationState.Cancelled; break;
			default: state = CalibrationStatus.CalibrationState.WaitingToBegin; break;
			}
			// Byte 5 becomes PercentComplete unchanged.
			return new CalibrationStatus(state, statusText, detailText, statusData[5]);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public bool BeginCalibration()
		{
			// Value 1 with index 0, whereas BeginPortCalibration sends index 1 and
			// CancelCalibration sends value 0.
			if (this.ControlOut((ushort)Requests.SignalCalibrationControl, 1, 0))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public bool BeginPortCalibration()
		{
			// Same request as BeginCalibration but with index 1.
			if (this.ControlOut((ushort)Requests.SignalCalibrationControl, 1, 1))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public bool CancelCalibration()
		{
			// Value 0 on SignalCalibrationControl.
			return this.ControlOut((ushort)Requests.SignalCalibrationControl, 0, 0);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="currentDate"></param>
		/// <returns></returns>
		public bool SaveCalibration(DateTime currentDate)
		{
			// DateTime.ToBinary keeps the Kind, so GetPortCalibration can restore the date exactly
			// with FromBinary.
			byte[] dateData = BitConverter.GetBytes(currentDate.ToBinary());
			// Ten bytes: length 10, tag 0x22, then the 8 bytes of DateTime.ToBinary, read back by
			// GetPortCalibration at offset 2.
			byte[] calData = { 10, 0x22, dateData[0], dateData[1], dateData[2], dateData[3],
				dateData[4], dateData[5], dateData[6], dateData[7]};
			return this.ControlOut((ushort)Requests.EndSignalCalibration, 0, 0, calData);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public PortCalibration GetCalibration()
		{
			// Value 1 and index 0, whereas the overload with a port sends value 0 and the port
			// index.
			byte[] calData = this.ControlIn((ushort)Requests.GetSignalCalibration, 1, 0, SignalCalibrationByteSize);
			return GetPortCalibration(calData);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="portIndex"></param>
		/// <returns></returns>
		public PortCalibration GetCalibration(int portIndex)
		{
			// The port index goes in the request's index field.
			byte[] calData = this.ControlIn((ushort)Requests.GetSignalCalibration, 0, portIndex, SignalCalibrationByteSize);
			return GetPortCalibration(calData);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="calData"></param>
		/// <returns></returns>
		private PortCalibration GetPortCalibration(byte[] calData)
		{
			// A null reply gives null; a reply whose length byte differs from its real length, or
			// whose tag isn't 0x23, throws.
			if (calData == null)
				return null;

			if (calData[0] != calData.Length || calData[1] != 0x23)
				throw new Exception("Unexpected data returned from FinePointe Tower unit");

			// The 8 bytes at offset 2 hold a DateTime.ToBinary value, the same format
			// SaveCalibration sends.
			DateTime calDate = DateTime.FromBinary(BitConverter.ToInt64(calData, 2));
			// The port number sits at byte 10, just after the date.
			int offset = 10;
			int portNumber = calData[offset++];
			float v1 = BitConverter.ToSingle(calData, offset);
			offset += 4;
			float u1 = BitConverter.ToSingle(calData, offset);
			offset += 4;
			float v2 = BitConverter.ToSingle(calData, offset);
			offset += 4;
			float u2 = BitConverter.ToSingle(calData, offset);
			offset += 4;

			// The wire order is voltage 1, unit 1, voltage 2, unit 2, while the constructor takes
			// both voltages first, hence the argument order.
			SignalCalibration flowCal = new SignalCalibration(v1, v2, u1, u2,
				2.4414064e-07f, 2.048f, -2.048f);

			return new PortCalibration(flowCal, portNumber, calDate);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="interrim"></param>
		/// <returns></returns>
		public PressureCalibration GetPressureCalibration(bool interrim)
		{
			// Interim selection goes in the value field as 1, otherwise 0.
			byte[] calData = this.ControlIn((ushort)Requests.GetPressureCalibration,
				(interrim ? 1 : 0), 0, PressureCalibrationByteSize);
			return GetPressureCalibration(calData);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="calData"></param>
		/// <returns></returns>
		private PressureCalibration GetPressureCalibration(byte[] calData)
		{
			if (calData == null)
				return null;

			// Tag 0x24 is required, and the length byte must match the received length.
			if (calData[0] != calData.Length || calData[1] != 0x24)
				throw new Exception("Unexpected data returned from FinePointe Tower unit");

			int offset = 2;

			// Get Tower Pressure
			float v1 = BitConverter.ToSingle(calData, offset);
			offset += 4;
			float u1 = BitConverter.ToSingle(calData, offset);
			offset += 4;

			float v2 = BitConverter.ToSingle(calData, offset);
			offset += 4;
			float u2 = BitConverter.ToSingle(calData, offset);
			offset += 4;

			// The tower calibration is the first of three 16-byte blocks starting at offset 2,
			// each read as voltage, unit, voltage, unit.
			SignalCalibration towerCal = new SignalCalibration(v1, v2, u1, u2,
				2.4414064e-07f,	// quantum voltage
				2.048f, -2.048f);
			

			// Get Positive Reservoir Cal
			v1 = BitConverter.ToSingle(calData, offset);
			offset += 4;
			u1 = BitConverter.ToSingle(calData, offset);
			offset += 4;

			v2 = BitConverter.ToSingle(calData, offset);
			offset += 4;
			u2 = BitConverter.ToSingle(calData, offset);
			offset += 4;

			SignalCalibration positiveCal = new SignalCalibration(v1, v2, u1, u2,
				2.4414064e-07f,	// quantum voltage
				2.048f, -2.048f);

			// Get Negative Reservoir Cal
			v1 = BitConverter.ToSingle(calData, offset);
			offset += 4;
			u1 = BitConverter.ToSingle(calData, offset);
			offset += 4;

			v2 = BitConverter.ToSingle(calData, offset);
			offset += 4;
			u2 = BitConverter.ToSingle(calData, offset);
			offset += 4;

			SignalCalibration negativeCal = new SignalCalibration(v1, v2, u1, u2,
				2.4414064e-07f,	// quantum voltage
				2.048f, -2.048f);
			
			// The second block in the data is positive and the third is negative, and they are
			// passed in that order.
			return new PressureCalibration(towerCal, positiveCal, negativeCal);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="channel"></param>
		/// <returns></returns>
		public float GetNebulizerEfficiency(int channel)
		{
			// The channel goes in the index field; a missing reply, a length mismatch or a tag
			// other than 0x2a all throw instead of returning a value.
			byte[] efficiencyData = this.ControlIn((ushort)Requests.GetNebulizerEfficiency, 0, channel, 6);
			if (efficiencyData == null || efficiencyData.Length != efficiencyData[0] || efficiencyData[1] != 0x2a)
			{
				throw new InvalidOperationException("Unexpected response from the Tower hardware.");
			}
			return BitConverter.ToSingle(efficiencyData, 2);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="channel"></param>
		/// <param name="efficiencymlPerMin"></param>
		/// <returns></returns>
		public bool SetNebulizerEfficiency(int channel, float efficiencymlPerMin)
		{
			byte[] efficiencyBytes = BitConverter.GetBytes(efficiencymlPerMin);
			// Six bytes: length 6, tag 0x2a, then the float, the same layout
			// GetNebulizerEfficiency reads.
			byte[] efficiencyData = { 6, 0x2a, efficiencyBytes[0],
				efficiencyBytes[1], efficiencyBytes[2], efficiencyBytes[3] };
			return this.ControlOut((ushort)Requests.SetNebulizerEfficiency, 0, channel, efficiencyData);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="channel"></param>
		/// <param name="volumeml"></param>
		/// <param name="durationMins"></param>
		public void GetNebulizerSettings(int channel, out float volumeml, out float durationMins)
		{
			// The channel goes in the index field; the reply must be exactly 10 bytes, with length
			// byte 10 and tag 0x25.
			byte[] nebulizerData = this.ControlIn((ushort)Requests.GetNebulizerSettings,
				0, channel, NebulizerSettingsDescriptorLength);
			if (nebulizerData == null || nebulizerData.Length != NebulizerSettingsDescriptorLength ||
				nebulizerData[0] != NebulizerSettingsDescriptorLength || nebulizerData[1] != 0x25)
			{
				throw new InvalidOperationException("Unexpected response from the FinePointe Tower hardware.");
			}
			volumeml = BitConverter.ToSingle(nebulizerData, 2);
			durationMins = BitConverter.ToSingle(nebulizerData, 6);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="channel"></param>
		/// <param name="volumeml"></param>
		/// <param name="durationMins"></param>
		/// <returns></returns>
		public bool SetNebulizerSettings(int channel, float volumeml, float durationMins)
		{
			byte[] volumeBytes = BitConverter.GetBytes(volumeml);
			byte[] durationBytes = BitConverter.GetBytes(durationMins);
			// Volume at offset 2 and duration at offset 6, matching what GetNebulizerSettings
			// reads.
			byte[] nebulizerData = { NebulizerSettingsDescriptorLength, 0x25,
				volumeBytes[0], volumeBytes[1], volumeBytes[2], volumeBytes[3],
				durationBytes[0], durationBytes[1], durationBytes[2], durationBytes[3] };
			return this.ControlOut((ushort)Requests.SetNebulizerSettings, 0, channel, nebulizerData);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="channel"></param>
		/// <returns></returns>
		public bool NebulizerStart(int channel)
		{
			// The value selects the action, 0 for off, 1 for on and 2 for start; the channel is
			// the index.
			return this.ControlOut((ushort)Requests.NebulizerControl, 2, channel);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="channel"></param>
		/// <returns></returns>
		public bool NebulizerOff(int channel)
		{
			// Value 0 on NebulizerControl for the given channel.
			return this.ControlOut((ushort)Requests.NebulizerControl, 0, channel);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="channel"></param>
		/// <returns></returns>
		public bool NebulizerOn(int channel)
		{
			// Value 1 on NebulizerControl for the given channel.
			return this.ControlOut((ushort)Requests.NebulizerControl, 1, channel);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="page"></param>
		/// <param name="upperLine"></param>
		/// <param name="lowerLine"></param>
		/// <returns></returns>
		public bool SetDisplayPage(int page, string upperLine, string lowerLine)
		{
			const int StringLength = 24;

			// Each line is padded with spaces or cut to 24 characters; for example "Flow" becomes
			// "Flow" plus 20 spaces, and a 30-character line loses its last 6.
			string upper = upperLine.PadRight(StringLength, ' ').Substring(0, StringLength);
			string lower = lowerLine.PadRight(StringLength, ' ').Substring(0, StringLength);

			// Encoding.Unicode writes UTF-16 little-endian, 2 bytes per code unit, so 24 units
			// make 48 bytes.
			byte[] upperBytes = Encoding.Unicode.GetBytes(upper);
			Debug.Assert(upperBytes.Length == 48);
			byte[] lowerBytes = Encoding.Unicode.GetBytes(lower);
			Debug.Assert(lowerBytes.Length == 48);

			byte[] setData = new byte[SetDisplayPageDescriptorLength];
			setData[0] = SetDisplayPageDescriptorLength;
			setData[1] = 0x26;
			// Upper line at offset 2 and lower line at offset 50, filling the 98-byte descriptor;
			// the page number goes in the value field.
			Array.Copy(upperBytes, 0, setData, 2, upperBytes.Length);
			Array.Copy(lowerBytes, 0, setData, 2 + upperBytes.Length, lowerBytes.Length);
			return this.ControlOut((ushort)Requests.SetDisplayPage, page, 0, setData);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="enabled"></param>
		/// <param name="state"></param>
		/// <returns></returns>
		public bool SetPlayState(bool enabled, bool state)
		{
			// Bit 0 carries enabled and bit 1 carries state; for example enabled with state false
			// sends 1, and both true sends 3.
			int value = 0;
			if (enabled)
				++value;
			if (state)
				value += 2;
			return this.ControlOut((ushort)Requests.SetPlayState, value, 0);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="enabled"></param>
		/// <param name="state"></param>
		public void GetPlayState(out bool enabled, out bool state)
		{
			// Reads one byte and decodes the same two bits that SetPlayState sends; a null reply
			// throws.
			byte[] playState = this.ControlIn((ushort)Requests.GetPlayState, 0, 0, 1);
			if (playState == null)
				throw new InvalidOperationException("Unexpected response from the FinePointe Tower hardware.");
			enabled = (playState[0] & 0x01) != 0;
			state = (playState[0] & 0x02) != 0;
		}
		
		/// <summary>
		/// 
		/// </summary>
		/// <param name="inFlowLperMin"></param>
		/// <param name="outFlowLperMin"></param>
		/// <param name="outPressurecmH2O"></param>
		/// <returns></returns>
		public bool SetFlowRate(float inFlowLperMin, float outFlowLperMin,
			float outPressurecmH2O)
		{
			byte[] inFlowBytes = BitConverter.GetBytes(inFlowLperMin);
			byte[] outFlowBytes = BitConverter.GetBytes(outFlowLperMin);
			byte[] outPressureBytes = BitConverter.GetBytes(outPressurecmH2O);

			// Fourteen bytes: length 14, tag 0x27, then in-flow, out-flow and out-pressure floats
			// at offsets 2, 6 and 10.
			byte[] data = new byte[FlowDescriptorLength] {
				FlowDescriptorLength, 0x27,
				inFlowBytes[0], inFlowBytes[1], inFlowBytes[2], inFlowBytes[3],
				outFlowBytes[0], outFlowBytes[1], outFlowBytes[2], outFlowBytes[3],
				outPressureBytes[0], outPressureBytes[1], outPressureBytes[2], outPressureBytes[3] };

			return this.ControlOut((ushort)Requests.SetFlowSettings, 0, 0, data);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="inFlowLperMin"></param>
		/// <param name="outFlowLperMin"></param>
		/// <param name="outPressurecmH2O"></param>
		/// <returns></returns>
		public bool GetFlowRate(out float inFlowLperMin, out float outFlowLperMin,
			out float outPressurecmH2O)
		{
			// Outputs are zeroed first, so a failed read returns false with all three at 0.
			inFlowLperMin = 0.0f;
			outFlowLperMin = 0.0f;
			outPressurecmH2O = 0.0f;

			// Floats are taken from offsets 2, 6 and 10, the layout SetFlowRate writes.
			byte[] dataIn = this.ControlIn((ushort)Requests.GetFlowSettings, 0, 0, FlowDescriptorLength);
			if (dataIn == null)
				return false;
			inFlowLperMin = BitConverter.ToSingle(dataIn, 2);
			outFlowLperMin = BitConverter.ToSingle(dataIn, 6);
			outPressurecmH2O = BitConverter.ToSingle(dataIn, 10);
			return true;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="inFlowLperMin"></param>
		/// <param name="secondaryFlowLperMin"></param>
		/// <param name="outPressurecmH2O"></param>
		/// <returns></returns>
		public bool SetFlowRate2(float inFlowLperMin, float secondaryFlowLperMin,
			float outPressurecmH2O)
		{
			byte[] inFlowBytes = BitConverter.GetBytes(inFlowLperMin);
			byte[] secondaryFlowBytes = BitConverter.GetBytes(secondaryFlowLperMin);
			byte[] secondaryPressureBytes = BitConverter.GetBytes(outPressurecmH2O);

			// Same layout as SetFlowRate, but with tag 0x2b and sent with SetFlowSettings2.
			byte[] data = new byte[FlowDescriptor2Length] {
				FlowDescriptor2Length, 0x2b,
				inFlowBytes[0], inFlowBytes[1], inFlowBytes[2], inFlowBytes[3],
				secondaryFlowBytes[0], secondaryFlowBytes[1], secondaryFlowBytes[2], secondaryFlowBytes[3],
				secondaryPressureBytes[0], secondaryPressureBytes[1], secondaryPressureBytes[2], secondaryPressureBytes[3] };

			return this.ControlOut((ushort)Requests.SetFlowSettings2, 0, 0, data);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="inFlowLperMin"></param>
		/// <param name="secondaryFlowLperMin"></param>
		/// <param name="outPressurecmH2O"></param>
		/// <returns></returns>
		public bool GetFlowRate2(out float inFlowLperMin, out float secondaryFlowLperMin,
			out float outPressurecmH2O)
		{
			// Outputs are zeroed first so they have values when the read fails.
			inFlowLperMin = 0.0f;
			secondaryFlowLperMin = 0.0f;
			outPressurecmH2O = 0.0f;

			// Reads the same three offsets as GetFlowRate, from the second flow settings request.
			byte[] dataIn = this.ControlIn((ushort)Requests.GetFlowSettings2, 0, 0, FlowDescriptorLength);
			if (dataIn == null)
				return false;
			inFlowLperMin = BitConverter.ToSingle(dataIn, 2);
			secondaryFlowLperMin = BitConverter.ToSingle(dataIn, 6);
			outPressurecmH2O = BitConverter.ToSingle(dataIn, 10);
			return true;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="inFlow"></param>
		/// <param name="outFlow"></param>
		/// <returns></returns>
		public bool FlowOn(bool inFlow, bool outFlow)
		{
			// Bit 0 turns in-flow on and bit 1 turns out-flow on; for example in-flow only sends
			// 1, and both send 3.
			return this.ControlOut((ushort)Requests.FlowControl, ((inFlow ? 1 : 0) + (outFlow ? 2 : 0)), 0);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public bool FlowOff()
		{
			// Sends the same value as FlowOn(false, false).
			return this.ControlOut((ushort)Requests.FlowControl, 0, 0);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="settings"></param>
		/// <returns></returns>
		public bool SetRegulatorSettings(RegulatorSettings settings)
		{
			// Target pressure is sent at offset 2 and the mode byte at offset 6, after length 7
			// and tag 0x29.
			byte[] pressureBytes = BitConverter.GetBytes(settings.TargetPressure);
			byte modeData;
			switch (settings.Mode) {
			case RegulatorMode.Off: modeData = 0x01; break;
			case RegulatorMode.Full: modeData = 0x03; break;
			case RegulatorMode.Reservoirs: modeData = 0x04; break;
			// Idle and Unknown both fall here and are sent as 0x02, so a setting of Unknown reads
			// back as Idle.
			default: modeData = 0x02; break;
			}
			byte[] regData = {RegulatorSettingsDescriptorLength, 0x29,
				pressureBytes[0], pressureBytes[1], pressureBytes[2], pressureBytes[3], modeData };
			return this.ControlOut((ushort)Requests.SetRegulatorSettings, 0, 0, regData);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public RegulatorSettings GetRegulatorSettings()
		{
			// A null reply gives null; a length byte other than 7 or a tag other than 0x29 throws.
			byte[] regData = this.ControlIn((ushort)Requests.GetRegulatorSettings, 0, 0, RegulatorSettingsDescriptorLength);
			if (regData == null)
				return null;
			if (regData[0] != RegulatorSettingsDescriptorLength || regData[1] != 0x29) {
				throw new InvalidOperationException("Unexpected result from FinePointe Tower device.");
			}

			RegulatorMode mode;
			// Mode byte 1 to 4 maps back to Off, Idle, Full and Reservoirs; any other value gives
			// Unknown.
			switch (regData[6]) {
			case 0x01: mode = RegulatorMode.Off; break;
			case 0x02: mode = RegulatorMode.Idle; break;
			case 0x03: mode = RegulatorMode.Full; break;
			case 0x04: mode = RegulatorMode.Reservoirs; break;
			default: mode = RegulatorMode.Unknown; break;
			}
			return new RegulatorSettings(mode, BitConverter.ToSingle(regData, 2));
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public bool ManualControlAllOff()
		{
			// Value 0 on RegulatorControl, the same value ManualValves sends for ValveMode.Off.
			return this.ControlOut((ushort)Requests.RegulatorControl, 0, 0);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="vMode"></param>
		/// <returns></returns>
		public bool ManualValves(FinePointeTowerDriver.ValveMode vMode)
		{
			// The enum's position is sent as the value, from Off = 0 through OutFlowPump = 8, and
			// Unknown = 9 is sent as well.
			if (!this.ControlOut((ushort)Requests.RegulatorControl, (int)vMode, 0))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// 
		/// </summary>
		/// <returns></returns>
		public SystemInformation GetSystemInformation()
		{
			// Asks for 3 bytes; a null reply gives null, and otherwise the port capacity is read
			// from byte 2.
			byte[] data = this.ControlIn((ushort)Requests.GetSystemInformation, 0, 0, SystemInformation.ByteLength);
			if (data == null)
				return null;

			return new SystemInformation(data);
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="portCapacity"></param>
		/// <returns></returns>
		public bool SetSystemInformation(int portCapacity)
		{
			// The capacity is sent as one byte, so values above 255 are cut to their low 8 bits;
			// for example 300 becomes 44.
			SystemInformation info = new SystemInformation(portCapacity);
			return this.ControlOut((ushort)Requests.SetSystemInformation, 0, 0, info.GetBytes());
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="value"></param>
		/// <returns></returns>
		public byte? GetDiagnostic(Diagnostic value)
		{
			byte[] data;
			// These requests use raw codes that aren't in Requests, and each case returns null
			// when its transfer fails.
			switch (value) {
			case Diagnostic.QueueSize:
				// A reply of any length other than one byte is treated as failure, and the last
				// Win32 error text is logged.
				data = this.ControlIn(0xc09a, 0, 0, 1);
				if (data == null)
					return null;
				if (data.Length != 1) {
					Debug.WriteLine(string.Format("Last Error: {0}", new Win32Exception().Message));
					return null;
				}
				return data[0];
			case Diagnostic.NackIn:
				// The enum value of NackIn, 1, goes in the index field.
				data = this.ControlIn(0xc09a, 0, (int)Diagnostic.NackIn, 1);
				if (data == null)
					return null;
				return data[0];
			case Diagnostic.NackOut:
				// Sends a fixed six-byte payload with index 1 and returns 1 only when the transfer
				// succeeds.
				if (this.ControlOut(0x409a, 0, 1, new byte[] { 0x49, 3, 2, 6, 2, 4 }))
					return 1;
				return null;
			default:
				return null;
			}
		}
		#endregion
		#endregion Public Methods 

		#region Enumerations (1) 
		#region Void Class 

		/// <summary>
		/// 
		/// </summary>
		public delegate DateTime SychronizationTimeSource();

		/// <summary>
		/// Control request codes; each Get and Set pair for one setting shares its low byte, as
		/// GetVoltageMode 0xc024 and SetVoltageMode 0x4024 do.
		/// </summary>
		private enum Requests : ushort
		{
			SetSyncIDRequest = 0x4099,
			GetCalibratorInformation = 0xc020,
			SetCalibratorInformation = 0x4020,
			GetCalibrationStatus = 0xc022,
			SetVoltageMode = 0x4024,
			GetVoltageMode = 0xc024,
			SignalCalibrationControl = 0x4025,
			EndSignalCalibration = 0x4027,
			GetSignalCalibration = 0xc423,
			GetPressureCalibration = 0xc424,
			GetNebulizerEfficiency = 0xc431,
			SetNebulizerEfficiency = 0x4431,
			GetNebulizerSettings = 0xc430,
			SetNebulizerSettings = 0x4430,
			NebulizerControl = 0x4432,
			SetDisplayPage = 0x4440,
			GetPlayState = 0xc441,
			SetPlayState = 0x4441,
			GetFlowSettings = 0xc442,
			SetFlowSettings = 0x4442,
			GetFlowSettings2 = 0xc444,
			SetFlowSettings2 = 0x4444,
			FlowControl = 0x4443,
			GetRegulatorSettings = 0xc042,
			SetRegulatorSettings = 0x4042,
			RegulatorControl = 0x4043,
			GetSystemInformation = 0xc044,
			SetSystemInformation = 0x4044
		}

		#endregion 

		#endregion Enumerations 
		#region Void Class 

		/// <summary>
		/// 
		/// </summary>
		public class CalibrationStatus
		{
			#region Enumerations (1) 

			/// <summary>
			/// 
			/// </summary>
			public enum CalibrationState
			{
				/// <summary>
				/// 
				/// </summary>
				WaitingToBegin,
				/// <summary>
				/// 
				/// </summary>
				Running,
				/// <summary>
				/// 
				/// </summary>
				Complete,
				/// <summary>
				/// 
				/// </summary>
				Failed,
				/// <summary>
				/// 
				/// </summary>
				Cancelled
			}

			#endregion Enumerations 

			#region Fields (4) 

			/// <summary>
			/// Decoded reply of GetCalibrationStatus: the state, two optional texts and a
			/// percentage taken straight from the reply byte.
			/// </summary>
			private CalibrationState state;
			private string status;
			private string detail;
			private int percentComplete;

			#endregion Fields 

			#region Constructors (1) 

			/// <summary>
			/// 
			/// </summary>
			/// <param name="state"></param>
			/// <param name="status"></param>
			/// <param name="detail"></param>
			/// <param name="percentComplete"></param>
			public CalibrationStatus(CalibrationState state, string status, string detail, int percentComplete)
			{
				// Text values are empty strings, not null, when the device gives no string index.
				this.state = state;
				this.status = status;
				this.detail = detail;
				this.percentComplete = percentComplete;
			}

			#endregion Constructors 

			#region Properties (4) 

			/// <summary>
			/// 
			/// </summary>
			public CalibrationState State { get { return this.state; } }
			/// <summary>
			/// 
			/// </summary>
			public string Status { get { return this.status; } }
			/// <summary>
			/// 
			/// </summary>
			public string Detail { get { return this.detail; } }
			/// <summary>
			/// 
			/// </summary>
			public int PercentComplete { get { return this.percentComplete; } }

			#endregion Properties 
		}

		/// <summary>
		/// 
		/// </summary>
		public class PressureCalibration
		{
			#region Fields (3) 

			/// <summary>
			/// Three calibrations read from one reply by GetPressureCalibration, in tower,
			/// positive, negative order.
			/// </summary>
			private SignalCalibration tower;
			private SignalCalibration positive;
			private SignalCalibration negative;

			#endregion Fields 

			#region Constructors (1) 

			/// <summary>
			/// 
			/// </summary>
			/// <param name="tower"></param>
			/// <param name="positive"></param>
			/// <param name="negative"></param>
			public PressureCalibration(SignalCalibration tower, SignalCalibration positive, SignalCalibration negative)
			{
				this.tower = tower;
				this.positive = positive;
				this.negative = negative;
			}

			#endregion Constructors 

			#region Properties (3) 

			/// <summary>
			/// 
			/// </summary>
			public SignalCalibration Tower { get { return this.tower; } }
			/// <summary>
			/// 
			/// </summary>
			public SignalCalibration Positive { get { return this.positive; } }
			/// <summary>
			/// 
			/// </summary>
			public SignalCalibration Negative { get { return this.negative; } }

			#endregion Properties 
		}

		/// <summary>
		/// 
		/// </summary>
		public class PortCalibration
		{
			#region Fields (3) 

			/// <summary>
			/// One port's calibration with the port number and the date the device stored.
			/// </summary>
			private SignalCalibration flow;
			private int portNumber;
			private DateTime calibrationDate;

			#endregion Fields 

			#region Constructors (1) 

			/// <summary>
			/// 
			/// </summary>
			/// <param name="flow"></param>
			/// <param name="portNumber"></param>
			/// <param name="calDate"></param>
			public PortCalibration(SignalCalibration flow, int portNumber, DateTime calDate)
			{
				this.flow = flow;
				this.portNumber = portNumber;
				this.calibrationDate = calDate;
			}

			#endregion Constructors 

			#region Properties (3) 

			/// <summary>
			/// 
			/// </summary>
			public int PortNumber { get { return this.portNumber; } }
			/// <summary>
			/// 
			/// </summary>
			public SignalCalibration Flow { get { return this.flow; } }
			/// <summary>
			/// 
			/// </summary>
			public DateTime CalibrationDate { get { return this.calibrationDate; } }

			#endregion Properties 
		}

		/// <summary>
		/// 
		/// </summary>
		public class SignalCalibration
		{
			#region Fields (4) 

			/// <summary>
			/// Two voltage and unit points, plus the voltage step and range given at construction.
			/// </summary>
			private Pair[] samples;
			private float quantumVoltage;
			private float maximumVoltage;
			private float minimumVoltage;

			#endregion Fields 

			#region Constructors (1) 

			/// <summary>
			/// 
			/// </summary>
			/// <param name="v1"></param>
			/// <param name="v2"></param>
			/// <param name="u1"></param>
			/// <param name="u2"></param>
			/// <param name="quantumVoltage"></param>
			/// <param name="maximumVoltage"></param>
			/// <param name="minimumVoltage"></param>
			public SignalCalibration(float v1, float v2, float u1, float u2,
				float quantumVoltage, float maximumVoltage, float minimumVoltage)
			{
				// The first point pairs v1 with u1 and the second pairs v2 with u2.
				samples = new Pair[] { new Pair(v1, u1), new Pair(v2, u2) };
				this.minimumVoltage = minimumVoltage;
				this.maximumVoltage = maximumVoltage;
				this.quantumVoltage = quantumVoltage;
			}

			#endregion Constructors 

			#region Properties (5) 

			/// <summary>
			/// 
			/// </summary>
			public Pair[] Samples { get { return this.samples; } }
			/// <summary>
			/// 
			/// </summary>
			public float QuantumVoltage { get { return this.quantumVoltage; } }
			/// <summary>
			/// 
			/// </summary>
			public float MaximumVoltage { get { return this.maximumVoltage; } }
			/// <summary>
			/// 
			/// </summary>
			public float MinimumVoltage { get { return this.minimumVoltage; } }

			#endregion Properties 
			#region Void Class 

			/// <summary>
			/// 
			/// </summary>
			public class Pair
			{
				#region Fields (2) 

				/// <summary>
				/// One calibration point: a voltage and the matching value in measurement units.
				/// </summary>
				private float voltage;
				private float unit;

				#endregion Fields 

				#region Constructors (1) 

				/// <summary>
				/// 
				/// </summary>
				/// <param name="voltage"></param>
				/// <param name="unit"></param>
				public Pair(float voltage, float unit)
				{
					this.voltage = voltage;
					this.unit = unit;
				}

				#endregion Constructors 

				#region Properties (2) 

				/// <summary>
				/// 
				/// </summary>
				public float Voltage { get { return this.voltage; } }
				/// <summary>
				/// 
				/// </summary>
				public float Unit { get { return this.unit; } }

				#endregion Properties 
			}

			#endregion Void Class 
		}

		/// <summary>
		/// 
		/// </summary>
		public class RegulatorSettings
		{
			#region Fields (2) 

			/// <summary>
			/// Target pressure and mode, encoded and decoded by SetRegulatorSettings and
			/// GetRegulatorSettings.
			/// </summary>
			private float targetPressure;
			private RegulatorMode mode;

			#endregion Fields 

			#region Constructors (1) 

			/// <summary>
			/// 
			/// </summary>
			/// <param name="mode"></param>
			/// <param name="targetPressure"></param>
			public RegulatorSettings(RegulatorMode mode, float targetPressure)
			{
				this.targetPressure = targetPressure;
				this.mode = mode;
			}

			#endregion Constructors 

			#region Properties (2) 

			/// <summary>
			/// 
			/// </summary>
			public RegulatorMode Mode { get { return this.mode; } }
			/// <summary>
			/// 
			/// </summary>
			public float TargetPressure { get { return this.targetPressure; } }

			#endregion Properties 
		}

		/// <summary>
		/// 
		/// </summary>
		public enum RegulatorMode
		{
			/// <summary>
			/// 
			/// </summary>
			Unknown,
			/// <summary>
			/// 
			/// </summary>
			Off,
			/// <summary>
			/// 
			/// </summary>
			Idle,
			/// <summary>
			/// 
			/// </summary>
			Full,
			/// <summary>
			/// 
			/// </summary>
			Reservoirs
		}

		/// <summary>
		/// 
		/// </summary>
		public class SystemInformation
		{
			#region Fields (2) 

			/// <summary>
			/// ByteLength 3 is both the size requested by GetSystemInformation and the length byte
			/// written by GetBytes.
			/// </summary>
			private int portCapacity;
			internal const int ByteLength = 3;

			#endregion Fields 

			#region Constructors (2) 

			/// <summary>
			/// 
			/// </summary>
			/// <param name="data"></param>
			internal SystemInformation(byte[] data)
			{
				// Reads only byte 2, after the length and tag bytes.
				this.portCapacity = data[2];
			}

			/// <summary>
			/// 
			/// </summary>
			/// <param name="portCapacity"></param>
			public SystemInformation(int portCapacity)
			{
				this.portCapacity = portCapacity;
			}

			#endregion Constructors 

			#region Properties (1) 

			/// <summary>
			/// 
			/// </summary>
			public int PortCapacity { get { return this.portCapacity; } }

			#endregion Properties 

			#region Methods (1) 

			/// <summary>
			/// 
			/// </summary>
			/// <returns></returns>
			internal byte[] GetBytes()
			{
				// Three bytes: length, tag 0x28 and the capacity cut to one byte.
				return new byte[] { ByteLength, 0x28, (byte)this.portCapacity };
			}

			#endregion Methods 
		}

		#endregion Void Class 
	}
	#endregion
}
#pragma warning restore 1591, 0419
