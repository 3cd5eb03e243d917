/*
 * Talks to a NAM unit through control transfers, each named by a Requests code and carrying a
 * fixed-size descriptor. Getters read with ControlIn and reject unexpected lengths. Most also
 * require byte 0 to equal the received length and byte 1 to hold an expected tag, then unpack
 * 4-byte floats with BitConverter in host byte order. Setters build the same framing by hand and
 * send it with ControlOut. Calibration reads take a site index, and the bias-flow read accepts two
 * layouts, told apart by the tag byte.
 */
using System;
using System.Text;

namespace Melvilor.Station.Driver
{
	public class FinePointeNAM2Driver : FinePointeNAMDriver
	{
		public static readonly WindowsDevice.DeviceType DeviceDescription = new DeviceType("{ca24c467-6f4b-413f-a6d6-bd67389eb4b2}",
			"000C",
			"FinePointe Series NAM (2-Site)",
			typeof(FinePointeNAM2Driver));

		#region Device requests

		/// <summary>
		/// The decimal comments repeat each hex code. Get and Set codes for one setting share the
		/// low byte, e.g. GetValveState 0xC030 and SetValveState 0x4030, or GetBiasFlowSettings
		/// 0xC416 and SetBiasFlowSettings 0x4416.
		/// </summary>
		enum Requests : ushort {
			GetSyncID = 0xC099, // 49305
			GetCalibratorInformation = 0xC0A0, // 49312
			GetFlowCalibratorStatus = 0xC0A2, // 49314

			GasSelect = 0x401A, // 16410
			SystemInitialize = 0x4021, // 16417
			GetValveState = 0xC030, // 49200
			SetValveState = 0x4030, // 16432

			SetVoltageMode = 0x40A4, // 16548
			GetVoltageMode = 0xC0A4, // 49316
			SetFlowCalibrator = 0x40A5, // 16549

			GetTargetEffectiveRange = 0xC0A9, // 49321
			GetSignalCalibration = 0xC413, // 50195
			GetBiasFlowSignalCalibration = 0xC431, // 50225
			GetBiasFlowSettings = 0xC416, // 50198

			SaveCalibration = 0x40A7, // 16551

			SetPlayState = 0x4415, // 17429
			SetBiasFlowSettings = 0x4416, // 17430
			SetDisplayPage = 0x4420, // 17440
			GasControl = 0x441B, // 17435

			SetSyncID = 0x4099, // 16537
			SetNebulizerSettings = 0x4410, // 17424
			SetNebulizerOn = 0x4418, // 17432
			SetNebulizerOff = 0x4419, // 17433
			SetCalibratorInformation = 0x40A0, // 16544
			SetTargetEffectiveRange = 0x40A9 // 16553
		};

		/// <summary>
		/// Sizes include the 2-byte length-and-tag header: 10 = 2 + two floats, 18 = 2 + four
		/// floats, and 66 = 2 + an 8-byte date + fourteen floats. The bias-flow maximum of 66 also
		/// equals 2 + sixteen floats, the tag 0x14 layout.
		/// </summary>
		const int CalibratorInformationDescriptorLength = 10;
		const int TargetEffectiveRangeDescriptorSize = 18;
		const int CalibrationDescriptorSize = 66;
		const int BiasFlowCalibrationMaxDescriptorSize = 66;

		#endregion

		public FinePointeNAM2Driver(string path, string deviceInstanceId) : base(path, deviceInstanceId, DeviceDescription.ClassID, 2) {}

		public FinePointeNAM2Driver(string path, string deviceInstanceId, Guid typeClass) : base(path, deviceInstanceId, typeClass, 2)
		{
			if (typeClass != DeviceDescription.ClassID) throw new ArgumentException();
		}

		public override bool Open()
		{
			bool success = Open(DevicePath);

			return success;
		}

		public override BootLoaderInterface CreateBootLoaderInterface()
		{
			// Unlike the V100 drivers, no Block table or part number is passed, only the device
			// and its description.
			return new BootLoaderInterfaceV200(this, DeviceDescription);
		}

