using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Melvilor.Station.Driver
{
	public abstract class FinePointeNAMDriver : WinUsbDevice
	{

		public class PipeFlowCalibration
		{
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
					get { return this.deltaVoltage; }
				}

				public float Flow
				{
					get { return this.flow; }
				}
			}

			private float zeroPressureVoltage;
			private Pair[] samples;
			private float maximumVoltage;
			private float minimumVoltage;
			private float quantumVoltage;
			private double a;
			private double b;

			public PipeFlowCalibration(float zeroPressureVoltage, float deltaVoltage1, float flow1, float deltaVoltage2, float flow2, float minVoltage, float maxVoltage, float quantVoltage)
			{
				this.zeroPressureVoltage = zeroPressureVoltage;
				this.samples = new Pair[]
							{
								new Pair(deltaVoltage1, flow1),
								new Pair(deltaVoltage2, flow2)
							};
				this.maximumVoltage = maxVoltage;
				this.minimumVoltage = minVoltage;
				this.quantumVoltage = quantVoltage;

				this.ComputeCoefficients();
			}

			public float ZeroPressureVoltage
			{
				get { return this.zeroPressureVoltage; }
			}

			public Pair[] Samples
			{
				get { return this.samples; }
			}

			public float MaximumVoltage
			{
				get { return this.maximumVoltage; }
			}

			public float MinimumVoltage
			{
				get { return this.minimumVoltage; }
			}

			public float QuantumVoltage
			{
				get { return this.quantumVoltage; }
			}

			private void ComputeCoefficients()
			{
				float k = Samples[0].Flow * Samples[0].Flow * Samples[1].Flow - Samples[1].Flow * Samples[1].Flow * Samples[0].Flow;
				this.a = (Samples[0].DeltaVoltage * Samples[1].Flow - Samples[0].Flow * Samples[1].DeltaVoltage) / k;
				this.b = (Samples[0].Flow * Samples[0].Flow * Samples[1].DeltaVoltage - Samples[1].Flow * Samples[1].Flow * Samples[0].DeltaVoltage) / k;
			}

			public double VoltageToFlow(double voltage)
			{
				return DeltaVoltageToFlow(voltage - ZeroPressureVoltage);
			}

			public double DeltaVoltageToFlow(double deltaVoltage)
			{
				if (this.a >= 0 && this.b >= 0)
				{
					if (deltaVoltage < 0)
					{
						return (-this.b + Math.Sqrt(this.b * this.b - 4 * this.a * deltaVoltage)) / (-2 * this.a);
					}
					else
					{
						return (-this.b + Math.Sqrt(this.b * this.b + 4 * this.a * deltaVoltage)) / (2 * this.a);
					}
				}
				else if (this.a >= 0 && this.b < 0)
				{
					if (deltaVoltage < 0)
					{
						return (-this.b - Math.Sqrt(this.b * this.b - 4 * this.a * deltaVoltage)) / (-2 * this.a);
					}
					else
					{
						return (-this.b - Math.Sqrt(this.b * this.b + 4 * this.a * deltaVoltage)) / (2 * this.a);
					}
				}
				else if (this.a < 0 && this.b >= 0)
				{
					if (deltaVoltage > 0)
					{
						return (-this.b + Math.Sqrt(this.b * this.b - 4 * this.a * deltaVoltage)) / (-2 * this.a);
					}
					else
					{
						return (-this.b + Math.Sqrt(this.b * this.b + 4 * this.a * deltaVoltage)) / (2 * this.a);
					}
				}
				else
				{
					if (deltaVoltage > 0)
					{
						return (-this.b - Math.Sqrt(this.b * this.b - 4 * this.a * deltaVoltage)) / (-2 * this.a);
					}
					else
					{
						return (-this.b - Math.Sqrt(this.b * this.b + 4 * this.a * deltaVoltage)) / (2 * this.a);
					}
				}
			}
		}

		public class SignalCalibration
		{
			public class Pair
			{
				private float voltage;
				private float unit;

				public Pair(float voltage, float unit)
				{
					this.voltage = voltage;
					this.unit = unit;
				}

				public float Voltage
				{
					get { return this.voltage; }
				}

				public float Unit
				{
					get { return this.unit; }
				}
			}

			private Pair[] samples;
			private float minimumVoltage;
			private float maximumVoltage;
			private float quantumVoltage;

			public SignalCalibration(float v1, float u1, float v2, float u2, float minVoltage, float maxVoltage, float quantVoltage)
			{
				this.samples = new Pair[]
							{
								new Pair(v1, u1),
								new Pair(v2, u2)
							};
				this.minimumVoltage = minVoltage;
				this.maximumVoltage = maxVoltage;
				this.quantumVoltage = quantVoltage;
			}

			public Pair[] Samples
			{
				get { return this.samples; }
			}

			public float MaximumVoltage
			{
				get { return this.maximumVoltage; }
			}

			public float MinimumVoltage
			{
				get { return this.minimumVoltage; }
			}

			public float QuantumVoltage
			{
				get { return this.quantumVoltage; }
			}
		}

		#region StreamMessages

		public abstract class StreamMessage
		{
			public static int GetByteSize(int siteCount)
			{
				//For each site two floats and the message type are included
				//The message type is included once in this size
				return (siteCount * 2 * (sizeof(float))) + 2;
			}

			protected StreamMessage() { }

			[Flags]
			public enum BiasFlowFailureState
			{
				Enabled = 0x01,
				Error = 0x02,
				Mask = 0x03
			};

			[Flags]
			public enum NebulizerState
			{
				On = 0x04,
				Error = 0x08,
				Connected = 0x10,
				Mask = 0x1C
			};

			[Flags]
			public enum TransducerConnectionState
			{
				Nasal = 0x20,
				Thoracic = 0x40,
				Chamber = 0x80,
				Mask = 0xE0
			}

			[Flags]
			public enum PlayButtonState
			{
				Enabled = 0x100,
				Pressed = 0x200,
				Mask = 0x300
			}

			#region Status
			public class Status : StreamMessage
			{
				public const byte MessageType = 0x0F;

				BiasFlowFailureState[] biasFlowFailure;
				TransducerConnectionState[] transducersConnected;
				PlayButtonState[] acknowledgeButton;
				NebulizerState[] nebulizer;

				public Status(byte[] bufferData, int offset, int siteCount)
				{
					biasFlowFailure = new BiasFlowFailureState[siteCount];
					transducersConnected = new TransducerConnectionState[siteCount];
					acknowledgeButton = new PlayButtonState[siteCount];
					nebulizer = new NebulizerState[siteCount];
					offset += 2;

					for(int i = 0; i < siteCount; i++)
					{
						ushort status = BitConverter.ToUInt16(bufferData, offset);
						offset += 2;
						biasFlowFailure[i] = (BiasFlowFailureState)(status & (ushort)BiasFlowFailureState.Mask);
						nebulizer[i] = (NebulizerState)(status & (ushort)NebulizerState.Mask);
						transducersConnected[i] = (TransducerConnectionState)(status & (ushort)TransducerConnectionState.Mask);
						acknowledgeButton[i] = (PlayButtonState)(status & (ushort)PlayButtonState.Mask);
					}
				}

				public Status(BiasFlowFailureState[] biasFlowFailure, TransducerConnectionState[] transducersConnected, PlayButtonState[] acknowledgeButton, NebulizerState[] nebulizer)
				{
					this.biasFlowFailure = biasFlowFailure;
					this.transducersConnected = transducersConnected;
					this.acknowledgeButton = acknowledgeButton;
					this.nebulizer = nebulizer;
				}

				public BiasFlowFailureState[] BiasFlowFailure
				{
					get { return biasFlowFailure; }
				}
				public TransducerConnectionState[] TransducersConnected
				{
					get { return this.transducersConnected; }
				}
				public PlayButtonState[] AcknowledgeButton
				{
					get { return this.acknowledgeButton; }
				}
				public NebulizerState[] Nebulizer
				{
					get { return this.nebulizer; }
				}

			};
			#endregion

			#region RegulatorVector
			public class RegulatorVector : StreamMessage
			{
				public const byte MessageType = 0x0D;

				private float r1Pressure;
				private UInt16 pumpDuty;
				private Int16 pumpError;
				private UInt16 r1LeakDuty;
				private Int16 r1LeakError;

				public RegulatorVector(byte[] data, int offset, int siteCount)//Offset should start on the MessageType
				{
					if (siteCount == 4)
					{
						offset++;

						this.r1Pressure = BitConverter.ToSingle(data, offset);
						offset += 4;

						offset += 4;

						pumpDuty = BitConverter.ToUInt16(data, offset);
						offset += 2;
						pumpError = BitConverter.ToInt16(data, offset);
						offset += 2;
						r1LeakDuty = BitConverter.ToUInt16(data, offset);
						offset += 2;
						r1LeakError = BitConverter.ToInt16(data, offset);
						offset += 2;
						offset += 2;
						offset += 2;

						return;
					}
					offset++;
					this.r1Pressure = BitConverter.ToSingle(data, offset);
					offset += 4;
					pumpDuty = BitConverter.ToUInt16(data, offset);
					offset += 2;
					pumpError = BitConverter.ToInt16(data, offset);
					offset += 2;
					r1LeakDuty = BitConverter.ToUInt16(data, offset);
					offset += 2;
					r1LeakError = BitConverter.ToInt16(data, offset);
					offset += 2;

				}

				public float R1Pressure
				{
					get { return this.r1Pressure; }
				}

				public UInt16 PumpDuty
				{
					get { return this.pumpDuty; }
				}

				public Int16 PumpError
				{
					get { return this.pumpError; }
				}

				public UInt16 R1LeakDuty
				{
					get { return this.r1LeakDuty; }
				}

				public Int16 R1LeakError
				{
					get { return this.r1LeakError; }
				}
			}
			#endregion

			#region BiasFlowVector
			public class BiasFlowVector : StreamMessage
			{
				public const byte NasalMessageType = 0x0C;
				public const byte ThoracicMessageType = 0x0B;

				float[] biasFlow;
				UInt16[] duty;
				Int16[] error;
				bool isThoracic;
				bool isNasal;

				public BiasFlowVector(byte[] data, int offset, int siteCount)//Offset should start on the MessageType
				{
					isThoracic = data[offset] == ThoracicMessageType;
					isNasal = data[offset] == NasalMessageType;

					if (!isNasal && !isThoracic)
						throw new Exception("Invalid BiasFlow Data!");

					offset += 2;//NOTE: Jumping SiteCount also!
					biasFlow = new float[siteCount];
					duty = new UInt16[siteCount];
					error = new Int16[siteCount];

					for (int i = 0; i < siteCount; i++)
					{
						biasFlow[i] = BitConverter.ToSingle(data, offset);
						offset += 4;
					}


					for (int i = 0; i < siteCount; i++)
					{
						duty[i] = BitConverter.ToUInt16(data, offset);
						offset += 2;
					}

					for (int i = 0; i < siteCount; i++)
					{
						error[i] = BitConverter.ToInt16(data, offset);
						offset += 2;
					}
				}

				public float[] BiasFlow
				{
					get { return this.biasFlow; }
				}

				public UInt16[] Duty
				{
					get { return this.duty; }
				}

				public Int16[] Error
				{
					get { return this.error; }
				}

				public bool IsThoracic
				{
					get { return this.isThoracic; }
				}

				public bool IsNasal
				{
					get { return this.isNasal; }
				}
			}
			#endregion

			#region BiasFlowSample
			public class BiasFlowSample : StreamMessage
			{
				public const byte MessageType = 0x0A;

				float nasalVoltage;
				float nasalFlow;
				float thoracicVoltage;
				float thoracicFlow;


				public BiasFlowSample(byte[] data, int offset, int siteCount)//Offset should start on the MessageType
				{
					offset++;
					nasalVoltage = BitConverter.ToSingle(data, offset);
					offset += 4;
					nasalFlow = BitConverter.ToSingle(data, offset);
					offset += 4;
					thoracicVoltage = BitConverter.ToSingle(data, offset);
					offset += 4;
					thoracicFlow = BitConverter.ToSingle(data, offset);
					offset += 4;
				}

				public float NasalVoltage
				{
					get { return this.nasalVoltage; }
				}

				public float NasalFlow
				{
					get { return this.nasalFlow; }
				}

				public float ThoracicVoltage
				{
					get { return this.thoracicVoltage; }
				}

				public float ThoracicFlow
				{
					get { return this.thoracicFlow; }
				}
			}
			#endregion

			#region Vector
			public class Vector : StreamMessage
			{
				private byte sequence;
				private byte syncID;
				private float[] thoracicFlow;
				private float[] nasalFlow;

				//This Ctor is used for the Test Vector creation!!
				public Vector(float[] thoracic, float[] nasal)
				{
					this.thoracicFlow = thoracic;
					this.nasalFlow = nasal;

					this.sequence = 0;
					this.syncID = 0;
				}

				public Vector(byte[] bufferData, int offset, int siteCount)
				{
					System.Diagnostics.Debug.Assert(bufferData.Length >= GetByteSize(siteCount) + offset);

					thoracicFlow = new float[siteCount];
					nasalFlow = new float[siteCount];

					this.sequence = bufferData[offset++];
					this.syncID = bufferData[offset++];

					for (int i = 0; i < siteCount; i++)
					{
						nasalFlow[i] = -BitConverter.ToSingle(bufferData, offset);
						offset += 4;
						thoracicFlow[i] = -BitConverter.ToSingle(bufferData, offset);
						offset += 4;
					}
				}

				public float[] ThoracicFlow
				{
					get { return this.thoracicFlow; }
				}

				public float[] NasalFlow
				{
					get { return this.nasalFlow; }
				}

				public byte Sequence
				{
					get { return this.sequence; }
				}

				public byte SyncID
				{
					get { return this.syncID; }
				}

				public void ChangeSignals(float[] nasal, float[] thoracic)
				{
					this.thoracicFlow = thoracic;
					this.nasalFlow = nasal;
				}
			}
			#endregion

			#region DataLost
			public class DataLostItem : StreamMessage
			{
				public const byte MessageType = 0x0E;

				private string message;
				private Exception exception;

				public DataLostItem(string message, Exception e)
				{
					this.message = message;
					this.exception = e;
				}

				public string Message
				{
					get { return this.message; }
				}

				public Exception Exception
				{
					get { return this.exception; }
				}
			}
			#endregion

			#region Synchronize
			public class SynchronizeItem : StreamMessage
			{
				private DateTime time;

				public SynchronizeItem(DateTime time)
				{
					this.time = time;
				}

				public DateTime Time
				{
					get { return this.time; }
				}
			}
			#endregion

			#region SequenceError
			public class SequenceError : StreamMessage
			{
			}
			#endregion
		}

		#endregion

		public delegate DateTime SychronizationTimeSource();

		Object pipeSyncRoot = new object();
		AsyncReadWinUsbPipe pipe = null;
		private DateTime timeSent;
		private int nextLoopBackTest;
		private byte nextSequenceNumber;
		private static readonly TimeSpan SynchronizationTolerance = new TimeSpan(10000);
		private byte currentSyncID = 0;
		private byte nextSyncID = 0x0A;
		private SychronizationTimeSource syncTimeSource;
		protected int calibrationSite;

		List<StreamMessage> messageQueue = new List<StreamMessage>();
		object messageQueueSyncRoot = new object();
		AsyncReadWinUsbPipe.Block[] streamBlocks = null;
		public readonly int MaximumSites;
		private readonly int StreamMessageByteSize;

		private const int SetDisplayPageDescriptorLength = 98;
		private const int NebulizerSettingsDescriptorSize = 10;
		private const int BiasFlowSettingsDescriptorSize = 10;
		private const int RegulatorSettingsDescriptorLength = 7;

		public enum Diagnostic
		{
			QueueSize = 0,
			NackIn = 1,
			NackOut = 2
		}

		protected FinePointeNAMDriver(string path, string deviceInstanceId, Guid typeClass, int siteCount) : base(path, deviceInstanceId, typeClass, 1024)
		{
			calibrationSite = -1;
			this.MaximumSites = siteCount;
			this.StreamMessageByteSize = StreamMessage.GetByteSize(siteCount);
		}

		protected override void Dispose(bool disposing)
		{
			if(disposing)
			{
				AsyncReadWinUsbPipe p = null;
				lock(pipeSyncRoot)
				{
					p = this.pipe;
					this.pipe = null;
				}

				if(p != null)
				{
					p.Dispose();
				}
			}

			//Disable bulk alternate setting (see StopSampling())
			try
			{
				IntPtr h = this.GetAssociatedInterface(0);
				if(h != IntPtr.Zero)
				{
					WinUsb_SetCurrentAlternateSetting(h, 0);
				}
			}
			catch(Exception e)
			{
				Debug.WriteLine("Exception during NAMDriver.Dispose(): " + e.Message);
			}

			base.Dispose(disposing);
		}
		
		public abstract void GetCalibratorProperties(
			out float volume,
			out float pressure);
        public abstract bool SetCalibratorProperties(float mlVolume, float cmH2OPressure);
		public abstract bool GetTargetEffectiveRange(out float maxNasal, out float minNasal, out float maxThoracic, out float minThoracic);
		public abstract bool SetTargetEffectiveRange(float maxNasal, float minNasal, float maxThoracic, float minThoracic);
		public abstract SiteCalibration GetCalibration(int siteIndex, bool interimCalibration);
		public abstract SiteBiasFlowCalibration GetBiasFlowCalibration(int siteIndex);

		public int TotalDataLost
		{
			get;
			private set;
		}

		public bool SetDisplayPage(int siteIndex, int page, string upperLine, string lowerLine)
		{
			string upper = upperLine.PadRight(24, ' ').Substring(0, 24);
			string lower = lowerLine.PadRight(24, ' ').Substring(0, 24);

			byte[] upper16 = Encoding.Unicode.GetBytes(upper);
			Debug.Assert(upper16.Length == 48);
			byte[] lower16 = Encoding.Unicode.GetBytes(lower);
			Debug.Assert(lower16.Length == 48);

			byte[] data = new byte[SetDisplayPageDescriptorLength];
			data[0] = SetDisplayPageDescriptorLength;
			data[1] = 0x20;
			Array.Copy(upper16, 0, data, 2, upper16.Length);
			Array.Copy(lower16, 0, data, 2 + upper16.Length, lower16.Length);

			return this.ControlOut(0x4420, siteIndex, page, data);
		}


		public bool SetPlayState(int siteIndex, bool enabled, bool state)
		{
			//The low nibble of the control code specifies a desired play button state:
			//	0x0 - Disabled
			//	0x1 - Enabled and Pressed (Down)
			//	0x2 - Enabled and Released (Up)
			int code;
			if(!enabled)
			{
				code = 0x0;
			}
			else if(!state)
			{
				code = 0x1;
			}
			else
			{
				code = 0x2;
			}

			return this.ControlOut(0x4415, siteIndex, code);
		}

		public bool StartSampling(SychronizationTimeSource syncTimeSource)
		{
			if(this.pipe != null)
				throw new InvalidOperationException();

			// Records left from an earlier session are dropped.
			lock (messageQueueSyncRoot)
				messageQueue.Clear();

			this.currentSyncID = 0;
			this.nextSyncID = 0x0A;
			this.nextSequenceNumber = 0;

			this.syncTimeSource = syncTimeSource;

			this.nextLoopBackTest = Environment.TickCount;

			//Enable bulk alternate setting (see StopSampling())
			IntPtr h = this.GetAssociatedInterface(0);
			if(!WinUsb_SetCurrentAlternateSetting(h, 1))
			{
				return false;
			}

			if(this.streamBlocks == null)
			{
				this.streamBlocks = new AsyncReadWinUsbPipe.Block[20];
				for(int i = 0; i < this.streamBlocks.Length; ++i)
					this.streamBlocks[i] = new AsyncReadWinUsbPipe.Block(20 * (this.StreamMessageByteSize));
			}

			uint serviceInterval = (uint)(20 * this.streamBlocks.Length * 2);
			if(serviceInterval < 20)
				serviceInterval = 20;
			
			lock(this.pipeSyncRoot)
			{
				this.pipe = new AsyncReadWinUsbPipe(
					this,
					h,
					1,
					0,
					PipeType.Interrupt,
					PipePolicy.RawIO,
					serviceInterval,
					this.streamBlocks);
			}

			WinUsbDevice.AddToServiceThread(this);

			return true;
		}

		public void StopSampling()
		{
			this.currentSyncID = 0;

			AsyncReadWinUsbPipe p = null;
			lock(this.pipeSyncRoot)
			{
				p = this.pipe;
				if(p != null)
				{
					p.Abort();
				}

				this.pipe = null;
			}

			if(p != null)
			{
				p.Dispose();
			}

			//Disable bulk alternate setting.  The Motorola driver does not support this behavior, but our
			//FPGA returns a zero-length packet indefinitely after a packet is received.  An application using
			//the Motorola driver will be able to communicate with the device after the device is powered on,
			//but not after the driver is unloaded because the driver is closed and has no chance to shut off
			//streaming.  So anything in the device we code to respond to the state of bulk alternate setting
			//would not behave correctly.  But since they are our final design, requiring an application to
			//closed the driver and write the zero altsetting seems reasonable.
			IntPtr h = this.GetAssociatedInterface(0);
			WinUsb_SetCurrentAlternateSetting(h, 0);
		}

		public IEnumerable<StreamMessage> Read()
		{
			if(this.pipe == null)
				return new StreamMessage[] { };

			lock(this.messageQueueSyncRoot)
			{
				IEnumerable<StreamMessage> m = this.messageQueue;
				this.messageQueue = new List<StreamMessage>();
				return m;
			}
		}

		public bool SetVoltageMode(bool mode)
		{
			return this.ControlOut(0x40A4, 0, Convert.ToUInt16(mode));
		}

		public bool GetVoltageMode()
		{
			byte[] data = this.ControlIn(0xC0A4, 0, 0, 1);
			return data != null && data[0] != 0x00;
		}

		public class CalibrationStatus
		{
			public enum CalibrationState
			{
				WaitingToBegin = 0,
				Running,
				Complete,
				Failed,
				Cancelled
			};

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
				get { return this.state; }
			}

			public string Status
			{
				get { return this.status; }
			}

			public string Detail
			{
				get { return this.detail; }
			}

			public int PercentComplete
			{
				get { return this.percentComplete; }
			}
		}

		public CalibrationStatus GetCalibrationStatus()
		{
			const int GetCalibrationStatusLength = 6;

			byte[] data = this.ControlIn(0xC0A2, 0, 0, GetCalibrationStatusLength);

			if(data == null)
				return null;

			if(data[0] != data.Length || data[1] != 0xA2)
				throw new Exception("Unexpected data returned from FinePointe NAM unit");

			string s = "";
			if(data[3] != 0)
				s = this.GetStringDescriptor(data[3]);
			string d = "";
			if(data[4] != 0)
				d = this.GetStringDescriptor(data[4]);

			CalibrationStatus.CalibrationState state;
			switch(data[2])
			{
				case 0x00:
					state = CalibrationStatus.CalibrationState.WaitingToBegin;
					break;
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
			};

			return new CalibrationStatus(state, s, d, data[5]);
		}

		/// <summary>
		/// Tests the S.D.D. device to ensure it is sending unsolicited notification propery.
		/// This test sends an event message to the computer based on the DiagnosticType.
		/// After calling this method the Diagnostic.GetValue should have updated.
		/// </summary>
		/// <param name="value">The Diagnostic device to test</param>
		/// <returns>A byte that can be checked to verify if the pass succeded</returns>
		public byte? GetDiagnostic(Diagnostic value)
		{
			byte[] result;
			switch(value)
			{
				case Diagnostic.QueueSize:
					result = this.ControlIn(0xC09A, (int)Diagnostic.QueueSize, 0, 1);
					if(result == null)
						return null;

					if(result.Length != 1)
					{
						Debug.WriteLine(string.Format("Last Error: {0}", new Win32Exception().Message));
						return null;
					}

					return result[0];
				case Diagnostic.NackIn:
					result = this.ControlIn(0xC09A, (int)Diagnostic.QueueSize, 1, 1);
					if(result == null)
						return null;

					return result[0];
				case Diagnostic.NackOut:
					if(this.ControlOut(0x409A, 0, 1, new byte[] { 0x49, 0x03, 0x02, 0x06, 0x02, 0x04 }))
						return 1;
					else
						return null;
				default:
					return null;
			}
		}
		
		bool SendSyncID(byte id)
		{
			return this.ControlOut(0x4099, id, 0);
		}

		protected override WaitHandle ServiceWaitHandle
		{
			get
			{
				lock(this.pipeSyncRoot)
					return this.pipe == null ? null : this.pipe.NextBlockEvent;
			}
		}
		
		protected override void OnServiceDriver()
		{
			if(this.syncTimeSource != null)
			{
				if(Environment.TickCount - nextLoopBackTest > 0)
				{
					nextLoopBackTest = Environment.TickCount + 5000;

					this.currentSyncID = nextSyncID;
					nextSyncID++;
					if(nextSyncID > 100)
						nextSyncID = 0x0A;

					DateTime start = this.syncTimeSource();
					if(this.SendSyncID(this.currentSyncID))
					{
						this.timeSent = this.syncTimeSource();

						if(this.timeSent - start > FinePointeNAMDriver.SynchronizationTolerance)
						{
							this.nextLoopBackTest = Environment.TickCount + 1000;
							this.currentSyncID = 0;
						}
					}
					else
					{
						this.currentSyncID = 0;
					}
				}
			}

			byte[] messages = null;
			lock(pipeSyncRoot)
			{
				if(pipe == null)
					return;

				messages = pipe.ReadNext();
			}

			if(messages == null)
				return;

			if(messages.Length == 0)
				return;

			lock(this.messageQueueSyncRoot)
			{
				if(this.messageQueue.Count > 10000)
				{
					this.messageQueue.Clear();
					this.messageQueue.Add(new StreamMessage.DataLostItem(String.Format("FinePointe NAM instrument '{0}' queue overflow.", this.InstanceId), null));
					return;
				}

				for(int i = 0; i < messages.Length; i += StreamMessageByteSize)
				{
					StreamMessage m = null;
					switch(messages[i])
					{
						case StreamMessage.Status.MessageType:
							m = new StreamMessage.Status(messages, i, MaximumSites);
							break;
						case StreamMessage.DataLostItem.MessageType:
							this.TotalDataLost += BitConverter.ToUInt16(messages, i + 1);
							m = new StreamMessage.DataLostItem(String.Format("Data Lost in FinePointe NAM Unit : {0}", BitConverter.ToUInt16(messages, i + 1)), null);
							break;
						case StreamMessage.RegulatorVector.MessageType:
							m = new StreamMessage.RegulatorVector(messages, i, MaximumSites);
							break;
						case StreamMessage.BiasFlowSample.MessageType:
							m = new StreamMessage.BiasFlowSample(messages, i, MaximumSites);
							break;
						case StreamMessage.BiasFlowVector.ThoracicMessageType:
						case StreamMessage.BiasFlowVector.NasalMessageType:
							m = new StreamMessage.BiasFlowVector(messages, i, MaximumSites);
							break;
						default:
							StreamMessage.Vector vector = new StreamMessage.Vector(messages, i, MaximumSites);
							m = vector;
							this.TestSynchronize(vector.SyncID);
							this.TestSequenceNumber(vector.Sequence);
							break;
					}

					this.messageQueue.Add(m);
				}
			}
		}

		void TestSynchronize(byte syncId)
		{
			//Determine if this sync packet is part of a loop-back test.
			if(this.currentSyncID != 0 && syncId == this.currentSyncID)
			{
				this.currentSyncID = 0;
				this.messageQueue.Add(new StreamMessage.SynchronizeItem(this.timeSent));
			}
		}

		void TestSequenceNumber(byte sequence)
		{
			//Determine if sequence has been lost
			if(this.nextSequenceNumber == 0)
				this.nextSequenceNumber = sequence;
			else if(this.nextSequenceNumber != sequence)
			{
				Debug.WriteLine(String.Format("SequenceError Detected : {0}, {1}", this.nextSequenceNumber, sequence));
				this.messageQueue.Add(new StreamMessage.SequenceError());

				//Reset expected sequence number - allow consecutive-ness to be rediscovered
				this.nextSequenceNumber = 0;
				if(this.currentSyncID == 0)
					this.nextLoopBackTest = Environment.TickCount;
				return;
			}

			this.nextSequenceNumber++;

			//Because the sequence number can overlap the common reserved capacity of the 
			//ERROR bytes, we skip these values.
			if(this.nextSequenceNumber < 0x10)
				this.nextSequenceNumber = 0x10;
		}

		#region Nebulizer Methods
		public float GetNebulizerEfficiency(int siteIndex)
		{
			byte[] result = this.ControlIn(0xC411, 0, siteIndex, 6);

			if(result == null || result.Length != result[0] || result[1] != 0x2A)
			{
				throw new InvalidOperationException("Unexpected response from the FinePointe NAM hardware.");
			}

			return BitConverter.ToSingle(result, 2);
		}

		public bool SetNebulizerEfficiency(int siteIndex, float efficiencymlPerMin)
		{
			byte[] value = BitConverter.GetBytes(efficiencymlPerMin);
			byte[] data = { 6, 0x2A, value[0], value[1], value[2], value[3] };

			return ControlOut(0x4411, 0, siteIndex, data);
		}

		public void GetNebulizerSettings(int channel, out float volumeml, out float durationMins)
		{
			byte[] result = this.ControlIn(0xC410, channel, 0, NebulizerSettingsDescriptorSize);

			if(result == null || result.Length != NebulizerSettingsDescriptorSize || result[0] != NebulizerSettingsDescriptorSize || result[1] != 0x10)
			{
				throw new InvalidOperationException("Unexpected response from the FinePointe NAM hardware.");
			}

			volumeml = BitConverter.ToSingle(result, 2);
			durationMins = BitConverter.ToSingle(result, 6);
		}

		public bool SetNebulizerSettings(int channel, float volumeml, float durationMins)
		{
			byte[] volume = BitConverter.GetBytes(volumeml);
			byte[] duration = BitConverter.GetBytes(durationMins);
			byte[] data = { NebulizerSettingsDescriptorSize, 0x10, volume[0], volume[1], volume[2], volume[3], duration[0], duration[1], duration[2], duration[3] };
			return this.ControlOut(0x4410, channel, 0, data);
		}

		public bool NebulizerStart(int site)
		{
			if(!this.ControlOut(0x4418, site, 0))
			{
				return false;
			}
			return true;
		}

        public bool NebulizerOff(int siteIndex)
        {
            return ControlOut(0x4419, siteIndex, 0);
        }

        public bool NebulizerOn(int siteIndex)
        {
            return ControlOut(0x4418, siteIndex, 120);
        }
		#endregion Nebulizer Methods

		#region BiasFlow Methods

		public bool GetBiasFlowRates(int siteIndex, out float nasal, out float thoracic)
		{
			nasal = float.NaN;
			thoracic = float.NaN;

			byte[] result = this.ControlIn(0xC416, siteIndex, 0, BiasFlowSettingsDescriptorSize);
			if(result == null)
				return false;

			//The size of the returned message should match the size reported in its header
			//The type of the returned message should match the expected type for this structure
			if(result[0] != result.Length || result[1] != 0x16 || result.Length != BiasFlowSettingsDescriptorSize)
				throw new Exception("Unexpected data returned from FinePointe NAM unit");

			nasal = BitConverter.ToSingle(result, 2);
			thoracic = BitConverter.ToSingle(result, 6);
			return true;
		}

		public bool SetBiasFlowRates(int siteIndex, float nasal, float thoracic)
		{
			byte[] N = BitConverter.GetBytes(nasal);
			byte[] T = BitConverter.GetBytes(thoracic);
			byte[] data = { BiasFlowSettingsDescriptorSize, 0x16, N[0], N[1], N[2], N[3], T[0], T[1], T[2], T[3] };

			return this.ControlOut(0x4416, siteIndex, 0, data);
		}

		#endregion

		#region Gas Methods

		public bool SetGasSelect(int gasChannel)
		{
			return this.ControlOut(0x401A, gasChannel, 0);
		}

		public bool GasOn(int site, bool onOff)
		{
			int value = 0;
			if(onOff)
				value = 1;
			return this.ControlOut(0x441B, value, site);
		}

		#endregion

		public bool SystemInitialize()
		{
			return this.ControlOut(0x4021, 1, 0);
		}

		#region Valve Methods

		public class ValveState
		{
			public ValveState(bool[] v, bool[] v3w, UInt32[] vv, UInt32[] pump, UInt32 vvPeriod, UInt32 pumpPeriod)
			{
				this.v = v;
				this.v3w = v3w;
				this.vv = vv;
				this.pump = pump;
				this.vvPeriod = vvPeriod;
				this.pumpPeriod = pumpPeriod;
			}

			internal ValveState(byte[] data, int offset)
			{
			}

			private bool[] v;
			private bool[] v3w;
			private UInt32[] vv;
			private UInt32[] pump;
			private UInt32 vvPeriod;
			private UInt32 pumpPeriod;

			public bool[] V
			{
				get { return this.v; }
			}

			public bool[] V3W
			{
				get { return this.v3w; }
			}

			public UInt32[] VV
			{
				get { return this.vv; }
			}

			public UInt32[] Pump
			{
				get { return this.pump; }
			}

			public UInt32 VVPeriod
			{
				get { return this.vvPeriod; }
			}

			public UInt32 PumpPeriod
			{
				get { return this.pumpPeriod; }
			}
		}

		public ValveState GetValveState()
		{
			byte[] data = this.ControlIn(0xC030, 0, 0, 40);

			if(data == null)
				return null;

			if(data[0] != data.Length || data[1] != 0x21)
				throw new Exception("Unexpected data returned from FinePointe NAM unit");

			using(MemoryStream stream = new MemoryStream(data))
			{
				using(BinaryReader br = new BinaryReader(stream))
				{
					//Nullify DT
					br.ReadBytes(2);

					bool[] v = new bool[10];
					UInt16 mask = 0x1;

					UInt16 vv = br.ReadUInt16();
					for(int i = 0; i < v.Length; i++, mask <<= 1)
					{
						v[i] = (mask & vv) != 0;
					}

					bool[] v3w = new bool[11];
					mask = 0x1;

					UInt16 v3WVal = br.ReadUInt16();

					for(int i = 0; i < v3w.Length; i++, mask <<= 1)
					{
						v3w[i] = ((mask & v3WVal) != 0);
					}

					UInt32[] VV = new UInt32[11];
					for(int i = 0; i < VV.Length; i++)
					{
						VV[i] = br.ReadUInt16();
					}

					UInt32[] pump = new UInt32[4];
					for(int i = 0; i < pump.Length; i++)
					{
						pump[i] = br.ReadUInt16();
					}

					UInt32 VVPeriod = br.ReadUInt16();
					UInt32 PumpPeriod = br.ReadUInt16();

					return new ValveState(v, v3w, VV, pump, VVPeriod, PumpPeriod);
				}
			}
		}

		public bool SetValveState(ValveState state)
		{
			using(MemoryStream stream = new MemoryStream())
			{
				using(BinaryWriter writer = new BinaryWriter(stream))
				{
					writer.Write((byte)40);
					writer.Write((byte)0x21);

					UInt16 val = 0x0001;
					UInt16 v = 0x0000;

					for(int i = 0; i < state.V.Length && i < 10; i++, val <<= 1)
					{
						if(state.V[i])
						{
							v = (ushort)(v + val);
						}
					}

					writer.Write(v);

					val = 0x0001; v = 0x0000;

					for(int i = 0; i < state.V3W.Length && i < 11; i++, val <<= 1)
					{
						if(state.V3W[i])
						{
							v = (ushort)(v + val);
						}
					}

					writer.Write(v);

					for(int i = 0; i < 11; i++)
					{
						if(i < state.VV.Length)
						{
							writer.Write((ushort)state.VV[i]);
						}
						else
						{
							writer.Write((ushort)0xFFFF);
						}
					}

					for(int i = 0; i < 4; i++)
					{
						if(i < state.Pump.Length)
						{
							writer.Write((ushort)state.Pump[i]);
						}
						else
						{
							writer.Write((ushort)0xFFFF);
						}
					}


					writer.Write((ushort)state.VVPeriod);

					writer.Write((ushort)state.PumpPeriod);


					return ControlOut(0x4030, (int)Diagnostic.QueueSize, 0, stream.ToArray());
				}
			}
		}

		#endregion Valve Methods

		#region Charge Methods

		public bool SetChargeDuty(double percent)
		{
			UInt16 val = (UInt16)(percent * 10);
			return this.ControlOut(0x4033, val, 0);
		}

		public double GetChargeDuty()
		{
			byte[] data = this.ControlIn(0xC033, 0, 0, 2);


			if(data == null || data.Length != 2)
				throw new Exception("Unexpected response from NAM unit.");

			double percent = BitConverter.ToUInt16(data, 0) / 10.0;
			return percent;
		}

		#endregion Charge Methods

		#region Regulator Methods
		public enum RegulatorMode
		{
			Unknown = 0,
			Push,
			Pull,
			Off,
			FlushSite1,
			FlushSite2,
			FlushSite3,
			FlushSite4
		}

		public class RegulatorSettings
		{
			private float targetPressure;
			private RegulatorMode mode;

			public RegulatorSettings(RegulatorMode mode, float targetPressure)
			{
				this.targetPressure = targetPressure;

				this.mode = mode;
			}

			public RegulatorMode Mode
			{
				get { return mode; }
			}

			public float TargetPressure
			{
				get { return this.targetPressure; }
			}
		}

		public bool SetRegulatorSettings(RegulatorSettings settings)
		{
			byte[] ca = BitConverter.GetBytes(settings.TargetPressure);
			byte va;
			switch(settings.Mode)
			{
				case RegulatorMode.Off: va = 0x03; break;
				case RegulatorMode.Push: va = 0x01; break;
				case RegulatorMode.Pull: va = 0x02; break;
				case RegulatorMode.FlushSite1: va = 0x07; break;
				case RegulatorMode.FlushSite2: va = 0x08; break;
				case RegulatorMode.FlushSite3: va = 0x09; break;
				case RegulatorMode.FlushSite4: va = 0x0A; break;
				default: va = 0x00; break;
			}
			byte[] data = { RegulatorSettingsDescriptorLength, 0x29, ca[0], ca[1], ca[2], ca[3], va };

			return this.ControlOut(0x4042, 0, 0, data);
		}

		public RegulatorSettings GetRegulatorSettings()
		{
			byte[] result = this.ControlIn(0xC042, 0, 0, RegulatorSettingsDescriptorLength);
			if(result == null)
				return null;

			if(result[0] != 0x07 || result[1] != 0x29)
			{
				throw new InvalidOperationException("Unexpected result from FinePointe WBP device.");
			}

			RegulatorMode md;
			switch(result[6])
			{
				case 0x01: md = RegulatorMode.Push; break;
				case 0x02: md = RegulatorMode.Pull; break;
				case 0x03: md = RegulatorMode.Off; break;
				case 0x07: md = RegulatorMode.FlushSite1; break;
				case 0x08: md = RegulatorMode.FlushSite2; break;
				case 0x09: md = RegulatorMode.FlushSite3; break;
				case 0x0A: md = RegulatorMode.FlushSite4; break;
				default: md = RegulatorMode.Unknown; break;
			}

			return new RegulatorSettings(md, BitConverter.ToSingle(result, 2));
		}
		#endregion Regulator Methods

		#region Manual Controls
		/// <summary>
		/// This section contains the methods that place the System into the Manual Control Zone for testing specifc hardware such as valves.
		/// </summary>
		/// <returns></returns>
		public bool ManualControlAllOff()
		{
			return ControlOut(0x4043, 0,0);
		}

        public enum ValveMode
        {
            Unknown = 0,
            Push,
            Pull,
            Charge,
            Hold
        }

		public bool ManualValves(ValveMode vMode, bool? leakValve, bool? pump)
		{
			switch(vMode)
			{
				case ValveMode.Charge:
					if(!ControlOut(0x4043, 3, 0))
						return false;
					break;
				case ValveMode.Hold:
					if(!ControlOut(0x4043, 4, 0))
						return false;
					break;
				case ValveMode.Pull:
					if(!ControlOut(0x4043, 2, 0))
						return false;
					break;
				case ValveMode.Push:
					if(!ControlOut(0x4043, 1, 0))
						return false;
					break;
			}

			if(leakValve.HasValue)
			{
				if(leakValve.Value)
				{
					if(!ControlOut(0x4043, 5, 0))
						return false;
				}
				else
				{
					if(!ControlOut(0x4043, 6, 0))
						return false;
				}
			}

			if(pump.HasValue)
			{
				if(pump.Value)
				{
					if(!ControlOut(0x4043, 7, 0))
						return false;
				}
				else
				{
					if(!ControlOut(0x4043, 8, 0))
						return false;
				}
			}

			return true;
		}

		public bool ManualBiasFlowOff()
		{
			return ControlOut(0x4043, 0x0D, 0);
		}

		public bool ManualBiasFlow(int bfChannel)
		{
			return ControlOut(0x4043, bfChannel + 9, 0);
		}

		#region Debug Controls

		//Vent the driver reservoir to atmosphere.
		public bool ValveTestVentReservoir(int site)
		{
			return ControlOut(0x40A5, Convert.ToUInt16(site), 0x02);
    }

		//Charge, Hold and Release the 10 mL calibrator.
		public bool ValveTestChargeHoldReleaseCalibrator(int site)
		{
			return ControlOut(0x40A5, Convert.ToUInt16(site), 0x03);
		}

		//Flush chamber for set time period using the applied regulator pressure.
		public bool ValveTestFlush(int site)
		{
			return ControlOut(0x40A5, Convert.ToUInt16(site), 0x04);
		}

		//Charge the 10 mL calibrator to applied regulator pressure
		public bool ValveTestChargeCalibrator(int site)
		{
			return ControlOut(0x40A5, Convert.ToUInt16(site), 0x05);
		}

		//Hold pressure in 10 mL Calibrator.
		public bool ValveTestHoldCalibrator(int site)
		{
			return ControlOut(0x40A5, Convert.ToUInt16(site), 0x06);
		}

		//Release 10 mL Calibrator into Driver reservoir.
		public bool ValveTestReleaseCalibrator(int site)
		{
			return ControlOut(0x40A5, Convert.ToUInt16(site), 0x07);
		}

		//Regulate channel using the applied regulator pressure.
		public bool ValveTestRegulateReservoir(int site)
		{
			return ControlOut(0x40A5, Convert.ToUInt16(site), 0x08);
		}

		public bool ValveTestStopAllRegulation(int site)
		{
			return ControlOut(0x40A5,Convert.ToUInt16(site),0x09);
		}
		#endregion Debug Controls
		#endregion Manual Controls

		#region Calibration Methods

		/// <summary>
		/// Tells the device to start a calibration procedure.
		/// </summary>
		public bool BeginCalibration(int siteIndex)
		{
			this.TotalDataLost = 0;
			this.calibrationSite = siteIndex;
			return this.ControlOut(0x40A5, siteIndex, 1);
		}

		/// <summary>
		/// Tells the device to start a calibration procedure for all sites.
		/// </summary>
		public bool BeginCalibration()
		{
			this.TotalDataLost = 0;
			this.calibrationSite = this.MaximumSites;
			return ControlOut(0x40A5, 0, 10);
		}

		/// <summary>
		/// Cancels the calibration being handed to BeginCalibration()
		/// </summary>
		/// <returns></returns>
		public bool CancelCalibration()
		{
			if(this.calibrationSite == -1)
				throw new InvalidOperationException("Canceling a calibration which was not started");

			try
			{
				return this.ControlOut(0x40A5, this.calibrationSite, 0);
			}
			finally
			{
				this.calibrationSite = -1;
			}
		}

		/// <summary>
		/// Tells the device to finalize the calibration procedure and store pressure information to device's internal memory
		/// </summary>
		/// <param name="currentDate">The current date is stored in the device.</param>
		/// <returns></returns>
		public bool SaveCalibration(DateTime currentDate)
		{
			if(this.calibrationSite == -1)
				throw new InvalidOperationException("Canceling a calibration which was not started");

			try
			{
				byte[] b = BitConverter.GetBytes(currentDate.ToBinary());
				byte[] data = {10, 0xA7, b[0], b[1], b[2], b[3], b[4], b[5], b[6], b[7]};
				return this.ControlOut(0x40A7, 0, this.calibrationSite, data);
			}
			finally
			{
				this.calibrationSite = -1;
			}
		}

		#endregion Calibration Methods

		protected override bool ControlOut(int request, int value, int index)
		{
			#if DEBUG
			string s = String.Format("FinePointeNAMDriver.ControlOut(0x{0}, {1}, {2})", request.ToString("x4"), value, index);
			Debug.WriteLine(s);
			#endif

			return base.ControlOut(request, value, index);
		}

		protected override bool ControlOut(int request, int value, int index, object data)
		{
			#if DEBUG
			string s = String.Format("FinePointeNAMDriver.ControlOut(0x{0}, {1}, {2}, data)", request.ToString("x4"), value, index);
			Debug.WriteLine(s);
			#endif

			return base.ControlOut(request, value, index, data);
		}

		protected override bool ControlOut(int request, int value, int index, byte[] data)
		{
			#if DEBUG
			string s = String.Format("FinePointeNAMDriver.ControlOut(0x{0}, {1}, {2}, data)", request.ToString("x4"), value, index);
			Debug.WriteLine(s);
			#endif

			return base.ControlOut(request, value, index, data);
		}

		#region Calibration Structures

		public class SiteCalibration
		{
			public SiteCalibration(SignalCalibration thoracic, SignalCalibration nasal, DateTime calDate)
			{
				this.thoracicFlow = thoracic;
				this.nasalFlow = nasal;
				this.calibrationDate = calDate;
			}

			private SignalCalibration thoracicFlow;
			private SignalCalibration nasalFlow;
			private DateTime calibrationDate;

			public SiteCalibration()
			{
				this.thoracicFlow = new SignalCalibration(0F, 0F, 1F, 1F, 0F, 5F, 0.0000762939453F);
				this.nasalFlow = new SignalCalibration(0F, 0F, 1F, 1F, 0F, 5F, 0.0000762939453F);
			}


			public SignalCalibration ThoracicFlow
			{
				get { return this.thoracicFlow; }
			}

			public SignalCalibration NasalFlow
			{
				get { return this.nasalFlow; }
			}

			public DateTime CalibrationDate
			{
				get
				{
					return this.calibrationDate;
				}
			}
		}

		public class SiteBiasFlowCalibration
		{
			private SignalCalibration linearThoracicFlow;
			private SignalCalibration linearNasalFlow;
			private PipeFlowCalibration thoracicFlow;
			private PipeFlowCalibration nasalFlow;

			public SiteBiasFlowCalibration(SignalCalibration linearThoracicFlow, SignalCalibration linearNasalFlow, PipeFlowCalibration thoracic, PipeFlowCalibration nasal)
			{
				this.linearNasalFlow = linearNasalFlow;
				this.linearThoracicFlow = linearThoracicFlow;
				this.thoracicFlow = thoracic;
				this.nasalFlow = nasal;
			}

			public SignalCalibration LinearThoracicFlow
			{
				get { return this.linearThoracicFlow; }
			}

			public SignalCalibration LinearNasalFlow
			{
				get { return this.linearNasalFlow; }
			}

			public PipeFlowCalibration ThoracicFlow
			{
				get { return this.thoracicFlow; }
			}

			public PipeFlowCalibration NasalFlow
			{
				get { return this.nasalFlow; }
			}
		}

		#endregion
	}
}
