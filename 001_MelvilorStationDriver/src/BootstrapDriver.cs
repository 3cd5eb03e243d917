/*
 * Drives a device without programmed firmware and picks its bootloader memory layout from a part
 * number. The part number comes from string descriptor 255 via GetStringDescriptor. When that
 * returns null, it comes from UserDefinedHardwarePartNumber, which a caller may set beforehand.
 * IsTypeKnown reports whether either source yields a value, and CreateBootLoaderInterface maps the
 * value to one of three Block layouts.
 */
using System;

namespace Melvilor.Station.Driver
{
	public class BootstrapDriver : WinUsbDevice
	{
		public static readonly WindowsDevice.DeviceType DeviceDescription = new DeviceType("ca24c467-6f4b-413f-a6d6-bd67389eb4b2",
			"FFFF",
			"Unprogrammed device",
			typeof(BootstrapDriver));

		public BootstrapDriver(string path, string deviceInstanceId, Guid typeClass) : base(path, deviceInstanceId, typeClass, 0x400)
		{
			if (typeClass != DeviceDescription.ClassID) throw new ArgumentException();
		}

		public BootstrapDriver(string path, string deviceInstanceId) : this(path, deviceInstanceId, DeviceDescription.ClassID) {}

		#region WindowsDevice (abstract) members

		public override bool Open()
		{
			return Open(DevicePath);
		}

		string userDefinedHardwarePartNumber;
		public string UserDefinedHardwarePartNumber {
			get { return userDefinedHardwarePartNumber; }
			set { userDefinedHardwarePartNumber = value; }
		}

		public bool IsTypeKnown {
			get {
				// A user-set part number answers true without asking the device; otherwise the
				// descriptor is queried on every read of the property.
				if (userDefinedHardwarePartNumber != null) return true;
				string fpn = this.GetStringDescriptor(255);
				return fpn != null;
			}
		}

		public override BootLoaderInterface CreateBootLoaderInterface()
		{
			string fpn = this.GetStringDescriptor(255);
			// The device's descriptor takes precedence: the user-defined value is used only when
			// the descriptor read returns null, so it cannot override a part number the device
			// reports.
			if (fpn == null) {
				fpn = userDefinedHardwarePartNumber;
			}

			if (fpn == "BPT0300") {
				BootLoaderInterface.Block[] flash = new BootLoaderInterface.Block[] {
					// RAM...
					new BootLoaderInterface.Block(0, 0, 0xc000, 0xedff),
					// EEPROM...
					new BootLoaderInterface.Block(0, 0, 0x4000, 0x7fff),
					// Flash (P, local)...
					new BootLoaderInterface.Block(0xff, 0xff, 0x8000, 0xadff),
					// Flash (K and P ranges)...
					new BootLoaderInterface.Block(0xf8, 0xfd, 0x8000, 0xbfff)
				};
				return new BootLoaderInterfaceV100(this, DeviceDescription, MCU.HCS12X, 0xEE00, 0x400, flash, 0xFFAF00, fpn);
			} else if (fpn == "BPT0400") {
				BootLoaderInterface.Block[] flash = new BootLoaderInterface.Block[] {
					// RAM...
					new BootLoaderInterface.Block(0, 0, 0xc000, 0xedff),
					// EEPROM...
					new BootLoaderInterface.Block(0, 0, 0x4000, 0x7fff),
					// Flash (P, local)...
					new BootLoaderInterface.Block(0xff, 0xff, 0x8000, 0xadff),
					// Flash (K and P ranges)...
					new BootLoaderInterface.Block(0xf8, 0xfd, 0x8000, 0xbfff)
				};
				// Same four blocks and arguments as the BPT0300 branch, except the second-to-last
				// argument: 0xEF00 instead of 0xFFAF00.
				return new BootLoaderInterfaceV100(this, DeviceDescription, MCU.HCS12X, 0xEE00, 0x400, flash, 0xEF00, fpn);
			} else {
				// Any other part number gets the three-block layout and the shorter constructor
				// form, with fpn passed through unchanged. This includes null, when neither source
				// supplied one.
				BootLoaderInterface.Block[] flash = new BootLoaderInterface.Block[] {
					// RAM...
					new BootLoaderInterface.Block(0, 0, 0xc000, 0xedff),
					// EEPROM...
					new BootLoaderInterface.Block(0, 0, 0x4000, 0x7fff),
					// Flash...
					new BootLoaderInterface.Block(0x3c, 0x3e, 0x8000, 0xbfff) 
				};
				return new BootLoaderInterfaceV100(this, DeviceDescription, 0x40, flash, fpn);
			}
		}

		#endregion
	}
}