		public override void GetCalibratorProperties(out float volume, out float pressure)
		{
			// The floats are read at offsets 2 and 6, after the header.
			byte[] data = ControlIn((ushort)Requests.GetCalibratorInformation, 0, 0, CalibratorInformationDescriptorLength);
			// Only null and the length are checked here, not byte 0 or the tag, and a null reply
			// throws instead of yielding false or null as the other getters do.
			if (data == null || data.Length != CalibratorInformationDescriptorLength)
				throw new Exception("Unexpected data returned from FinePointe NAM unit");
			volume = BitConverter.ToSingle(data, 2);
			pressure = BitConverter.ToSingle(data, 2 + 4);
		}

		public override bool SetCalibratorProperties(float mlVolume, float cmH2OPressure)
		{
			byte[] vol = BitConverter.GetBytes(mlVolume);
			byte[] pres = BitConverter.GetBytes(cmH2OPressure);
			// Byte 0 is the length 10 and byte 1 the tag 0xa3, followed by volume then pressure,
			// the order GetCalibratorProperties reads back. The result is ControlOut's success
			// flag.
			byte[] data = new byte[CalibratorInformationDescriptorLength] { CalibratorInformationDescriptorLength, 0xa3, vol[0], vol[1], vol[2], vol[3], pres[0], pres[1], pres[2], pres[3] };
			return ControlOut((ushort)Requests.SetCalibratorInformation, 0, 0, data);
		}

		public override bool GetTargetEffectiveRange(out float maxNasal, out float minNasal, out float maxThoracic, out float minThoracic)
		{
			// Outputs start as NaN, so a false return (null reply) leaves no usable range in them.
			maxNasal = minNasal = maxThoracic = minThoracic = float.NaN;

			byte[] data = ControlIn((ushort)Requests.GetTargetEffectiveRange, 0, 0, TargetEffectiveRangeDescriptorSize);
			if (data == null) return false;
			// Requires byte 0 to equal the received length, byte 1 to be 0xa0 and the length to be
			// exactly 18; any mismatch throws rather than returning false.
			if (data[0] != data.Length || data[1] != 0xa0 || data.Length != TargetEffectiveRangeDescriptorSize) throw new Exception("Unexpected data returned from FinePointe NAM unit");

			int offset = 2;
			// Four floats follow the header in the order max nasal, min nasal, max thoracic, min
			// thoracic, filling offsets 2–17.
			maxNasal = BitConverter.ToSingle(data, offset); offset += 4;
			minNasal = BitConverter.ToSingle(data, offset); offset += 4;
			maxThoracic = BitConverter.ToSingle(data, offset); offset += 4;
			minThoracic = BitConverter.ToSingle(data, offset); offset += 4;
			return true;
		}

		public override bool SetTargetEffectiveRange(float maxNasal, float minNasal, float maxThoracic, float minThoracic)
		{
			byte[] maxN = BitConverter.GetBytes(maxNasal);
			byte[] minN = BitConverter.GetBytes(minNasal);
			byte[] maxT = BitConverter.GetBytes(maxThoracic);
			byte[] minT = BitConverter.GetBytes(minThoracic);
			// Same framing the getter checks: length 18, tag 0xa0, then the four floats in the
			// getter's order.
			byte[] data = new byte[TargetEffectiveRangeDescriptorSize] { TargetEffectiveRangeDescriptorSize, 0xa0, maxN[0], maxN[1], maxN[2], maxN[3], minN[0], minN[1], minN[2], minN[3], maxT[0], maxT[1], maxT[2], maxT[3], minT[0], minT[1], minT[2], minT[3] };
			return ControlOut((ushort)Requests.SetTargetEffectiveRange, 0, 0, data);
		}

