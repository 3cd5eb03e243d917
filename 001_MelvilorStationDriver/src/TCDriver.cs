using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.ComponentModel;

namespace Melvilor.Station.Driver
{
   /// <summary>
	///   Interface driver for FinePointe NAM device embedded in <see cref="Instrument">instruments</see>
	///   and implemented by the CPMA Selector.
   /// </summary>
   public class TCDriver : WinUsbDevice
   {
		/// <summary>
		///   Description of the TC V2 driver to be returned by the device manager. 
		/// </summary>
		public static readonly WindowsDevice.DeviceType DeviceDescription = new WindowsDevice.DeviceType("{ca24c467-6f4b-413f-a6d6-bd67389eb4b2}",
			"000D", "Time Constant Measurement Apparatus", typeof(TCDriver));

      public TCDriver(string path, string deviceInstanceId, Guid typeClass)
         : base(path, deviceInstanceId, typeClass, 1024)
      {
			// This driver shares its class ID with the FlowSense descriptor, and only the second
			// field ("000D" against "000F") tells the two device types apart.
			if (typeClass != DeviceDescription.ClassID)
				throw new ArgumentException();
      }

      public TCDriver(string path, string deviceInstanceId)
         : this(path, deviceInstanceId, DeviceDescription.ClassID)
      {
      }

      /// <summary>
      ///   Driver destructor
      /// </summary>
      protected override void Dispose(bool disposing)
      {
         if (disposing)
         {
            AsyncReadWinUsbPipe p = null;
            lock (pipeSyncRoot)
            {
               // The pipe is cleared under the lock so ServiceWaitHandle and OnServiceDriver see
               // null and stop using it before it is disposed.
               p = pipe;
               pipe = null;
            }
            if (p != null)
            {
               p.Dispose();
            }
         }
         // restore the interface to the default alternate for safe removal and later power mode changes
         try
         {
            // Failures here are only logged, so that base.Dispose still runs.
            IntPtr interface0 = GetAssociatedInterface(0);
            if (interface0 != IntPtr.Zero)
            {
               WinUsbDevice.WinUsb_SetCurrentAlternateSetting(interface0, 0);
            }
         }
         catch (Exception ex)
         {
            Debug.WriteLine("Exception during TCDriver.Dispose(): " + ex.Message);
         }
         base.Dispose(disposing);
      }

      #region API

      /// <summary>
		///   Open driver for device using device info set context
		/// </summary>
		public override bool Open()
		{
			return Open(DevicePath);
		}

		/// <summary>
		///   Method used to instance the boot loader interface for the winusb device.
		/// </summary>
		public override BootLoaderInterface CreateBootLoaderInterface()
		{
			return new WindowsDevice.BootLoaderInterfaceV200(this, DeviceDescription);
		}

