using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Melvilor.Station.Driver;
using Xunit;

namespace Melvilor.Tests
{
    /// <summary>
    /// Points the USB stand-in at a fresh copy of a devices file from data/, so that each test
    /// starts with nothing written to the devices, and logs its transfers to a file of its own.
    /// </summary>
    static class StandIn
    {
        static string logFile;

        public static void Use(string devicesFile)
        {
            string copy = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", devicesFile), copy);
            logFile = Path.ChangeExtension(copy, ".log");
            Environment.SetEnvironmentVariable("WINUSB_STANDIN_DEVICES", copy);
            Environment.SetEnvironmentVariable("WINUSB_STANDIN_LOG", logFile);
        }

        public static T Device<T>(string serialNumber) where T : WindowsDevice
        {
            return WindowsDevice.GetConnectedDevices().OfType<T>().First(d => d.InstanceId.EndsWith("\\" + serialNumber));
        }

        /// <summary>
        /// The control transfers and pipe writes so far, as "control RRRR VVVV IIII data...".
        /// </summary>
        public static string[] Log()
        {
            return File.Exists(logFile) ? File.ReadAllLines(logFile) : new string[0];
        }

        /// <summary>
        /// Reads a stream until it has given count messages, or for two seconds.
        /// </summary>
        public static List<object> Collect(Func<IEnumerable> read, int count)
        {
            List<object> messages = new List<object>();
            for (int i = 0; i < 200 && messages.Count < count; i++)
            {
                messages.AddRange(read().Cast<object>());
                Thread.Sleep(10);
            }
            return messages;
        }

        /// <summary>
        /// Starts a stream and stops it with its messages unread, starts it again and counts what
        /// one read gives once the second start has streamed.
        /// </summary>
        public static int CountAfterAnUnreadStart(Func<bool> start, Action stop, Func<IEnumerable> read)
        {
            Assert.True(start());
            Thread.Sleep(300);
            stop();
            Assert.True(start());
            Thread.Sleep(300);
            int count = read().Cast<object>().Count();
            stop();
            return count;
        }
    }

    /// <summary>
    /// A driver's tests: its device of the devices file, open for each test.
    /// </summary>
    public abstract class DriverTests<T> : IDisposable where T : WindowsDevice
    {
        protected readonly T device;

        protected DriverTests(string devicesFile, string serialNumber)
        {
            StandIn.Use(devicesFile);
            device = StandIn.Device<T>(serialNumber);
            Assert.True(device.Open());
        }

        public void Dispose()
        {
            device.Close();
        }

        /// <summary>
        /// The control transfers whose request code starts with prefix, as "RRRR VVVV IIII data...".
        /// </summary>
        protected static string[] Sent(string prefix)
        {
            return StandIn.Log().Where(l => l.StartsWith("control " + prefix)).Select(l => l.Substring(8)).ToArray();
        }
    }
}
