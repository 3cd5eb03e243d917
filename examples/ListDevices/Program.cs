using System;
using Melvilor.Station.Driver;

namespace ListDevices
{
    // Lists the connected instruments with their type, serial number and hardware version.
    static class Program
    {
        static void Main()
        {
            WindowsDevice.DeviceType[] types = WindowsDevice.GetRegisteredDevices();

            foreach (WindowsDevice device in WindowsDevice.GetConnectedDevices())
            {
                WindowsDevice.DeviceType type = Array.Find(types, t => t.DriverType == device.GetType());

                using (BootLoaderInterface boot = device.CreateBootLoaderInterface())
                {
                    if (boot == null)
                        Console.WriteLine("{0,-32} {1}", type.Description, device.InstanceId);
                    else
                        Console.WriteLine("{0,-32} {1,-10} hardware {2}", type.Description, boot.ReadSerialNumber(), boot.GetHardwareInformation().Version);
                }
            }
        }
    }
}
