/*
 * Drives a four-site FinePointe NAM unit on top of FinePointeNAMDriver, passing 4 as the site
 * count. Each read sends a vendor control request through ControlIn for a fixed-length descriptor.
 * It checks that byte 0 equals the reply length and that byte 1 is the expected descriptor id,
 * then reads little floats at fixed offsets. The setters read the current flow calibrator
 * information descriptor, overwrite only their own fields and send the whole buffer back with
 * ControlOut, so the other fields keep the device's values. CreateBootLoaderInterface briefly
 * opens the device, if it is not already open, to read its hardware version and then picks a boot
 * loader interface.
 */
using System;

namespace Melvilor.Station.Driver
{
	public class FinePointeNAM4Driver : FinePointeNAMDriver
	{
		/// <summary>
		/// Identifies this driver type by class ID, code and display name; both constructors check
		/// against or pass on its ClassID.
		/// </summary>
		public static readonly WindowsDevice.DeviceType DeviceDescription = new WindowsDevice.DeviceType(
				"{ca24c467-6f4b-413f-a6d6-bd67389eb4b2}",
				"0006",
				"FinePointe Series NAM (4-Site)",
				typeof (FinePointeNAM4Driver)
				);
		/// <summary>
		/// The whole flow calibrator information descriptor: a 2-byte header, volume at offset 2,
		/// and four range floats at 6, 10, 14 and 18, ending at 22.
		/// </summary>
		private const int FlowCalibratorInformationDescriptorLength = 22;
		/// <summary>
		/// A 2-byte header, four floats at offsets 2 to 17, and four more at 22 to 37; the bytes
		/// between and after these are not read here.
		/// </summary>
		private const int CalibrationDescriptorSize = 42;
		/// <summary>
		/// The larger bias flow reply: a 2-byte header plus sixteen 4-byte floats, 2 + 64 = 66; it
		/// is also the length requested, since the 42-byte form may come back instead.
		/// </summary>
		private const int BiasFlowCalibrationMaxDescriptorSize = 66;

		/// <summary>
		/// Paired Get and Set codes share their low bits, and only the Get codes carry bit 0x8000;
		/// this file uses only the flow calibrator information, signal calibration and bias flow
		/// signal calibration codes.
		/// </summary>
		private enum FinePointeRequests : ushort
		{
			SetSyncIDRequest = 0x4099,
			GetSyncIDRequest = 0xc099,
			GetUnprogrammedDeviceDescriptorRequest = 0xc09a,
			SetUnprogrammedDeviceDescriptorRequest = 0x409a,
			ProgramUnprogrammedDeviceRequest = 0x409b,
			GetUnprogrammedDeviceStatusRequest = 0xc09c,
			GetFlowCalibratorInformationDescriptorRequest = 0xc0a0,
			SetFlowCalibratorInformationDescriptorRequest = 0x40a0,
			GetNebulizerCalibratorInformationDescriptorRequest = 0xc0a1,
			SetNebulizerCalibratorInformationDescriptorRequest = 0x40a1,
			GetFlowCalibratorStatusDescriptorRequest = 0xc0a2,
			GetNebulizerCalibratorStatusDescriptorRequest = 0xc0a3,
			SetVoltageModeFeatureRequest = 0x40a4,
			GetVoltageModeFeatureRequest = 0xc0a4,
			SetFlowCalibratorFeatureRequest = 0x40a5,
			SetNebulizerCalibratorFeatureRequest = 0x40a6,
			SetFlowCalibratorAcknowledgeDescriptorRequest = 0x40a7,
			SetNebulizerCalibratorAcknowledgeDescriptorRequest = 0x40a8,
			GetNebulizerSettingsDescriptorRequest = 0xc410,
			SetNebulizerSettingsDescriptorRequest = 0x4410,
			GetNebulizerInformationDescriptorRequest = 0xc411,
			GetNebulizerFeatureRequest = 0xc418,
			SetNebulizerFeatureRequest = 0x4418,
			ClearNebulizerFeatureRequest = 0x4419,
			SetDisplayPageDescriptorRequest = 0x4420,
			GetTransducerInformationDescriptorRequest = 0xc412,
			SetTransducerInformationDescriptorRequest = 0x4412,
			GetSignalCalibrationDescriptorRequest = 0xc413,
			SetSignalCalibrationDescriptorRequest = 0x4413,
			GetSignalSpecificationDescriptorRequest = 0xc414,
			GetAcknowledgeStateRequest = 0xc415,
			SetAcknowledgeStateRequest = 0x4415,
			GetBiasFlowSettingsDescriptorRequest = 0xc416,
			SetBiasFlowSettingsDescriptorRequest = 0x4416,
			GetChamberInformationDescriptorRequest = 0xc417,

