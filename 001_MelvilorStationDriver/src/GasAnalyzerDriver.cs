/*
 * Drives a USB gas analyzer on top of WinUsbDevice. Control transfers read packed measurement,
 * voltage, calibration-gas and status records, and start or cancel calibration, while static
 * helpers turn the calibration status byte into user messages. StartSamplingCorrectedData switches
 * interface 0 to alternate setting 1, opens an asynchronous interrupt pipe over reusable blocks
 * and registers the driver with AddToServiceThread. ServiceWaitHandle hands out the pipe's
 * NextBlockEvent, and OnServiceDriver splits each block it reads into 10-byte CorrectedDataVector
 * records appended to a queue that Read swaps out. pipeSyncRoot guards the pipe and
 * messageQueueSyncRoot guards the queue. StopSamplingCorrectedData, also run by Dispose, tears the
 * pipe down and restores setting 0.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;

namespace Melvilor.Station.Driver
{
	public class GasAnalyzerDriver : WinUsbDevice
	{
		/// <summary>
		/// The constructor rejects any class id other than this description's ClassID.
		/// </summary>
		public static readonly WindowsDevice.DeviceType DeviceDescription =
			new WindowsDevice.DeviceType ("ca24c467-6f4b-413f-a6d6-bd67389eb4b2",
				 "0003",
				 "Gas Analyzer",
				 typeof(GasAnalyzerDriver));

		/// <summary>
		/// Start and Stop replace pipe under this lock while ServiceWaitHandle and OnServiceDriver
		/// read it under the same lock.
		/// </summary>
		object pipeSyncRoot = new object ();
		/// <summary>
		/// Null whenever not sampling: Start throws if it is set, and Read returns an empty array
		/// while it is null.
		/// </summary>
		WinUsbDevice.AsyncReadWinUsbPipe pipe = null;
		/// <summary>
		/// Built on the first Start and reused by every later pipe.
		/// </summary>
		WinUsbDevice.AsyncReadWinUsbPipe.Block[] streamBlocks = null;

		/// <summary>
		/// With Pack = 1 the layout is 2 header bytes + 5 floats (20 bytes) + 2 bytes = 24 bytes,
		/// the value the constructor stores in size.
		/// </summary>
		[StructLayout (LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		public struct ReadingDescriptor
		{
			public byte size;
			public byte type;
			public float O2Percent;
			public float CO2Percent;
			public float Pressure;
			public float Temperature;
			public float Humidity;
			public byte InputValve;
			public byte Sequence;

			/// <summary>
			/// Fixes the header at size 24 and type 22 and copies the readings unchanged.
			/// </summary>
			public ReadingDescriptor(float o2, float co2, float pressure, float temperature, float humidity, byte inputvalue, byte seq)
			{
				size = 24;
				type = 22;
				O2Percent = o2;
				CO2Percent = co2;
				Pressure = pressure;
				Temperature = temperature;
				Humidity = humidity;
				InputValve = inputvalue;
				Sequence = seq;
			}
		}
	
		/// <summary>
		/// One record is two 4-byte floats followed by two bytes, 4 + 4 + 1 + 1 = ByteSize 10.
		/// </summary>
		public class CorrectedDataVector
		{
			public const int ByteSize = 10;
			public float O2;
			public float CO2;
			public byte ChannelInfo;
			public byte Sequence;

			/// <summary>
			/// Needs 10 bytes at offset; with fewer, BitConverter or the array indexer throws.
			/// Floats use the machine's byte order.
			/// </summary>
			internal CorrectedDataVector (byte[] data, int offset)
			{
				this.O2 = BitConverter.ToSingle (data, offset);
				offset += 4;
				this.CO2 = BitConverter.ToSingle (data, offset);
				offset += 4;
				this.ChannelInfo = data [offset++];
				this.Sequence = data [offset++];
			}
		};
	
		/// <summary>
		/// Packed to 2 header bytes + 4 floats = 18 bytes: an O2 and a CO2 value for each of two
		/// standards.
		/// </summary>
		[StructLayout (LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		public struct CalibrationStandardDescriptor
		{
			public byte size;
			public byte type;
			public float O2Standard1;
			public float CO2Standard1;
			public float O2Standard2;
			public float CO2Standard2;
		}
	
		/// <summary>
		/// The low nibble (CAL_STATE_MASK) holds one state code 0–7 and the high nibble
		/// (CAL_ERROR_MASK) holds an error or active-phase code. These are whole values rather than
		/// single bits, so compare after masking. Error and active names share values, e.g.
		/// CAL_ERROR_O2_OFFSET and CAL_ACTIVE_O2_PURGE are both 0x10. Example: 0x25 masks to state
		/// 5 (CAL_COMPLETE_OK) and high nibble 0x20.
		/// </summary>
		[Flags]
		public enum CalibrationStatus : byte
		{
			CAL_COLD = 0b_0000_0000,
			CAL_READY = 0b_0000_0001,
			CAL_ACTIVATED = 0b_0000_0010,
			CAL_MANUAL_ACTIVE = 0b_0000_0011,
			CAL_ACTIVE = 0b_0000_0100,
			CAL_COMPLETE_OK = 0b_0000_0101,
			CAL_COMPLETE_ERROR = 0b_0000_0110,
			CAL_CANCEL_PENDING = 0b_0000_0111,
            
			// Calibration Errors.

			// CAL_ERROR_O2_OFFSET - This indicates that oxygen was detected in the CO2 reference gas.
			CAL_ERROR_O2_OFFSET = 0b_0001_0000,
			// CAL_ERROR_CO2_OFFSET - This indicates that CO2 was detected in the O2 reference gas.
			CAL_ERROR_CO2_OFFSET = 0b_0010_0000,
			// CAL_ERROR_O2_SPAN - This indicates that the oxygen reference gas was not close to 50%.
			CAL_ERROR_O2_SPAN = 0b_0011_0000,
			// CAL_ERROR_CO2_SPAN  - This indicates that the CO2 reference gas was not close to 8%.
			CAL_ERROR_CO2_SPAN = 0b_0100_0000,
			// CAL_ERROR_CANCELED - This indicates that the calibration was canceled.
			CAL_ERROR_CANCELED = 0b_0101_0000,

			// CAL_ACTIVE_O2 - This indicates that the calibration is actively performing
			// O2 calibration.  bits 4 and 5 indicate that it is purging (01), sampling O2
			// with a low resistance (10) or sampling O2 with a high resistance (11).
			CAL_ACTIVE_O2_PURGE = 0b_0001_0000,
			CAL_ACTIVE_O2_LOW = 0b_0010_0000,
			CAL_ACTIVE_O2_HIGH = 0b_0011_0000,
			// CAL_ACTIVE_CO2 - This indicates that the calibration process is actively performing
			// CO2 calibration.  bits 4 and 5 indicate that it is purging (00), sampling CO2
			// with a low resistance (01) or sampling CO2 with a high resistance (10).
			CAL_ACTIVE_CO2_PURGE = 0b_0100_0000,
			CAL_ACTIVE_CO2_LOW = 0b_0101_0000,
			CAL_ACTIVE_CO2_HIGH = 0b_0110_0000,
            
			// This isolates the error state bits.
			CAL_ERROR_MASK = 0b_1111_0000,
            
			// This isolates the status bits, masking out all error states.
			CAL_STATE_MASK = 0b_0000_1111,
		}

		/// <summary>
		/// One-byte wrapper so ControlIn can read the status byte as a struct; QueryCalibration
		/// casts Result to CalibrationStatus.
		/// </summary>
		[StructLayout (LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		public struct CalibrationStatusResult
		{
			public byte Result;
		}

		/// <summary>
		/// Packed to 2 + 6 × 4 + 2 = 28 bytes.
		/// </summary>
		[StructLayout (LayoutKind.Sequential, Pack = 1, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
		public struct VoltageReadingDescriptor
		{
			public byte size;
			public byte type;
			public float O2Volts;
			public float CO2Volts;
			public float PressureVolts;
			public float FlowVolts;
			public float Temperature;
			public float Humidity;
			public byte InputValve;
			public byte ResistanceValve;
		}

		/// <summary>
		/// Only the low nibble is tested. CAL_READY, CAL_COMPLETE_OK and low nibbles 8–15 fall
		/// through to the empty string. Example: 0x14 masks to 4 and gives the "already
		/// calibrating" text.
		/// </summary>
		public static string GetCalibrationState (CalibrationStatus state)
		{
			if ((state & CalibrationStatus.CAL_STATE_MASK) == CalibrationStatus.CAL_COLD)
				return "The Gas Analyzer needs to warm up longer before it can be calibrated.  Please try again later.";

			if ((state & CalibrationStatus.CAL_STATE_MASK) == CalibrationStatus.CAL_ACTIVATED)
				return "The Gas Analyzer is already calibrating.";

			if ((state & CalibrationStatus.CAL_STATE_MASK) == CalibrationStatus.CAL_MANUAL_ACTIVE)
				return "The Gas Analyzer calibration has already activated manually.";

			if ((state & CalibrationStatus.CAL_STATE_MASK) == CalibrationStatus.CAL_ACTIVE)
				return "The Gas Analyzer is already calibrating.";

			if ((state & CalibrationStatus.CAL_STATE_MASK) == CalibrationStatus.CAL_COMPLETE_ERROR)
				return "The Gas Analyzer could not read the previous calibration status.";

			if ((state & CalibrationStatus.CAL_STATE_MASK) == CalibrationStatus.CAL_CANCEL_PENDING)
				return "Calibration has been cancelled, but the Gas Analyzer has not yet completed the cancelation process.";

			return "";
		}

		/// <summary>
		/// Any low nibble other than CAL_ACTIVE gives the not-calibrating text first. The
		/// high-nibble tests use the CAL_ERROR names, which share the values 0x10–0x50 with the
		/// CAL_ACTIVE phases, so 0x24 yields the O2 low-resistance text and 0x64 matches
		/// CAL_ACTIVE_CO2_HIGH. A high nibble of 0 or 0x70 and above returns empty.
		/// </summary>
		public static string GetCalibrationActiveState (CalibrationStatus state)
		{
			if ((state & CalibrationStatus.CAL_STATE_MASK) != CalibrationStatus.CAL_ACTIVE)
				return "The Gas Analyzer is not currently calibrating.";

			if ((state & CalibrationStatus.CAL_ERROR_MASK) == CalibrationStatus.CAL_ERROR_O2_OFFSET)
				return "Purging gas for O2 samples.";

			if ((state & CalibrationStatus.CAL_ERROR_MASK) == CalibrationStatus.CAL_ERROR_CO2_OFFSET)
				return "Sampling O2 under low resistance conditions.";

			if ((state & CalibrationStatus.CAL_ERROR_MASK) == CalibrationStatus.CAL_ERROR_O2_SPAN)
				return "Sampling O2 under high resistance conditions.";

			if ((state & CalibrationStatus.CAL_ERROR_MASK) == CalibrationStatus.CAL_ERROR_CO2_SPAN)
				return "Purging gas for CO2 samples.";

			if ((state & CalibrationStatus.CAL_ERROR_MASK) == CalibrationStatus.CAL_ERROR_CANCELED)
				return "Sampling CO2 under low resistance conditions.";

			if ((state & CalibrationStatus.CAL_ERROR_MASK) == CalibrationStatus.CAL_ACTIVE_CO2_HIGH)
				return "Sampling CO2 under high resistance conditions.";

			return "";
		}

		/// <summary>
		/// Only the high nibble is tested, so the caller decides whether it holds an error or an
		/// active phase. Values 0 and 0x60 and above return empty.
		/// </summary>
		public static string GetCalibrationError (CalibrationStatus state)
		{
			if ((state & CalibrationStatus.CAL_ERROR_MASK) == CalibrationStatus.CAL_ERROR_O2_OFFSET)
				return "O2 was detected in the CO2 reference gas.";

			if ((state & CalibrationStatus.CAL_ERROR_MASK) == CalibrationStatus.CAL_ERROR_CO2_OFFSET)
				return "CO2 was detected in the O2 reference gas.";

			if ((state & CalibrationStatus.CAL_ERROR_MASK) == CalibrationStatus.CAL_ERROR_O2_SPAN)
				return "The O2 reference gas was not close to 50%.";

			if ((state & CalibrationStatus.CAL_ERROR_MASK) == CalibrationStatus.CAL_ERROR_CO2_SPAN)
				return "The CO2 reference gas was not close to 8%.";

			if ((state & CalibrationStatus.CAL_ERROR_MASK) == CalibrationStatus.CAL_ERROR_CANCELED)
				return "Calibration was cancelled.";

			return "";
		}

		List<CorrectedDataVector> messageQueue = new List<CorrectedDataVector> ();
		object messageQueueSyncRoot = new object ();

		/// <summary>
		/// Throws ArgumentException when typeClass differs from DeviceDescription.ClassID; 1024 is
		/// passed to the base unchanged.
		/// </summary>
		public GasAnalyzerDriver (string path, string deviceInstanceId, Guid typeClass)
			 : base (path, deviceInstanceId, typeClass, 1024)
		{
			if (typeClass != GasAnalyzerDriver.DeviceDescription.ClassID)
				throw new ArgumentException ();
		}

		/// <summary>
		/// Supplies DeviceDescription.ClassID, so the class-id check in the other constructor
		/// always passes.
		/// </summary>
		public GasAnalyzerDriver (string path, string deviceInstanceId)
			 : this (path, deviceInstanceId, GasAnalyzerDriver.DeviceDescription.ClassID)
		{
		}

		public override bool Open ()
		{
			return Open (DevicePath);
		}

		/// <summary>
		/// Sampling is stopped before base disposal. This also works when not sampling, because
		/// Stop handles a null pipe.
		/// </summary>
		protected override void Dispose (bool disposing)
		{
			StopSamplingCorrectedData ();
			base.Dispose (disposing);
		}

		public override BootLoaderInterface CreateBootLoaderInterface ()
		{
			// Three fixed blocks are handed to the boot loader, and each call builds a new
			// interface.
			BootLoaderInterface.Block[]
				programBlocks = {
				new BootLoaderInterface.Block (0x00000000U, 0x00000000U, 0x0000C000, 0x0000EDFF),
				new BootLoaderInterface.Block (0x00000000U, 0x00000000U, 0x00004000, 0x00007FFF),
				new BootLoaderInterface.Block (0x0000003C, 0x0000003E, 0x00008000, 0x0000BFFF)
			};
            
			return new BootLoaderInterfaceV100 (this, DeviceDescription, 64, programBlocks, "BPT4040");
		}

		/// <summary>
		/// Returns null when ControlIn returns null, otherwise unboxes to the struct.
		/// ReadMeasurement and GetCalibrationGases follow the same pattern.
		/// </summary>
		public VoltageReadingDescriptor? ReadMeasurementVoltage ()
		{
			object desc = ControlIn (0xC015, 0x1500, 0, typeof(VoltageReadingDescriptor));
			if (null == desc)
				return null;
            
			return (VoltageReadingDescriptor?)desc;
		}

		public ReadingDescriptor? ReadMeasurement ()
		{
			object desc = ControlIn (0xC016, 0x1600, 0, typeof(ReadingDescriptor));
			if (null == desc)
				return null;
            
			return (ReadingDescriptor?)desc;
		}

		public CalibrationStandardDescriptor? GetCalibrationGases ()
		{
			object desc = ControlIn (0xC014, 0x1400, 0, typeof(CalibrationStandardDescriptor));
			if (null == desc)
				return null;
            
			return (CalibrationStandardDescriptor?)desc;
		}

		public bool SetCalibrationGases (CalibrationStandardDescriptor des)
		{
			return ControlOut (0x4014, 0x1400, 0, des);
		}

		/// <summary>
		/// Null when the read fails; otherwise the single status byte is cast straight to the enum
		/// without validation.
		/// </summary>
		public CalibrationStatus? QueryCalibration ()
		{
			object desc = ControlIn (0xC010, 0x0000, 0, typeof(CalibrationStatusResult));
			if (null == desc)
				return null;
            
			return (CalibrationStatus?)((CalibrationStatusResult)desc).Result;
		}

		public bool BeginCalibration ()
		{
			return ControlOut (0x4011, 0x0000, 0);
		}

		/// <summary>
		/// After the cancel request succeeds, it polls the status up to 10 times, 10 ms apart,
		/// roughly 100 ms plus query time. It returns true once the low nibble equals
		/// CAL_COMPLETE_ERROR. It returns false if the request fails, any query fails, or that
		/// state never appears.
		/// </summary>
		public bool CancelCalibration ()
		{
			if (ControlOut (0x4012, 0x0000, 0)) {
                
				for (int i = 0; i < 10; ++i) {
					CalibrationStatus? result = this.QueryCalibration ();
					if (!result.HasValue)
						return false;
                    
					// The & is lifted over the nullable; HasValue was already checked above.
					if ((result & GasAnalyzerDriver.CalibrationStatus.CAL_STATE_MASK) ==
					    GasAnalyzerDriver.CalibrationStatus.CAL_COMPLETE_ERROR)
						return true;
                    
					Thread.Sleep (10);
				}
                
				return false;
			}
			return false;
		}

		/// <summary>
		/// Throws InvalidOperationException if a pipe already exists. Returns false, with no pipe
		/// created, when interface 0 cannot switch to alternate setting 1.
		/// </summary>
		public bool StartSamplingCorrectedData ()
		{
			if (pipe != null)
				throw new InvalidOperationException ();

			// Records left from an earlier session are dropped.
			lock (messageQueueSyncRoot)
				messageQueue.Clear ();
            
			IntPtr interfaceHandle = GetAssociatedInterface (0);
			if (!WinUsb_SetCurrentAlternateSetting (interfaceHandle, 1)) {
				return false;
			}
            
			// Twenty blocks, each built with argument 10, are created once and kept across
			// sessions.
			if (streamBlocks == null) {
				streamBlocks = new WinUsbDevice.AsyncReadWinUsbPipe.Block[20];
				for (int i = 0; i < streamBlocks.Length; ++i)
					streamBlocks [i] = new AsyncReadWinUsbPipe.Block (10);
			}
            
            
			// The value 0 is passed to the pipe as its timeout.
			uint pipeTimeout = 0;
			// Assigned under the lock so the service members see either null or the finished pipe.
			lock (pipeSyncRoot) {
				pipe = new AsyncReadWinUsbPipe (this, interfaceHandle, 1, 0, PipeType.Interrupt, PipePolicy.RawIO,
					pipeTimeout, streamBlocks);
			}
            
			// Registration comes after the pipe exists, so ServiceWaitHandle can return its event.
			AddToServiceThread (this);
            
			return true;
		}

		/// <summary>
		/// Can be called at any time. It resets alternate setting 0 on every call and ignores the
		/// result.
		/// </summary>
		public void StopSamplingCorrectedData ()
		{
			AsyncReadWinUsbPipe currentPipe = null;
            
			// Aborting and clearing under the lock makes OnServiceDriver see null and return;
			// disposal then runs outside the lock.
			lock (pipeSyncRoot) {
				currentPipe = pipe;
				if (currentPipe != null)
					currentPipe.Abort ();
				pipe = null;
			}
            
			if (currentPipe != null) {
				currentPipe.Dispose ();
			}
            
			// Change back to default interface setting
			IntPtr interfaceHandle = GetAssociatedInterface (0);
			WinUsb_SetCurrentAlternateSetting (interfaceHandle, 0);
		}

		/// <summary>
		/// The current list is handed to the caller and a fresh one is installed under the lock, so
		/// each record is returned once and later blocks go to the new list. When not sampling, it
		/// returns an empty array and leaves queued records in place.
		/// </summary>
		public IEnumerable<CorrectedDataVector> Read ()
		{
			if (pipe == null)
				return new CorrectedDataVector[0];
            
			lock (messageQueueSyncRoot) {
				IEnumerable<CorrectedDataVector> result = this.messageQueue;
				this.messageQueue = new List<CorrectedDataVector> ();
				return result;
			}
		}

		/// <summary>
		/// Null when no pipe exists, otherwise the pipe's NextBlockEvent.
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
		/// The next block is taken under pipeSyncRoot; decoding and queueing happen under
		/// messageQueueSyncRoot.
		/// </summary>
		protected override void OnServiceDriver ()
		{
			byte[] data = null;

			lock (pipeSyncRoot) {
				if (pipe == null)
					return;
				data = pipe.ReadNext ();
			}
            
			// Null or empty blocks add nothing.
			if (data == null)
				return;

			if (data.Length == 0)
				return;
            
            
			// The block is split into 10-byte records: a 20-byte block decodes at offsets 0 and
			// 10. A trailing remainder under 10 bytes makes the constructor throw.
			int offset = 0;
			lock (messageQueueSyncRoot) {
				// While more than 10000 records wait for Read, whole blocks are dropped. The check
				// comes before adding, so the queue can exceed 10000 by one block's records.
				if (this.messageQueue.Count > 10000) {
					return;
				}
				for (; offset < data.Length;) {
					CorrectedDataVector vector = new CorrectedDataVector (data, offset);
					offset += CorrectedDataVector.ByteSize;
					if (vector != null)
						messageQueue.Add (vector);
				}
			}
		}
	}
}
