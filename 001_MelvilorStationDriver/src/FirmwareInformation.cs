/*
 * Holds a firmware version, the date it was flashed and a reset address. All three are set once in
 * the constructor and exposed only through getters, and no value is checked or changed.
 */
using System;

namespace Melvilor.Station.Driver
{

	public class FirmwareInformation
	{
		private Version firmwareVersion;
		private DateTime flashDate;
		private UInt32 resetAddress;

		public FirmwareInformation (Version firmwareVersion, DateTime flashDate, UInt32 resetAddress)
		{
			this.firmwareVersion = firmwareVersion;
			this.flashDate = flashDate;
			this.resetAddress = resetAddress;
		}

		public Version Version
		{
			get {
				return this.firmwareVersion;
			}
		}

		public DateTime FlashDate
		{
			get {
				return this.flashDate;
			}
		}

		public UInt32 ResetAddress
		{
			get {
				return this.resetAddress;
			}
		}
	}
}