			SystemInitializeRequest = 0x4021,
			GasSelect = 0x401A,
			GasControl = 0x441B,
			GetValveState = 0xc030,
			SetValveState = 0x4030,
			GetBiasFlowSignalCalibrationDescriptorRequest = 0xc431,
		}

		public FinePointeNAM4Driver(string path, string deviceInstanceId): base(path, deviceInstanceId, DeviceDescription.ClassID, 4)
		{
		}

		/// <summary>
		/// The base constructor runs with the given typeClass before the check, so a wrong class ID
		/// throws only after the base has been built.
		/// </summary>
		public FinePointeNAM4Driver(string path, string deviceInstanceId, Guid typeClass) : base(path, deviceInstanceId, typeClass, 4)
		{
			if (typeClass != DeviceDescription.ClassID)
			{
				throw new ArgumentException();
			}
		}

		public override bool Open()
		{
			return Open(DevicePath);
		}

		public override BootLoaderInterface CreateBootLoaderInterface()
		{
			// Records whether the device was already open, so the caller's open or closed state is
			// restored afterwards.
			bool isOpen = IsOpen();
			if (!isOpen) Open();

			WindowsDevice.DeviceDescriptor hardwareInfo;
			try
			{
				hardwareInfo = GetDeviceDescriptor();
			}
			finally
			{
				// Closes the device only if this method opened it, and does so even when
				// GetDeviceDescriptor throws.
				if (!isOpen) Close();
			}

			if (hardwareInfo.HardwareVersion >= new Version(0, 2, 0, 0))
			{
				return new WindowsDevice.BootLoaderInterfaceV200(this, DeviceDescription);
			}

			// These blocks and the following arguments are passed to BootLoaderInterfaceV100 as
			// they are; their meaning lies in that class.
			BootLoaderInterface.Block[] availableBlocks = new[]
			{
				new BootLoaderInterface.Block(0x00, 0x00, 0xc000, 0xedff),
				new BootLoaderInterface.Block(0x00, 0x00, 0x4000, 0x7fff),
				new BootLoaderInterface.Block(0xff, 0xff, 0x8000, 0xadff),
				new BootLoaderInterface.Block(0xf8, 0xfd, 0x8000, 0xbfff),
			};
			
			return new WindowsDevice.BootLoaderInterfaceV100(this, DeviceDescription, MCU.HCS12X, 0x00ee00, 256, availableBlocks, 0xef00, "BPT0400");
		}

		public override void GetCalibratorProperties(out float volume, out float pressure)
		{
			byte[] reply = ControlIn((ushort) FinePointeRequests.GetFlowCalibratorInformationDescriptorRequest, 0, 0, FlowCalibratorInformationDescriptorLength);

			// A null or malformed reply throws here, while SetCalibratorProperties returns false
			// for the same reply.
			if (reply == null || reply[0] != reply.Length || reply[1] != 0xa0)
			{
				throw new Exception("Unexpected data returned from FinePointe NAM unit");
			}

			volume = BitConverter.ToSingle(reply, 2);
			// The pressure is not taken from the reply at all.
			pressure = 20.0f; //Fixed for some odd reason
		}

		public override bool SetCalibratorProperties(float mlVolume, float cmH2OPressure)
		{
			// The descriptor is read first so that the write sends back every other field
			// unchanged.
			byte[] reply = ControlIn((ushort) FinePointeRequests.GetFlowCalibratorInformationDescriptorRequest, 0, 0, FlowCalibratorInformationDescriptorLength);
			// Only the length byte and the id 0xa0 are checked, and nothing is sent when they
			// fail.
			if (reply == null || reply[0] != reply.Length || reply[1] != 0xa0)
				return false;

			// BitConverter uses the machine's byte order, which must match the float layout
			// GetCalibratorProperties reads.
			byte[] volume = BitConverter.GetBytes(mlVolume);
			Array.Copy(volume, 0, reply, 2, volume.Length);

			return ControlOut((ushort) FinePointeRequests.SetFlowCalibratorInformationDescriptorRequest, 0, 0, reply);
		}