		public override FinePointeNAMDriver.SiteCalibration GetCalibration(int siteIndex, bool interimCalibration)
		{
			// interimCalibration sends 1 instead of 0 in the request, together with siteIndex. A
			// null reply returns null instead of throwing.
			int request = 0;
			if (interimCalibration) request = 1;

			byte[] data = ControlIn((ushort)Requests.GetSignalCalibration, siteIndex, request, CalibrationDescriptorSize);
			if (data == null) return null;
			if (data[0] != data.Length || data[1] != 0x13 || data.Length != CalibrationDescriptorSize) throw new Exception("Unexpected data returned from FinePointe NAM unit");

			// The 8 bytes at offset 2 are a DateTime in ToBinary form, so FromBinary also restores
			// its DateTimeKind.
			DateTime date = DateTime.FromBinary(BitConverter.ToInt64(data, 2));

			// The floats start at offset 10 because the header is 2 bytes and the date is 8.
			int offset = 10;
			// Each channel is seven floats (28 bytes): channel A spans offsets 10–37 and channel B
			// 38–65, filling the 66-byte descriptor exactly.
			float offsetNasalA = BitConverter.ToSingle(data, offset); offset += 4;
			float gainNasalA = BitConverter.ToSingle(data, offset); offset += 4;
			float densityNasalA = BitConverter.ToSingle(data, offset); offset += 4;
			float temperatureNasalA = BitConverter.ToSingle(data, offset); offset += 4;
			float pressureNasalA = BitConverter.ToSingle(data, offset); offset += 4;
			float humidityNasalA = BitConverter.ToSingle(data, offset); offset += 4;
			float flowNasalA = BitConverter.ToSingle(data, offset); offset += 4;
			SignalCalibration nasalA = new SignalCalibration(offsetNasalA, gainNasalA, densityNasalA, temperatureNasalA, humidityNasalA, pressureNasalA, flowNasalA);

			float offsetNasalB = BitConverter.ToSingle(data, offset); offset += 4;
			float gainNasalB = BitConverter.ToSingle(data, offset); offset += 4;
			float densityNasalB = BitConverter.ToSingle(data, offset); offset += 4;
			float temperatureNasalB = BitConverter.ToSingle(data, offset); offset += 4;
			float pressureNasalB = BitConverter.ToSingle(data, offset); offset += 4;
			float humidityNasalB = BitConverter.ToSingle(data, offset); offset += 4;
			float flowNasalB = BitConverter.ToSingle(data, offset); offset += 4;
			SignalCalibration nasalB = new SignalCalibration(offsetNasalB, gainNasalB, densityNasalB, temperatureNasalB, humidityNasalB, pressureNasalB, flowNasalB);

			return new SiteCalibration(nasalB, nasalA, date);
		}

