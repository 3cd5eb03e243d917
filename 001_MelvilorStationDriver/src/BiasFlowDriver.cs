/*
 * Drives a WinUSB device registered under its own DeviceType, and rejects any other class GUID at
 * construction. Open tries the device path first and then a second path. CreateBootLoaderInterface
 * hands BootLoaderInterfaceV100 a RAM, EEPROM and paged flash layout.
 */
using System;

namespace Melvilor.Station.Driver
{
	public class BiasFlowDriver : WinUsbDevice
	{
		public static readonly WindowsDevice.DeviceType DeviceDescription = new DeviceType("ca24c467-6f4b-413f-a6d6-bd67389eb4b2",
			"0002",
			"Bias Flow",
			typeof(BiasFlowDriver));

		public BiasFlowDriver(string path, string deviceInstanceId, Guid typeClass) : base(path, deviceInstanceId, typeClass, 0x400)
		{
			if (typeClass != DeviceDescription.ClassID) throw new ArgumentException();
		}

		public BiasFlowDriver(string path, string deviceInstanceId) : this(path, deviceInstanceId, DeviceDescription.ClassID) {}

		#region WindowsDevice (abstract) members

		public override bool Open()
		{
			if (Open(DevicePath)) {
				return true;
			} else {
				// If opening the original path fails, the same path is retried with "pid_0002"
				// replaced by "pid_0000". Replace is case-sensitive, so a path without that exact
				// lower-case text is retried unchanged.
				string path = DevicePath;
				path = path.Replace("pid_0002", "pid_0000");
				return Open(path);
			}
		}

		public override BootLoaderInterface CreateBootLoaderInterface()
		{
			BootLoaderInterface.Block[] flash = new BootLoaderInterface.Block[] {
				// RAM...
				new BootLoaderInterface.Block(0, 0, 0xc000, 0xedff),
				// EEPROM...
				new BootLoaderInterface.Block(0, 0, 0x4000, 0x7fff),
				// Flash...
				new BootLoaderInterface.Block(0x3c, 0x3e, 0x8000, 0xbfff) 
				};
			return new BootLoaderInterfaceV100(this, DeviceDescription, 0x40, flash, "BPT0099");
		}

		#endregion
	}
}