		public override bool GetTargetEffectiveRange(out float maxNasal, out float minNasal, out float maxThoracic, out float minThoracic)
		{
			// The outputs stay NaN when the method returns false because no reply came.
			maxNasal = float.NaN;
			minNasal = float.NaN;
			maxThoracic = float.NaN;
			minThoracic = float.NaN;

			byte[] reply = ControlIn((ushort) FinePointeRequests.GetFlowCalibratorInformationDescriptorRequest, 0, 0, FlowCalibratorInformationDescriptorLength);
			if (reply == null)
			{
				return false;
			}

			// Unlike the calibrator property methods, this also demands exactly 22 bytes, because
			// the four floats end at offset 22.
			if (reply[0] != reply.Length || reply[1] != 0xa0 || reply.Length != FlowCalibratorInformationDescriptorLength)
			{
				throw new Exception("Unexpected data returned from FinePointe NAM unit");
			}

			// The floats are read in the order max nasal, min nasal, max thoracic, min thoracic at
			// offsets 6, 10, 14 and 18.
			int index = 6;

			maxNasal = BitConverter.ToSingle(reply, index);
			index += 4;
			minNasal = BitConverter.ToSingle(reply, index);
			index += 4;
			maxThoracic = BitConverter.ToSingle(reply, index);
			index += 4;
			minThoracic = BitConverter.ToSingle(reply, index);
			index += 4;

			return true;
		}

		public override bool SetTargetEffectiveRange(float maxNasal, float minNasal, float maxThoracic, float minThoracic)
		{
			byte[] reply = ControlIn((ushort) FinePointeRequests.GetFlowCalibratorInformationDescriptorRequest, 0, 0, FlowCalibratorInformationDescriptorLength);
			if (reply == null)
			{
				return false;
			}

			if (reply[0] != reply.Length || reply[1] != 0xa0 || reply.Length != FlowCalibratorInformationDescriptorLength)
			{
				throw new Exception("Unexpected data returned from FinePointe NAM unit");
			}

			byte[] maxNbuf = BitConverter.GetBytes(maxNasal);
			byte[] minNbuf = BitConverter.GetBytes(minNasal);
			byte[] maxTbuf = BitConverter.GetBytes(maxThoracic);
			byte[] minTbuf = BitConverter.GetBytes(minThoracic);

			// These are the same offsets GetTargetEffectiveRange reads, so a value that is set and
			// then got comes back in the same slot.
			int index = 6;

			Array.Copy(maxNbuf, 0, reply, index, maxNbuf.Length);
			index += maxNbuf.Length;
			Array.Copy(minNbuf, 0, reply, index, minNbuf.Length);
			index += minNbuf.Length;
			Array.Copy(maxTbuf, 0, reply, index, maxTbuf.Length);
			index += maxTbuf.Length;
			Array.Copy(minTbuf, 0, reply, index, minTbuf.Length);
			index += minTbuf.Length;

			// The volume at offset 2 is sent back as it was read.
			return ControlOut((ushort) FinePointeRequests.SetFlowCalibratorInformationDescriptorRequest, 0, 0, reply);
		}

		public override SiteCalibration GetCalibration(int siteIndex, bool interimCalibration)
		{
			// The site index and the 0 or 1 interim flag go in the request's two parameter slots.
			int interim = 0;
			if (interimCalibration) interim = 1;

			byte[] reply = ControlIn((ushort) FinePointeRequests.GetSignalCalibrationDescriptorRequest, siteIndex, interim, CalibrationDescriptorSize);
			if (reply == null)
			{
				return null;
			}

			// Id 0x13 is the low byte of the signal calibration request code.
			if (reply[0] != reply.Length || reply[1] != 0x13 || reply.Length != CalibrationDescriptorSize)
			{
				throw new Exception("Unexpected data returned from FinePointe NAM unit");
			}

			float maxp16Value = 2.048f;
			float minp16Value = -2.048f;
			float p16Conversion = 2.4414064e-07f;
			// No date is read from the device, so every result carries DateTime.MinValue.
			DateTime calibrationDate = DateTime.MinValue;

			// The thoracic offsets and slopes are read at 2, 6, 10 and 14, and the nasal ones at
			// 22, 26, 30 and 34.
			int i = 2;

			float offset1 = BitConverter.ToSingle(reply, i);
			i += 4;
			float slope1 = BitConverter.ToSingle(reply, i);
			i += 4;
			float offset2 = BitConverter.ToSingle(reply, i);
			i += 4;
			float slope2 = BitConverter.ToSingle(reply, i);

			SignalCalibration thoracicFlowCalibration = new SignalCalibration(offset1, slope1, offset2, slope2, minp16Value, maxp16Value, p16Conversion);

			i = 22;

			offset1 = BitConverter.ToSingle(reply, i);
			i += 4;
			slope1 = BitConverter.ToSingle(reply, i);
			i += 4;
			offset2 = BitConverter.ToSingle(reply, i);
			i += 4;
			slope2 = BitConverter.ToSingle(reply, i);

			SignalCalibration nasalFlowCalibration = new SignalCalibration(offset1, slope1, offset2, slope2, minp16Value, maxp16Value, p16Conversion);

			// SiteCalibration takes the nasal calibration first, the reverse of the order the
			// descriptor stores them.
			return new SiteCalibration(nasalFlowCalibration, thoracicFlowCalibration, calibrationDate);
		}