		public override SiteBiasFlowCalibration GetBiasFlowCalibration(int siteIndex)
		{
			// Up to 66 bytes are requested, enough for either layout. Byte 1 then decides how the
			// reply is parsed, and a null reply returns null.
			byte[] data = ControlIn((ushort)Requests.GetBiasFlowSignalCalibration, siteIndex, 0, BiasFlowCalibrationMaxDescriptorSize);
			if (data == null) return null;

			if (data[1] == 0x13) { // rev 1.0 calibration
				// Same layout as GetCalibration's tag 0x13 descriptor. Only the two nasal
				// calibrations are returned, with both pipe-flow slots null.
				if (data[0] != data.Length || data.Length != CalibrationDescriptorSize) throw new Exception("Unexpected data returned from FinePointe NAM unit");

				DateTime date = DateTime.FromBinary(BitConverter.ToInt64(data, 2));

				int offset = 10;
				float offsetNasalA = BitConverter.ToSingle(data, offset); offset += 4;
				float gainNasalA = BitConverter.ToSingle(data, offset); offset += 4;
				float densityNasalA = BitConverter.ToSingle(data, offset); offset += 4;
				float temperatureNasalA = BitConverter.ToSingle(data, offset); offset += 4;
				float pressureNasalA = BitConverter.ToSingle(data, offset); offset += 4;
				float humidityNasalA = BitConverter.ToSingle(data, offset); offset += 4;
				float flowNasalA = BitConverter.ToSingle(data, offset); offset += 4;
				SignalCalibration nasalA = new SignalCalibration(offsetNasalA, gainNasalA, densityNasalA, temperatureNasalA, humidityNasalA, pressureNasalA, flowNasalA);

				float offsetNasalB = BitConverter.ToSingle(data, offset); offset += 4;
				float gainNasalB = BitConverter.ToSingle(data, offset); offset += 4;
				float densityNasalB = BitConverter.ToSingle(data, offset); offset += 4;
				float temperatureNasalB = BitConverter.ToSingle(data, offset); offset += 4;
				float pressureNasalB = BitConverter.ToSingle(data, offset); offset += 4;
				float humidityNasalB = BitConverter.ToSingle(data, offset); offset += 4;
				float flowNasalB = BitConverter.ToSingle(data, offset); offset += 4;
				SignalCalibration nasalB = new SignalCalibration(offsetNasalB, gainNasalB, densityNasalB, temperatureNasalB, humidityNasalB, pressureNasalB, flowNasalB);

				return new SiteBiasFlowCalibration(nasalB, nasalA, null, null);
			} else if (data[1] == 0x14) { // rev 1.1b calibration
				if (data[0] != data.Length || data.Length != BiasFlowCalibrationMaxDescriptorSize) throw new Exception("Unexpected data returned from FinePointe NAM unit");

				// This layout has no date, so floats start right after the header: eight per O2
				// channel, 32 bytes each, covering offsets 2–65.
				int offset = 2;
				float zeroPressureVoltageO2A = BitConverter.ToSingle(data, offset); offset += 4;
				float deltaVoltage1O2A = BitConverter.ToSingle(data, offset); offset += 4;
				float flow1O2A = BitConverter.ToSingle(data, offset); offset += 4;
				float deltaVoltage2O2A = BitConverter.ToSingle(data, offset); offset += 4;
				float flow2O2A = BitConverter.ToSingle(data, offset); offset += 4;
				float maxVoltageO2A = BitConverter.ToSingle(data, offset); offset += 4;
				float minVoltageO2A = BitConverter.ToSingle(data, offset); offset += 4;
				float quantVoltageO2A = BitConverter.ToSingle(data, offset); offset += 4;
				// The descriptor holds the maximum voltage before the minimum.
				PipeFlowCalibration o2A = new PipeFlowCalibration(zeroPressureVoltageO2A, deltaVoltage1O2A, flow1O2A, deltaVoltage2O2A, flow2O2A, minVoltageO2A, maxVoltageO2A, quantVoltageO2A);

				float zeroPressureVoltageO2B = BitConverter.ToSingle(data, offset); offset += 4;
				float deltaVoltage1O2B = BitConverter.ToSingle(data, offset); offset += 4;
				float flow1O2B = BitConverter.ToSingle(data, offset); offset += 4;
				float deltaVoltage2O2B = BitConverter.ToSingle(data, offset); offset += 4;
				float flow2O2B = BitConverter.ToSingle(data, offset); offset += 4;
				float maxVoltageO2B = BitConverter.ToSingle(data, offset); offset += 4;
				float minVoltageO2B = BitConverter.ToSingle(data, offset); offset += 4;
				float quantVoltageO2B = BitConverter.ToSingle(data, offset); offset += 4;
				PipeFlowCalibration o2B = new PipeFlowCalibration(zeroPressureVoltageO2B, deltaVoltage1O2B, flow1O2B, deltaVoltage2O2B, flow2O2B, minVoltageO2B, maxVoltageO2B, quantVoltageO2B);

				// Here the nasal slots are null and only the two O2 pipe-flow calibrations are
				// set.
				return new SiteBiasFlowCalibration(null, null, o2B, o2A);
			} else {
				// Any tag other than 0x13 or 0x14 throws rather than returning null.
				throw new Exception("Unexpected data returned from FinePointe NAM unit");
			}
		}
	}
}