		/// <summary>
		///   Begin taking samples from the device.
		/// </summary>
		/// <returns>
		///   <c>true</c> if sampling is started successfully.
		///   <c>false</c> is unable to start sampling.
		/// </returns>
		public bool StartSampling()
		{
			// Only one sampling session is allowed at a time; StopSampling must clear the pipe
			// before this can be called again.
			if (pipe != null)
				throw new InvalidOperationException();

			// Records left from an earlier session are dropped.
			lock (messageQueueSyncRoot)
				messageQueue.Clear();

			// Zero means the next vector is taken as the starting sequence without an error.
			nextSequenceNumber = 0;

			IntPtr interface0 = GetAssociatedInterface(0);
			if (!WinUsb_SetCurrentAlternateSetting(interface0, 1))
				return false;

			if (streamBlocks == null)
			{
				// Preinitialize and constantly reuse the same block buffers to avoid reallocating every read cycle.
				streamBlocks = new AsyncReadWinUsbPipe.Block[4];
				for (int i = 0; i < streamBlocks.Length; i++)
					streamBlocks[i] = new AsyncReadWinUsbPipe.Block(48 * StreamMessage.ByteSize);
			}
			// This is the pipe's timeout, not a read size: 48 x 4 x 5 = 960 ms, so the 20 ms floor
			// does not take effect at the current sizes. Each read fills one 48-message block.
			UInt32 readLength = (UInt32)(48 * streamBlocks.Length * 5);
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
		///   Stop sampling from the device.
		/// </summary>
		public void StopSampling()
		{
			AsyncReadWinUsbPipe p = null;
			lock (pipeSyncRoot)
			{
				p = pipe;
				if (p != null)
				{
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
		public IEnumerable<Object> Read()
		{
			if (pipe == null)
				return new Object[0];
			lock (messageQueueSyncRoot)
			{
				// The whole queue is swapped for an empty list under the lock, so the caller owns
				// the returned list.
				IEnumerable<Object> newMessages = messageQueue;
				messageQueue = new List<Object>();
				return newMessages;
			}
		}

      /// <summary>
      ///   Device manager commands understood by the TC device family.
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
			///   Return the current sync-time identifier.
			/// </summary>
			GetSyncID = 0xC099,

			/// <summary>
			///   Return the entire set of events configured to drive the test.
			///   The event set is a 256 entry list, of 16 bit values in the order
			///   of execution (first to last).  Each event is a signed value between
			///   -32768 (100%) and 32571 (99.5%) representing the percentage of full 
			///   amplitude as negative to positive.  This must match ExpectedFunction
			///   in TCService.cpp
			/// </summary>
			GetForcingFunction = 0xc0a9,

			/// <summary>
			///   Set the entire set of events configured to drive the test.
			///   <see cref="GetForcingFunction"/> for a description of the data format.
			/// Index:
			///   zero to reset the function after power down to the factory default stimulus.
			///   one to save and reset the function after power down to the entry set of events.
			/// </summary>
			SetForcingFunction = 0x40a9,

			/// <summary>
			///   Enable/disable the forcing function output for TC test
			/// </summary>
			EnableForcingFunction = 0x40a8,

			/// <summary>
			///   Set the attenuation of the output voltage after the DAC but before driving the input
			/// </summary>
			SetForcingFunctionAttenuation = 0x40a7,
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
               if (pipe == null)
                  return null;
               return pipe.NextBlockEvent;
            }
         }
      }

      /// <summary>
      ///   Responsible for reading the data and queueing the resulting messages.
      /// </summary>
      protected override void OnServiceDriver()
      {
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
						string.Format("FinePointe NAM instrument '{0}' queue overflow.", this.InstanceId), null));
					return;
				}
				// The block is handled as a run of fixed 34 byte messages.
				for (int vp = 0; vp < source.Length; vp += StreamMessage.ByteSize)
				{
					Object msg = null;
					// The whole first byte is compared here, so 0x0D and 0x0E are not available as
					// Vector sequence numbers; any other value is parsed as a Vector.
					switch (source[vp])
					{
						case StreamMessage.DataLostItem.MessageType:
							msg = new StreamMessage.DataLostItem(
								string.Format("Data Lost in FinePointe NAM Unit : {0}", BitConverter.ToUInt16(source, vp + 1)), null);
							break;
						case StreamMessage.Environmental.MessageType:
							msg = new StreamMessage.Environmental(source, vp);
							break;
						default:
							StreamMessage.Vector v = new StreamMessage.Vector(source, vp);
							msg = v;
							TestSequenceNumber(v.Sequence);
							break;
					}
					messageQueue.Add(msg);
				}
			}
      }

		/// <summary>
		///   Compare the sequence number to a packets next expected, and 
		///   if in error add a message to the queue.
		/// </summary>
		private void TestSequenceNumber(byte sequence)
		{
			// Zero means the next packet is taken as the new starting point.
			if (nextSequenceNumber == 0)
				nextSequenceNumber = sequence;	// first packet
			else if (nextSequenceNumber != sequence)
			{
				Debug.WriteLine(string.Format("SequenceError Detected : {0}, {1}", nextSequenceNumber, sequence));
				messageQueue.Add(new StreamMessage.SequenceError());
				nextSequenceNumber = 0;
				return;
			}
			nextSequenceNumber++;
			// The counter never drops below 16, so expected sequence numbers run from 16 up to 255
			// and then wrap through 0 back to 16.
			if (nextSequenceNumber < 16)
				nextSequenceNumber = 16;
		}

		/// <summary>
		///   Set the sync packet identifier to the current device session.
		/// </summary>
		private bool SendSyncID(byte id)
		{
			return ControlOut((UInt16)Requests.SetSyncID, id, 0);
		}
      #endregion

      #region Private declarations
      private object pipeSyncRoot = new object();
      private AsyncReadWinUsbPipe pipe = null;

		private byte nextSequenceNumber;					// next data packet to expect for continuity

		private List<Object> messageQueue = new List<Object>();
		private object messageQueueSyncRoot = new object();

      private AsyncReadWinUsbPipe.Block[] streamBlocks = null;

      private const int ForcingFunctionDescriptorSize = 515;

      private static readonly TimeSpan SynchronizationTolerance = new TimeSpan(10000);		// 1 ms
      #endregion

      #region Abstract Interface
      /// <summary>
      ///   Base class for all possible NAM messages from a single instance
      /// </summary>
      public abstract class StreamMessage
      {
         /// <summary>
         /// Vector uses 2 header bytes plus 8 four-byte leads, 34 bytes, which fills the whole
         /// message slot.
         /// </summary>
         public const int ByteSize = 34;
         protected StreamMessage()
         {
         }

         public class Vector : StreamMessage
         {
				private byte sequence;
				private byte epoch;
				private int[] lead;

				public Vector(int[] lead)
				{
					this.lead = lead;
					sequence = 0;
					epoch = 0;
				}

				// from raw bytes into numeric parts
				public Vector(byte[] bufferData, int offset)
				{
					Debug.Assert((bufferData.Length >= ByteSize + offset));

					sequence = bufferData[offset++];
					epoch = bufferData[offset++];
					lead = new int[8];
					for (int i = 0; i < lead.Length; i++)
					{
						lead[i] = BitConverter.ToInt32(bufferData, offset);
						offset += 4;
					}
				}

            public Vector(byte[] bufferData)
               : this(bufferData, 0)
            {
            }

				public int[] Lead { get { return lead; } }

				/// <summary>
				/// The stimulus is read from lead 2, and Response and Response1 both return lead 0.
				/// </summary>
				public int Stimulus { get { return lead[2]; } }
				public int Response { get { return lead[0]; } }
				public int Response1 { get { return lead[0]; } }
				public int Response2 { get { return lead[1]; } }

         	public byte Sequence { get { return sequence; } }
				public byte Epoch { get { return epoch; } }

				public void ChangeSignals(int[] lead)
				{
					this.lead = lead;
				}
			}

			public class Environmental : StreamMessage
			{
				public const byte MessageType = 0x0d;

				private float temperature;
				private float humidity;
				private float patm;

				public Environmental(byte[] bufferData, int offset)
				{
					// After the opcode come three little-endian floats: temperature, humidity,
					// then atmospheric pressure.
					offset++;	// skip opcode
					temperature = BitConverter.ToSingle(bufferData, offset);
					offset += 4;
					humidity = BitConverter.ToSingle(bufferData, offset);
					offset += 4;
					patm = BitConverter.ToSingle(bufferData, offset);
					offset += 4;
				}

				public float Temperature { get { return temperature; } }
				public float Humidity { get { return humidity; } }
				public float Patm { get { return patm; } }
			}

			public class DataLostItem : StreamMessage
			{
				public const byte MessageType = 0x0e;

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
         /// </summary>
         QueueSize,

         /// <summary>
         ///   Get the total number of NACK responses on the input pipe.
         /// </summary>
         NackIn,

         /// <summary>
         ///   Get or test the number of Nack's sent from the device on the output pipe.
         ///   This metric provides a view of whether the OUTPUT reports from the FinePointe NAM device
         ///   is reliable or not.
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
               if (ControlOut(0x409A, 0, 1, new byte[] {
                  0x49, 0x03, 0x02, 0x06, 0x02, 0x04, }))
                  return 1;
               return null;
            default:
               return null;
         }
      }

		/// <summary>
		///   Return the current forcing function stimulus
		/// </summary>
		/// <returns>
      ///   Null if unable to read the stimulus due to rejection by the device
      ///   or a communication failure.   The inventory returned may be
      ///   incomplete if the device is unable to properly respond to the request.
		/// </returns>
		public Int16[] GetForcingFunction()
		{
			// The descriptor is 515 bytes: a 2 byte length, the ID byte 0xA0, and 256 samples of
			// 16 bits.
			byte[] data = ControlIn((ushort)Requests.GetForcingFunction, 0, 0, ForcingFunctionDescriptorSize);
			if (data == null)
				return null;
			// Unlike the FlowSense packets, the length field here is 16 bits, because 515 does not
			// fit in a byte.
			UInt16 len = BitConverter.ToUInt16(data, 0);
			// The device's length field must match both the bytes received and the fixed 515, so a
			// short transfer is rejected before parsing.
			if ((len != data.Length) || (data[2] != 0xa0) || (data.Length != ForcingFunctionDescriptorSize))
				throw new Exception("Unexpected data returned from TC unit");
			Int16[] events = new Int16[256];
			int offset = 3;
			for (int i = 0; i < events.Length; i++, offset += 2)
			{
				events[i] = BitConverter.ToInt16(data, offset);
			}
			return events;
		}

		/// <summary>
		///   Set the forcing function for the TC Unit and make it the default
		///   in the flash file system after power cycle. 
		/// </summary>
		/// <param name="forcingFunction">
		///   256 sample stimulus to make the forcing function.   Must match
		///   definition in <see cref="GetForcingFunction"/>
		/// </param>
		/// <returns>
		///   <c>true</c> if command is successful.   Warnign adn erro conditions are
		///   logged by adding drivers to the Device Manager.
		/// </returns>
		public bool SetForcingFunction(Int16[] forcingFunction)
		{
			return SetForcingFunction(forcingFunction, true);
		}

		/// <summary>
		///   Set the forcing function for the TC Unit and optionally specify
		///   keep it as the current default stimulus.
		/// </summary>
		/// <param name="forcingFunction">
		///   256 sample stimulus to make the forcing function. Must match
		///   definition in <see cref="GetForcingFunction"/>
		/// </param>
		/// <param name="saveAsDefault">
		///   <c>true</c> to store in flash and replace any previous stimulus.
		///   <c>false</c> to keep it only for the next power cycle.
		/// </param>
		/// <returns>
		///   <c>true</c> if command is successful.   Warning and error conditions are
		///   logged by adding drivers to the Device Manager.
		/// </returns>
		public bool SetForcingFunction(Int16[] forcingFunction, bool saveAsDefault)
		{
			using (System.IO.MemoryStream buffer = new System.IO.MemoryStream())
			{
				using (System.IO.BinaryWriter message = new System.IO.BinaryWriter(buffer))
				{
					message.Write((ushort)ForcingFunctionDescriptorSize);
					message.Write((byte)0xa0);
					foreach (Int16 f in forcingFunction)
						message.Write(f);
					byte[] value = buffer.ToArray();
					// Only an array of exactly 256 samples produces 515 bytes; any other count
					// throws before anything is sent.
					if (value.Length != ForcingFunctionDescriptorSize)
					{
						throw new Exception("Invalid forcing function.");
					}
					// Index 1 stores the function in flash as the power-up default, and Index 0
					// restores the factory default at the next power-up.
					int index = 0;
					if (saveAsDefault)
						index = 1;
					return ControlOut((ushort)Requests.SetForcingFunction, index, 0, value);
				}
			}
		}

		/// <summary>
		///   Enable generation of the forcing function to the output and generate
		///   reports
		/// </summary>
		/// <param name="onOff">
		///   <c>true</c> to turn on the forcing function.
		///   <c>false</c> to disable the forcing function.
		/// </param>
		/// <returns>
		///   <c>true</c> if command is successful.   Warnign adn erro conditions are
		///   logged by adding drivers to the Device Manager.
		/// </returns>
		public bool EnableForcingFunction(bool onOff)
		{
			// Value 1 turns the output on and value 0 turns it off.
			return ControlOut((ushort)Requests.EnableForcingFunction, onOff ? 1 : 0, 0);
		}

		/// <summary>
		///   Set the attenuation level of the output driver signal after the D/A but before driving the
		///   input connector.
		/// </summary>
		/// <param name="attenuation">
		///   <c>false</c> for a high output value (1 Vrms).
		///   <c>true</c> to attenuate the output by 20 dB (0.1 Vrms)
		/// </param>
		/// <returns>
		///   <c>true</c> if command is successful.   Warnign adn erro conditions are
		///   logged by adding drivers to the Device Manager.
		/// </returns>
		public bool SetForcingFunctionAttenuation(Byte attenuation)
		{
			// The byte is sent unchanged in the Value field, so 0 selects the full output and a
			// nonzero value is passed through to the device as given.
			return ControlOut((ushort)Requests.SetForcingFunctionAttenuation, attenuation, 0);
		}
      #endregion
   }
}