		/// <summary>
		/// Returns null when no reply arrives and throws for a malformed one; the descriptor id
		/// byte picks which of two layouts is parsed.
		/// </summary>
		public override SiteBiasFlowCalibration GetBiasFlowCalibration(int siteIndex)
		{
			// Bias flow calibration is always requested as the non-interim one.
			int interim = 0;

			byte[] reply = ControlIn((ushort) FinePointeRequests.GetBiasFlowSignalCalibrationDescriptorRequest, siteIndex, interim, BiasFlowCalibrationMaxDescriptorSize);
			if (reply == null)
			{
				return null;
			}

			// In the 0x13 form, the 42-byte signal calibration layout comes back with a different
			// p16 range, from 0 to 4.096.
			if (reply[1] == 0x13)
			{
				if (reply[0] != reply.Length || reply.Length != CalibrationDescriptorSize)
				{
					throw new Exception("Unexpected data returned from FinePointe NAM unit");
				}

				float maxp16Value = 4.096f;
				float minp16Value = 0.0f;
				float p16Conversion = 0.000125f;
				DateTime calibrationDate = DateTime.MinValue;

				int i = 2;

				float offset1 = BitConverter.ToSingle(reply, i);
				i += 4;
				float slope1 = BitConverter.ToSingle(reply, i);
				i += 4;
				float offset2 = BitConverter.ToSingle(reply, i);
				i += 4;
				float slope2 = BitConverter.ToSingle(reply, i);

				SignalCalibration thoracicFlowCalibration = new SignalCalibration(offset1, slope1, offset2, slope2, minp16Value, maxp16Value, p16Conversion);

				i = 22;

				offset1 = BitConverter.ToSingle(reply, i);
				i += 4;
				slope1 = BitConverter.ToSingle(reply, i);
				i += 4;
				offset2 = BitConverter.ToSingle(reply, i);
				i += 4;
				slope2 = BitConverter.ToSingle(reply, i);

				SignalCalibration nasalFlowCalibration = new SignalCalibration(offset1, slope1, offset2, slope2, minp16Value, maxp16Value, p16Conversion);

				// This form fills only the signal calibrations, leaving the pipe flow ones null.
				return new SiteBiasFlowCalibration(nasalFlowCalibration, thoracicFlowCalibration, null, null);
			}
			else if (reply[1] == 0x14)
			{
				// In the 0x14 form there are two blocks of eight floats: nasal at offsets 2 to 33
				// and thoracic at 34 to 65, so i ends at 66.
				if (reply[0] != reply.Length || reply.Length != BiasFlowCalibrationMaxDescriptorSize)
				{
					throw new Exception("Unexpected data returned from FinePointe NAM unit");
				}

				int i = 2;

				float offset1 = BitConverter.ToSingle(reply, i);
				i += 4;
				float slope1 = BitConverter.ToSingle(reply, i);
				i += 4;
				float offset2 = BitConverter.ToSingle(reply, i);
				i += 4;
				float slope2 = BitConverter.ToSingle(reply, i);
				i += 4;

				// Each block is stored as gain, offset0, range, minFlow, but the
				// PipeFlowCalibration constructor takes them as gain, range, offset0, minFlow.
				float gain = BitConverter.ToSingle(reply, i);
				i += 4;
				float offset0 = BitConverter.ToSingle(reply, i);
				i += 4;
				float range = BitConverter.ToSingle(reply, i);
				i += 4;
				float minFlow = BitConverter.ToSingle(reply, i);
				i += 4;

				PipeFlowCalibration nasalCalibration = new PipeFlowCalibration(offset1, slope1, offset2, slope2, gain, range, offset0, minFlow);

				offset1 = BitConverter.ToSingle(reply, i);
				i += 4;
				slope1 = BitConverter.ToSingle(reply, i);
				i += 4;
				offset2 = BitConverter.ToSingle(reply, i);
				i += 4;
				slope2 = BitConverter.ToSingle(reply, i);
				i += 4;

				gain = BitConverter.ToSingle(reply, i);
				i += 4;
				offset0 = BitConverter.ToSingle(reply, i);
				i += 4;
				range = BitConverter.ToSingle(reply, i);
				i += 4;
				minFlow = BitConverter.ToSingle(reply, i);
				i += 4;

				PipeFlowCalibration thoracicCalibration = new PipeFlowCalibration(offset1, slope1, offset2, slope2, gain, range, offset0, minFlow);

				// Here only the pipe flow calibrations are set, with thoracic passed before nasal,
				// and the signal calibrations are null.
				return new SiteBiasFlowCalibration(null, null, thoracicCalibration, nasalCalibration);
			}
			else
			{
				// Any other descriptor id is rejected.
				throw new Exception("Unexpected data returned from FinePointe NAM unit");
			}
		}
	}
}
