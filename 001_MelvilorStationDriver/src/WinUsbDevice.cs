/*
 * Wraps a WinUSB device for subclasses: Open turns a device path into a file handle and a WinUSB
 * interface handle, then allocates one unmanaged buffer that every control transfer here,
 * including string descriptor reads and the diagnostic echo tests, copies through under a single
 * lock. Close and Dispose free that buffer and every cached interface handle, after which
 * transfers return null or false instead of calling WinUSB. Nested pipe classes do synchronous
 * reads and writes with per-pipe policies, or keep a ring of overlapped read blocks posted so data
 * can be collected in order. A process-wide background thread waits on the wait handle of each
 * registered device and calls its service hook when signalled; the thread starts with the first
 * registration and stops when the last device is removed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Text;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace Melvilor.Station.Driver
{
    // Provides access to a Windows/WinUsb device
    public abstract class WinUsbDevice : WindowsDevice, IDisposable
    {

        /// <summary>
        /// Guards creation and replacement of serviceThreadManager, which is a single instance
        /// shared by every WinUsbDevice in the process.
        /// </summary>
        private static object serviceThreadSyncRoot = new Object();
        /// <summary>
        /// Created by the first AddToServiceThread call and set back to null by
        /// RemoveFromServiceThread once the manager reports that it has quit.
        /// </summary>
        private static DriverServiceManager serviceThreadManager = null;
        #region IDisposable Members
        /// <summary>
        /// Suppresses finalization before releasing, so the finalizer's unlocked cleanup path does
        /// not run after a full Dispose.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Dispose(true);
        }

        /// <summary>
        /// Both paths first unregister from the service thread, and any exception there is only
        /// logged so cleanup goes on. With disposing true the control buffer is freed and
        /// winUsbHandle cleared under controlSyncRoot, so a transfer running on another thread
        /// finishes before the memory goes and later transfers see zero and return early. The
        /// finalizer path takes no locks, since other managed objects may already be finalized, and
        /// frees only the control buffer and winUsbHandle.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            try
            {
                RemoveFromServiceThread(this);
            }
            catch (Exception x)
            {
                Debug.WriteLine(x.ToString());
            }

            if (disposing)
            {
                lock (controlSyncRoot)
                {
                    Marshal.FreeHGlobal(controlDataBuffer);
                    controlDataBuffer = IntPtr.Zero;
                }

                // Every cached interface handle is freed here, including winUsbHandle, which Open
                // stored under key 0; that is why winUsbHandle is only zeroed below and not freed
                // a second time.
                lock (interfaces)
                {
                    foreach (IntPtr handle in interfaces.Values)
                        WinUsb_Free(handle);
                    interfaces.Clear();
                }

                // Zeroing under the lock makes the transfer methods, which test winUsbHandle
                // inside the same lock, return null or false from now on.
                if (IntPtr.Zero != winUsbHandle)
                {
                    lock (controlSyncRoot)
                    {
                        winUsbHandle = IntPtr.Zero;
                    }
                }

                // The file handle is closed after the WinUSB handles that were initialized from it
                // have been freed.
                if (deviceHandle != null)
                {
                    if (!deviceHandle.IsInvalid)
                        deviceHandle.Close();
                }

                // Clearing isOpen lets Open run again, which allocates a fresh control buffer and
                // fresh handles.
                isOpen = false;
            }
            else
            {
                // FreeHGlobal does nothing for IntPtr.Zero, so this also holds when an earlier
                // Close already freed and zeroed the buffer.
                Marshal.FreeHGlobal(controlDataBuffer);
                controlDataBuffer = IntPtr.Zero;

                if (winUsbHandle != IntPtr.Zero)
                {
                    WinUsb_Free(winUsbHandle);
                    winUsbHandle = IntPtr.Zero;
                }
            }
        }
        #endregion

        #region WinUsb Interop

        #region Enumerations
        /// <summary>
        /// Result of UsbEndpointDirection: In for endpoint addresses with bit 7 set.
        /// </summary>
        protected enum Direction
        {
            In = 0,
            Out = 1
        }

        /// <summary>
        /// Byte returned by the device-speed query, cast directly in QueryDeviceSpeed; a value
        /// outside these members passes through as an unnamed Speed.
        /// </summary>
        public enum Speed
        {
            Unknown = 0x00,
            Low = 0x01,
            Full = 0x02,
            High = 0x03
        }


        /// <summary>
        /// Bit flags callers combine to pick pipe policies. The WinUsbPipe constructor tests each
        /// bit and sets the matching WinUSB policy, whose codes are the sequential WinUsbPolicy
        /// values, not these bits. For example ShortPacketTerminate | RawIO is 0x21 and turns those
        /// two on while the other four are written as off.
        /// </summary>
        [Flags]
        public enum PipePolicy
        {
            ShortPacketTerminate = 0x01,
            AutoClearStall = 0x02,
            IgnoreShortPackets = 0x04,
            AllowPartialReads = 0x08,
            AutoFlush = 0x10,
            RawIO = 0x20
        }

        /// <summary>
        /// Endpoint transfer types numbered 0 to 3 as USB defines them, compared against the type
        /// WinUSB reports for a pipe.
        /// </summary>
        protected enum PipeType { Control = 0x00, Isochronous, Bulk, Interrupt }
        #endregion

        #region Structures

        /// <summary>
        /// Pack = 1 keeps the 8-byte layout of a USB setup packet, 1 + 1 + 2 + 2 + 2 bytes, passed
        /// by value to WinUsb_ControlTransfer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        protected struct WINUSB_SETUP_PACKET
        {
            internal byte RequestType;
            internal byte Request;
            internal ushort Value;
            internal ushort Index;
            internal ushort Length;
        }

        /// <summary>
        /// Mirrors the standard USB interface descriptor, filled by WinUsb_QueryInterfaceSettings.
        /// </summary>
        protected struct USB_INTERFACE_DESCRIPTOR
        {
            internal Byte bLength;
            internal Byte bDescriptorType;
            internal Byte bInterfaceNumber;
            internal Byte bAlternateSetting;
            internal Byte bNumEndpoints;
            internal Byte bInterfaceClass;
            internal Byte bInterfaceSubClass;
            internal Byte bInterfaceProtocol;
            internal Byte iInterface;
        };

        /// <summary>
        /// Mirrors the standard USB configuration descriptor; wTotalLength covers the configuration
        /// descriptor plus all of its interface and endpoint descriptors.
        /// </summary>
        protected struct USB_CONFIGURATION_DESCRIPTOR
        {
            internal Byte bLength;
            internal Byte bDescriptorType;
            internal UInt16 wTotalLength;
            internal Byte bNumInterfaces;
            internal Byte bConfigurationValue;
            internal Byte iConfiguration;
            internal Byte bmAttributes;
            internal Byte MaxPower;
        };

        /// <summary>
        /// Filled by WinUsb_QueryPipe. PipeId is the endpoint address, so bit 7 marks an IN pipe;
        /// Read and Write check it before any transfer.
        /// </summary>
        protected struct WINUSB_PIPE_INFORMATION
        {
            internal PipeType PipeType;
            internal Byte PipeId;
            internal UInt16 MaximumPacketSize;
            internal Byte Interval;
        };

        /// <summary>
        /// Laid out as the Win32 OVERLAPPED structure: Offset stands for the two 32-bit offset
        /// words and is zeroed for pipe reads, and EventHandle is the event signalled when the
        /// overlapped read finishes. Block copies it into unmanaged memory that has to stay valid
        /// while a read is pending.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack=1)]
        protected struct WINUSB_OVERLAPPED
        {
            internal IntPtr Internal;
            internal IntPtr InternalHigh;
            internal UInt64 Offset;
            internal IntPtr EventHandle;
        };

        #endregion

        #region Methods
        [DllImport("winusb.dll", SetLastError = true)]
        protected static extern bool WinUsb_ControlTransfer(IntPtr InterfaceHandle,
            WINUSB_SETUP_PACKET SetupPacket,
            ref byte Buffer, UInt32 BufferLength,
            out UInt32 LengthTransferred,
            IntPtr Overlapped);

        /// <summary>
        /// Every control transfer in this class uses this overload with controlDataBuffer, and all
        /// of them run synchronously because Overlapped is passed as IntPtr.Zero.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        protected static extern bool WinUsb_ControlTransfer(IntPtr InterfaceHandle,
            WINUSB_SETUP_PACKET SetupPacket,
            IntPtr Buffer, UInt32 BufferLength,
            out UInt32 LengthTransferred,
            IntPtr Overlapped);

        [DllImport("winusb.dll", SetLastError = true)]
        protected static extern Boolean WinUsb_Free(IntPtr InterfaceHandle);

        /// <summary>
        /// Takes the file handle from CreateFile and returns the handle of the device's first
        /// interface; Open keeps it as winUsbHandle and under key 0 of interfaces.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        protected static extern Boolean WinUsb_Initialize(SafeFileHandle DeviceHandle, out IntPtr InterfaceHandle);

        [DllImport("winusb.dll", SetLastError = true)]
        protected static extern Boolean WinUsb_GetAssociatedInterface(IntPtr InterfaceHandle, Byte AssociatedInterfaceIndex, out IntPtr AssociatedInterfaceHandle);

        [DllImport("winusb.dll", SetLastError = true)]
        protected static extern Boolean WinUsb_SetCurrentAlternateSetting(IntPtr InterfaceHandle, Byte AlternateSetting);

        [DllImport("winusb.dll", SetLastError = true)]
        protected static extern Boolean WinUsb_QueryDeviceInformation(IntPtr InterfaceHandle, UInt32 InformationType, ref UInt32 BufferLength, out Byte Buffer);



        [DllImport("winusb.dll", SetLastError = true)]
        protected static extern Boolean WinUsb_QueryInterfaceSettings(IntPtr InterfaceHandle, Byte AlternateInterfaceNumber, out USB_INTERFACE_DESCRIPTOR UsbAltInterfaceDescriptor);

        /// <summary>
        /// Returns false once PipeIndex is past the last pipe of the setting;
        /// PipeIndexFromEndpointAddress depends on that to end its search.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        protected static extern Boolean WinUsb_QueryPipe(IntPtr InterfaceHandle, Byte AlternateInterfaceNumber, byte PipeIndex, out WINUSB_PIPE_INFORMATION PipeInformation);

        [DllImport("winusb.dll", SetLastError = true)]
        protected static extern Boolean WinUsb_ResetPipe(IntPtr InterfaceHandle, Byte PipeId);

        /// <summary>
        /// bWait 0 makes the call return at once instead of blocking until the read completes.
        /// </summary>
        [DllImport("winusb.dll", SetLastError = true)]
        protected static extern Boolean WinUsb_GetOverlappedResult(IntPtr InterfaceHandle, IntPtr lpOverlapped, out uint lpNumberOfBytesTransferred, int bWait);
        #endregion

        #endregion

        #region Fields
        /// <summary>
        /// File handle from CreateFile in Open; the WinUSB handles are built on it, and
        /// Dispose(true) closes it.
        /// </summary>
        private SafeFileHandle deviceHandle;
        /// <summary>
        /// Primary WinUSB handle from WinUsb_Initialize, also cached as interfaces[0]; zero means
        /// not open or already closed, and every control transfer checks it inside controlSyncRoot.
        /// </summary>
        private IntPtr winUsbHandle;
        /// <summary>
        /// Serializes use of controlDataBuffer and winUsbHandle. AsyncReadWinUsbPipe borrows this
        /// same object, so pipe submits, result queries, aborts and resets are serialized with
        /// control transfers.
        /// </summary>
        private Object controlSyncRoot = new Object();
        /// <summary>
        /// One unmanaged buffer of controlDataBufferLength bytes, allocated at the end of a
        /// successful Open and shared by every control transfer; transfers fill and copy it only
        /// while holding controlSyncRoot.
        /// </summary>
        private IntPtr controlDataBuffer;
        /// <summary>
        /// ControlIn with a byte count and ControlOut with a byte array refuse lengths above this,
        /// and string descriptor requests are cut down to it.
        /// </summary>
        private UInt16 controlDataBufferLength;
        /// <summary>
        /// Set only after Open fully succeeds and cleared in Dispose(true); Open throws while it is
        /// true.
        /// </summary>
        bool isOpen = false;

        /// <summary>
        /// Maps an associated interface index to its WinUSB handle, with key 0 holding
        /// winUsbHandle. Guarded by locking the dictionary itself, and Dispose(true) frees every
        /// handle in it.
        /// </summary>
        private Dictionary<Byte, IntPtr> interfaces = new Dictionary<Byte, IntPtr>();
        /// <summary>
        /// Cache of decoded string descriptors keyed by string index, filled by GetStringDescriptor
        /// and emptied by ClearStringCache.
        /// </summary>
        private Dictionary<int, String> strings = new Dictionary<int, String>();
        /// <summary>
        /// Hardware version from the device descriptor, kept after the first successful read so
        /// later GetDeviceVersion calls need no device access.
        /// </summary>
        private Version deviceVersion = null;

        #endregion

        #region Implementation
        /// <summary>
        /// Only records the control buffer size; Open allocates the buffer, so control transfers
        /// return null or false until then.
        /// </summary>
        protected WinUsbDevice(String path, String deviceInstanceId, Guid typeClass, UInt16 maximumControlDataSize)
            : base(path, deviceInstanceId, typeClass)
        {
            controlDataBufferLength = maximumControlDataSize;
            controlDataBuffer = IntPtr.Zero;
        }


        /// <summary>
        /// Runs only if Dispose was never called; Close does not suppress it.
        /// </summary>
        ~WinUsbDevice()
        {
            Dispose(false);
        }


        /// <summary>
        /// Order matters: the file is opened, WinUSB is initialized on it, the handle is registered
        /// as interface 0, and only then the control buffer is allocated and isOpen set, so a
        /// failed attempt leaves the object closed. Returns false when the path cannot be opened or
        /// WinUSB rejects the handle, throws InvalidOperationException when already open, and
        /// rethrows any other exception after releasing what it obtained.
        /// </summary>
        protected bool Open(String devicePathName)
        {
            if (isOpen)
                throw new InvalidOperationException();

            SECURITY_ATTRIBUTES security = new SECURITY_ATTRIBUTES();

            // Set security values.
            security.lpSecurityDescriptor = IntPtr.Zero;
            // Marks the handle inheritable by child processes; nLength has to carry the
            // structure's own size.
            security.bInheritHandle = Convert.ToInt32(true);
            security.nLength = Marshal.SizeOf(security);

            // Read and write access with read and write sharing, so other handles to the same path
            // can be open at the same time.
            deviceHandle = CreateFile(
                devicePathName,
                GENERIC_READ | GENERIC_WRITE,
                FILE_SHARE_READ | FILE_SHARE_WRITE,
                ref security,
                OPEN_EXISTING,
                0x40000080,
                0);

            // device no longer exists.
            if (deviceHandle.IsInvalid)
                return false;

            // Reset before WinUsb_Initialize so the catch block below can tell whether a handle
            // was obtained.
            winUsbHandle = IntPtr.Zero;

            // Drops any entries left from an earlier session before the new primary handle is
            // added.
            lock (interfaces)
            {
                interfaces.Clear();
            }

            try
            {
                if (!WinUsb_Initialize(deviceHandle, out winUsbHandle))
                {
                    // The last Win32 error is read right after the failing call, for the debug
                    // message.
                    Debug.WriteLine(String.Format("WinUsb_Initialize failed: {0}", new Win32Exception().Message));
                    winUsbHandle = IntPtr.Zero;
                    deviceHandle.Close();
                    deviceHandle = null;
                    return false;
                }

                lock (interfaces)
                {
                    // Key 0 makes GetAssociatedInterface(0) return the primary handle and lets
                    // Dispose free it together with the rest.
                    interfaces.Add(0, winUsbHandle);
                }
            }
            catch
            {
                // Undoes everything gained so far, then rethrows the original exception.
                if (winUsbHandle != IntPtr.Zero)
                    WinUsb_Free(winUsbHandle);
                deviceHandle.Close();
                deviceHandle = null;
                lock (interfaces)
                {
                    interfaces.Clear();
                }
                throw;
            }

            // Allocated last, so transfers, which test this pointer, cannot begin on a half-opened
            // device.
            controlDataBuffer = Marshal.AllocHGlobal(controlDataBufferLength);
            isOpen = true;

            return true;
        }

        /// <summary>
        /// Releases all handles and the control buffer; the object can be opened again afterwards
        /// because isOpen is cleared.
        /// </summary>
        public override void Close()
        {
            Dispose(true);
        }

        public override bool IsOpen()
        {
            return isOpen;
        }

        /// <summary>
        /// File handle from the last Open; null after a failed WinUsb_Initialize and closed after
        /// Close.
        /// </summary>
        protected SafeFileHandle DeviceHandle
        {
            get
            {
                return deviceHandle;
            }
        }
        #region GetDescriptors

        /// <summary>
        /// The request argument packs bmRequestType in the high byte and bRequest in the low byte:
        /// 0xC0F4 becomes RequestType 0xC0 and Request 0xF4. Convert throws OverflowException when
        /// request is negative or above 0xFFFF, or when value, index or maximumLength fall outside
        /// 0 to 65535. Returns a new array holding exactly the bytes transferred, which may be
        /// fewer than maximumLength, or null on failure.
        /// </summary>
        protected override byte[] ControlIn(int request, int value, int index, int maximumLength)
        {
            UInt32 transferred = 0;

            WINUSB_SETUP_PACKET packet = new WINUSB_SETUP_PACKET();

            packet.Request = Convert.ToByte(request & 0xFF);
            packet.RequestType = Convert.ToByte(request >> 8);
            packet.Value = Convert.ToUInt16(value);
            packet.Index = Convert.ToUInt16(index);
            packet.Length = Convert.ToUInt16(maximumLength);

            // Bit 7 of RequestType must be set for an IN (device-to-host) request, and the length
            // must fit controlDataBuffer. The direction is checked only in debug builds.
            System.Diagnostics.Debug.Assert(0x80 == (packet.RequestType & 0x80));
            System.Diagnostics.Debug.Assert(packet.Length <= controlDataBufferLength);

            bool r;

            lock (controlSyncRoot)
            {
                // A closed or disposed device, or a length over the buffer, returns null here
                // instead of calling WinUSB.
                if (controlDataBuffer == IntPtr.Zero || winUsbHandle == IntPtr.Zero || packet.Length > controlDataBufferLength)
                    return null;

                // The device writes into controlDataBuffer, which is copied out before the lock is
                // released so the next transfer cannot overwrite it first.
                r = WinUsb_ControlTransfer(winUsbHandle,
                    packet,
                    controlDataBuffer,
                    packet.Length,
                    out transferred,
                    IntPtr.Zero);

                if (r)
                {
                    Byte[] data = new Byte[(int)transferred];
                    Marshal.Copy(controlDataBuffer, data, 0, data.Length);
                    return data;
                }
            }

            // Reached only after a failed transfer; the message uses the thread's last Win32
            // error.
            System.Diagnostics.Debug.WriteLine("WinUsbDevice.ControlIn({0:X4}, {1}, {2} - {3}): {4}", request, value, index, maximumLength, new Win32Exception().Message);
            return null;
        }

        /// <summary>
        /// Reads a structure: the requested length is Marshal.SizeOf(resultType), and anything but
        /// exactly that many bytes is rejected, so a short reply returns null rather than a partly
        /// filled structure. On success the result is a boxed instance of resultType built from
        /// controlDataBuffer.
        /// </summary>
        protected override object ControlIn(int request, int value, int index, System.Type resultType)
        {
            UInt32 transferred = 0;

            WINUSB_SETUP_PACKET packet = new WINUSB_SETUP_PACKET();

            packet.Request = Convert.ToByte(request & 0xFF);
            packet.RequestType = Convert.ToByte(request >> 8);
            packet.Value = Convert.ToUInt16(value);
            packet.Index = Convert.ToUInt16(index);
            packet.Length = Convert.ToUInt16(Marshal.SizeOf(resultType));

            System.Diagnostics.Debug.Assert(0x80 == (packet.RequestType & 0x80));
            System.Diagnostics.Debug.Assert(packet.Length <= controlDataBufferLength);

            bool r;

            lock (controlSyncRoot)
            {
                if (controlDataBuffer == IntPtr.Zero || winUsbHandle == IntPtr.Zero)
                    return null;

                r = WinUsb_ControlTransfer(winUsbHandle,
                    packet,
                    controlDataBuffer,
                    packet.Length,
                    out transferred,
                    IntPtr.Zero);

                if (r)
                {
                    if (transferred != packet.Length)
                    {
                        System.Diagnostics.Debug.WriteLine("Unexpected result from device.");
                        return null;
                    }

                    return Marshal.PtrToStructure(controlDataBuffer, resultType);
                }
            }

            System.Diagnostics.Debug.WriteLine("WinUsbDevice.ControlIn({0:X4}, {1}, {2} - {3}): {4}", request, value, index, GetType().FullName, new Win32Exception().Message);
            return null;
        }

        /// <summary>
        /// Marshals the structure into controlDataBuffer and sends Marshal.SizeOf(data) bytes. The
        /// nested call takes controlSyncRoot again, which Monitor allows on the same thread, so the
        /// buffer cannot change between the copy and the send.
        /// </summary>
        protected override bool ControlOut(int request, int value, int index, object data)
        {
            lock (controlSyncRoot)
            {
                if (controlDataBuffer == IntPtr.Zero)
                    return false;
                Marshal.StructureToPtr(data, controlDataBuffer, false);

                return ControlOut(request, value, index, controlDataBuffer, Marshal.SizeOf(data));
            }
        }

        protected override bool ControlOut(int request, int value, int index, Byte[] data)
        {
            // The data is copied under the lock, so no other transfer or Close can touch the
            // buffer meanwhile. Data longer than the buffer is not sent.
            lock (controlSyncRoot)
            {
                if (controlDataBuffer == IntPtr.Zero || data.Length > controlDataBufferLength)
                    return false;
                Marshal.Copy(data, 0, controlDataBuffer, data.Length);

                return ControlOut(request, value, index, controlDataBuffer, data.Length);
            }
        }

        /// <summary>
        /// Shared send step for both data overloads, called with controlDataBuffer and with
        /// controlSyncRoot already held. Success needs both a true result and a transferred count
        /// equal to dataLength; a mismatch returns false even when WinUSB reported success.
        /// </summary>
        private bool ControlOut(int request, int value, int index, IntPtr buffer, int dataLength)
        {
            UInt32 transferred = 0;

            WINUSB_SETUP_PACKET packet = new WINUSB_SETUP_PACKET();
            bool r = true;

            packet.Request = Convert.ToByte(request & 0xFF);
            packet.RequestType = Convert.ToByte(request >> 8);
            packet.Value = Convert.ToUInt16(value);
            packet.Index = Convert.ToUInt16(index);
            packet.Length = Convert.ToUInt16(dataLength);

            System.Diagnostics.Debug.Assert((packet.RequestType & 0x80) == 0);
            System.Diagnostics.Debug.Assert(packet.Length <= controlDataBufferLength);


            lock (controlSyncRoot)
            {
                if (controlDataBuffer == IntPtr.Zero || winUsbHandle == IntPtr.Zero)
                    return false;

                r = WinUsb_ControlTransfer(winUsbHandle,
                    packet,
                    buffer,
                    packet.Length,
                    out transferred,
                    IntPtr.Zero);

                // For a zero-length send both counts are 0, so the result then rests on r alone.
                if (transferred != packet.Length)
                {
                    System.Diagnostics.Debug.WriteLine(String.Format("Unexpected result from device {0}.  Transferred {1} bytes but should have {2} bytes.", winUsbHandle, transferred, packet.Length));
                    return false;
                }
            }

            return r;
        }

        /// <summary>
        /// Sends a setup packet with no data stage. Success needs a true result and zero bytes
        /// transferred; controlDataBuffer is passed with length 0, so none of it is sent.
        /// </summary>
        protected override bool ControlOut(int request, int value, int index)
        {
            UInt32 transferred = 0;

            WINUSB_SETUP_PACKET packet = new WINUSB_SETUP_PACKET();
            bool r = true;

            packet.Request = Convert.ToByte(request & 0xFF);
            packet.RequestType = Convert.ToByte(request >> 8);
            packet.Value = Convert.ToUInt16(value);
            packet.Index = Convert.ToUInt16(index);
            packet.Length = 0;

            System.Diagnostics.Debug.Assert((packet.RequestType & 0x80) == 0);


            lock (controlSyncRoot)
            {
                if (controlDataBuffer == IntPtr.Zero || winUsbHandle == IntPtr.Zero)
                    return false;

                r = WinUsb_ControlTransfer(
                    winUsbHandle, 
                    packet,
                    controlDataBuffer,
                    packet.Length,
                    out transferred,
                    IntPtr.Zero);

                if (transferred != 0)
                {
                    System.Diagnostics.Debug.WriteLine("Unexpected result from device.");
                    return false;
                }
            }

            return r;
        }

        /// <summary>
        /// Asks the device to return elements 16-bit words and checks that they count up from
        /// value. Request 0xC0F4 splits into RequestType 0xC0, a device-to-host vendor request, and
        /// Request 0xF4; value goes in wValue and elements in wIndex. For value 0x1000 and elements
        /// 3 it reads 6 bytes and expects 0x1000, 0x1001, 0x1002. Returns null when the transfer
        /// fails or is short, false at the first wrong word, true otherwise.
        /// </summary>
        public bool? DiagnosticTestReturnData(UInt16 value, int elements)
        {
            Byte[] r = ControlIn(0xC0F4, value, elements, elements * 2);

            if (r == null || r.Length != elements * 2)
                return null;

            int j = 0;
            for (int i = 0; i < elements; i++)
            {
                // BitConverter decodes each word in the machine's byte order.
                UInt16 val = BitConverter.ToUInt16(r, j);

                if (val != value)
                    return false;

                // UInt16 arithmetic wraps, so a run starting at 0xFFFF continues with 0.
                value++;
                j += 2;
            }

            return true;
        }

        /// <summary>
        /// Sends elements 16-bit words counting up from value, written little-endian by
        /// BinaryWriter, with request 0x40F4, which splits into RequestType 0x40, host-to-device
        /// vendor, and Request 0xF4; value and elements go in wValue and wIndex. Data longer than
        /// the control buffer is refused: with a 64-byte buffer, 33 words are 66 bytes and
        /// ControlOut returns false without sending.
        /// </summary>
        public bool DiagnosticTestSendData(UInt16 value, int elements)
        {
            Byte[] data;
            using (MemoryStream stream = new MemoryStream())
            {
                using (BinaryWriter writer = new BinaryWriter(stream))
                {
                    UInt16 val = value;
                    for (int i = 0; i < elements; i++)
                    {
                        writer.Write(val);
                        val++;
                    }

                    data = stream.ToArray();
                }
            }

            return ControlOut(0x40F4, value, elements, data);
        }

        /// <summary>
        /// Returns the cached version when there is one. Otherwise it opens the device only if it
        /// was closed, reads the device descriptor, and in the finally block closes it again only
        /// in that case, so a caller's open session stays open even when the read throws.
        /// </summary>
        protected Version GetDeviceVersion()
        {
            if (deviceVersion != null)    // has been successfully read once
                return deviceVersion;

            bool open = IsOpen();          // Don't close USB device if it was already open

            if (!open)
                Open();

            try
            {
                WindowsDevice.DeviceDescriptor deviceDescriptor = GetDeviceDescriptor();
                deviceVersion = deviceDescriptor.HardwareVersion;
                return deviceVersion;
            }
            finally
            {
                if (!open)
                    Close();
            }
        }


        /// <summary>
        /// Issues a standard GET_DESCRIPTOR for a string: wValue carries descriptor type 3 in the
        /// high byte and the index in the low byte, so index 2 gives 0x0302, and wIndex carries the
        /// language ID. The reply starts with a 2-byte header, length and type, followed by
        /// UTF-16LE text, which is what Encoding.Unicode decodes. Failures return null and are not
        /// cached.
        /// </summary>
        protected override String GetStringDescriptor(int bStringIndex, int wLanguageID, bool byPassCache)
        {
            if (!byPassCache)
            {
                String str;

                if (strings.TryGetValue(bStringIndex, out str))
                    return str;
            }
            UInt32 lengthTransferred = 0;

            WINUSB_SETUP_PACKET packet = new WINUSB_SETUP_PACKET();
            bool r;

            // At most 254 bytes are requested, cut to the control buffer size: with a 64-byte
            // buffer the request is 64 bytes, so a longer string comes back cut short.
            UInt32 length = 254;

            if (length > controlDataBufferLength)
                length = controlDataBufferLength;

            packet.Request = 6;     // GET_DESCRIPTOR
            packet.RequestType = 0x80;
            packet.Value = (UInt16)(0x0300 + bStringIndex);     // string descriptor type
            packet.Index = (UInt16)wLanguageID;
            packet.Length = (UInt16)length;

            lock (controlSyncRoot)
            {
                if (controlDataBuffer == IntPtr.Zero || winUsbHandle == IntPtr.Zero)
                    return null;

                r = WinUsb_ControlTransfer(winUsbHandle,
                    packet,
                    controlDataBuffer,
                    packet.Length,
                    out lengthTransferred,
                    IntPtr.Zero);

                if (r)
                {
                    // A reply holding only the header, or less, yields an empty string that is not
                    // cached.
                    if (lengthTransferred <= 2)
                        return "";

                    byte[] data = new Byte[(int)lengthTransferred];
                    Marshal.Copy(controlDataBuffer, data, 0, data.Length);

                    String str = Encoding.Unicode.GetString(data, 2, data.Length - 2);

                    // Cached only after a successful decode; byPassCache skips the lookup above
                    // but still refreshes this entry.
                    strings[bStringIndex] = str;
                    return str;
                }
            }

            return null;
        }
        #endregion

        /// <summary>
        /// Forces the next GetStringDescriptor for each index to read the device again.
        /// </summary>
        protected override void ClearStringCache()
        {
            strings.Clear();
        }


        /// <summary>
        /// Returns the cached handle for an associated interface index, asking WinUSB only the
        /// first time; handles stay cached until Dispose(true) frees them. Returns IntPtr.Zero when
        /// the device is not open and throws Win32Exception when WinUSB refuses the index. Index 0
        /// returns the primary handle stored by Open.
        /// </summary>
        protected IntPtr GetAssociatedInterface(Byte associatedInterfaceIndex)
        {
            lock (interfaces)
            {
                IntPtr h;

                if (interfaces.TryGetValue(associatedInterfaceIndex, out h))
                    return h;

                if (winUsbHandle == IntPtr.Zero)
                    return IntPtr.Zero;

                if (!WinUsb_GetAssociatedInterface(winUsbHandle, associatedInterfaceIndex, out h))
                    throw new Win32Exception();

                interfaces.Add(associatedInterfaceIndex, h);
                return h;
            }
        }
        #region Read/write


        /// <summary>
        /// Finds the pipe index for an endpoint address by querying index 0, 1, 2 and onward in the
        /// given setting until both type and address match. The search ends at a match or when
        /// WinUsb_QueryPipe fails, which throws Win32Exception, so an absent endpoint surfaces as
        /// that exception.
        /// </summary>
        protected static Byte PipeIndexFromEndpointAddress(IntPtr interfaceHandle, Byte alternateSetting, Byte endpoint, PipeType type)
        {
            WINUSB_PIPE_INFORMATION info;
            Byte i = 0;

            while (true)
            {
                if (!WinUsb_QueryPipe(interfaceHandle, alternateSetting, i, out info))
                    throw new Win32Exception();

                if (info.PipeType == type && info.PipeId == endpoint)
                {
                    return i;
                }

                ++i;
            }
        }

        #endregion

        /// <summary>
        /// Windows XP reports version 5.1, so any version from 5.1 upward counts.
        /// </summary>
        protected bool IsWindowsXpOrLater()
        {
            OperatingSystem osInfo = Environment.OSVersion;
            Version minimumVersion = new Version(5, 1);

            return osInfo.Version >= minimumVersion;
        }

        /// <summary>
        /// Information type passed to WinUsb_QueryDeviceInformation to get the one-byte device
        /// speed.
        /// </summary>
        protected const UInt32 DEVICE_SPEED = 0x01;

        /// <summary>
        /// Asks for a single byte; any failure of the query yields Speed.Unknown instead of an
        /// exception.
        /// </summary>
        protected Speed QueryDeviceSpeed()
        {
            uint bufferLength = 1;
            Byte speed = 0;

            if (WinUsb_QueryDeviceInformation(winUsbHandle, DEVICE_SPEED, ref bufferLength, out speed))
            {
                return (Speed)speed;
            }

            return Speed.Unknown;
        }

        /// <summary>
        /// Bit 7 of an endpoint address is set for IN endpoints.
        /// </summary>
        protected const byte USB_ENDPOINT_DIRECTION_MASK = 0x80;

        /// <summary>
        /// Only bit 7 is tested: 0x81 gives In and 0x02 gives Out.
        /// </summary>
        protected Direction UsbEndpointDirection(int addr)
        {
            return ((addr & USB_ENDPOINT_DIRECTION_MASK) != 0 ? Direction.In : Direction.Out);
        }


        /// <summary>
        /// Wraps one pipe of one interface handle for synchronous reads and writes. The constructor
        /// looks the pipe up with WinUsb_QueryPipe, rejects a type mismatch with ArgumentException,
        /// then writes every policy flag, setting those listed in policies and clearing the rest; a
        /// timeout of 0 leaves the pipe's existing timeout unchanged.
        /// </summary>
        protected class WinUsbPipe
        {
            #region Structures

            /// <summary>
            /// WinUSB policy type codes numbered 1 to 7 in declaration order, from
            /// SHORT_PACKET_TERMINATE 1 and PIPE_TRANSFER_TIMEOUT 3 up to RAW_IO 7; these go to
            /// Get/SetPipePolicy, unlike the PipePolicy bit flags.
            /// </summary>
            internal enum WinUsbPolicy : int
            {
                SHORT_PACKET_TERMINATE = 0x01, AUTO_CLEAR_STALL, PIPE_TRANSFER_TIMEOUT,
                IGNORE_SHORT_PACKETS, ALLOW_PARTIAL_READS, AUTO_FLUSH, RAW_IO
            }

            #endregion

            #region Methods

            [DllImport("winusb.dll", SetLastError = true)]
            internal static extern Boolean WinUsb_SetPipePolicy(IntPtr InterfaceHandle, Byte PipeID, UInt32 PolicyType, UInt32 ValueLength, ref Byte Value);

            [DllImport("winusb.dll", SetLastError = true)]
            internal static extern Boolean WinUsb_SetPipePolicy(IntPtr InterfaceHandle, Byte PipeID, UInt32 PolicyType, UInt32 ValueLength, ref UInt32 Value);

            [DllImport("winusb.dll", SetLastError = true)]
            internal static extern Boolean WinUsb_GetPipePolicy(IntPtr InterfaceHandle, Byte PipeID, UInt32 PolicyType, ref UInt32 ValueLength, ref Byte Value);

            [DllImport("winusb.dll", SetLastError = true)]
            internal static extern Boolean WinUsb_GetPipePolicy(IntPtr InterfaceHandle, Byte PipeID, UInt32 PolicyType, ref UInt32 ValueLength, ref UInt32 Value);

            /// <summary>
            /// Overload with no length pointer, for overlapped reads whose byte count is collected
            /// later through WinUsb_GetOverlappedResult.
            /// </summary>
            [DllImport("winusb.dll", SetLastError = true)]
            internal static extern Boolean WinUsb_ReadPipe(IntPtr InterfaceHandle, Byte PipeID, IntPtr Buffer, UInt32 BufferLength, IntPtr LengthTransferred, IntPtr Overlapped);

            [DllImport("winusb.dll", SetLastError = true)]
            internal static extern Boolean WinUsb_ReadPipe(IntPtr InterfaceHandle, Byte PipeID, IntPtr Buffer, UInt32 BufferLength, ref Int32 LengthTransferred, IntPtr Overlapped);

            [DllImport("winusb.dll", SetLastError = true)]
            internal static extern Boolean WinUsb_WritePipe(IntPtr InterfaceHandle, Byte PipeID, ref Byte Buffer, UInt32 BufferLength, out UInt32 LengthTransferred, IntPtr Overlapped);

            [DllImport("winusb.dll", SetLastError = true)]
            protected static extern Boolean WinUsb_AbortPipe(IntPtr InterfaceHandle, Byte PipeIndex);


            #endregion

            /// <summary>
            /// Interface handle the pipe belongs to; AsyncReadWinUsbPipe sets it to zero on Abort
            /// or Dispose so no further reads are posted.
            /// </summary>
            protected IntPtr interfaceHandle;
            /// <summary>
            /// PipeId holds the endpoint address used in every pipe call, and MaximumPacketSize
            /// feeds the block-size check of asynchronous pipes.
            /// </summary>
            protected WINUSB_PIPE_INFORMATION pipeInfo;
            protected WinUsbDevice device;

            internal WinUsbPipe(WinUsbDevice device, IntPtr interfaceHandle, Byte alternateSetting, Byte pipeIndex, PipeType pipeType, PipePolicy policies, UInt32 timeout)
            {
                this.device = device;
                this.interfaceHandle = interfaceHandle;

                pipeInfo = new WINUSB_PIPE_INFORMATION();

                if (!WinUsb_QueryPipe(interfaceHandle, alternateSetting, pipeIndex, out pipeInfo))
                    throw new Win32Exception();

                if (pipeInfo.PipeType != pipeType)
                    throw new ArgumentException(String.Format("WinUsb pipe type does not match.  Is {0} but are expecting {1}.", pipeInfo.PipeType, pipeType));

                // Each policy is written to the driver separately, in this order; the setters log
                // failures instead of throwing, so a rejected policy does not stop construction.
                ShortPacketTerminate = (policies & PipePolicy.ShortPacketTerminate) != 0;
                AllowPartialReads = (policies & PipePolicy.AllowPartialReads) != 0;
                AutoClearStall = (policies & PipePolicy.AutoClearStall) != 0;
                AutoFlush = (policies & PipePolicy.AutoFlush) != 0;
                IgnoreShortPackets = (policies & PipePolicy.IgnoreShortPackets) != 0;
                RawIO = (policies & PipePolicy.RawIO) != 0;

                if (timeout != 0)
                    TransferTimeout = timeout;
            }


            /// <summary>
            /// Only IN endpoints, addresses 0x81 and up, may be read; anything else, or a zeroed
            /// handle, throws InvalidOperationException, and zero bytes requested returns an empty
            /// array without a transfer. The result always has bytesToRead elements: if 100 bytes
            /// arrive for a 512-byte request, it holds those 100 bytes followed by 412 zeros. Error
            /// 121 is raised as TimeoutException, any other error as Win32Exception.
            /// </summary>
            internal Byte[] Read(UInt32 bytesToRead)
            {
                if (IntPtr.Zero == interfaceHandle || pipeInfo.PipeId < 0x81)
                {
                    throw new InvalidOperationException();
                }

                if (bytesToRead < 1)
                {
                    return new Byte[0];
                }

                int lengthTransferred = 0;
                Byte[] bytesRead = new Byte[bytesToRead];
                // Unmanaged staging buffer for the read; the finally block copies whatever arrived
                // and frees it even when the read throws.
                IntPtr ptrbuff = Marshal.AllocHGlobal((int)bytesToRead);

                try
                {
                    if (!WinUsb_ReadPipe(interfaceHandle, pipeInfo.PipeId, ptrbuff, bytesToRead, ref lengthTransferred, IntPtr.Zero))
                    {
                        if (Marshal.GetLastWin32Error() == 121)
                            throw new TimeoutException();

                        throw new Win32Exception();
                    }
                }
                finally
                {
                    if (lengthTransferred != 0)
                        Marshal.Copy(ptrbuff, bytesRead, 0, lengthTransferred);

                    Marshal.FreeHGlobal(ptrbuff);
                }

                return bytesRead;
            }

            /// <summary>
            /// Writes the whole array to an OUT endpoint, addresses 0x01 to 0x7F; other addresses
            /// or a zeroed handle throw InvalidOperationException, and an empty array returns at
            /// once. The first element is passed by reference, so the array is pinned for the call
            /// and no unmanaged copy is made. Error 121 becomes TimeoutException.
            /// </summary>
            internal void Write(Byte[] buffer)
            {
                if (System.IntPtr.Zero == interfaceHandle || pipeInfo.PipeId < 0x01 || pipeInfo.PipeId > 0x7F)
                {
                    throw new InvalidOperationException();
                }

                if (buffer.Length < 1)
                {
                    return;
                }


                UInt32 lengthTransferred = 0;

                if (!WinUsb_WritePipe(interfaceHandle, pipeInfo.PipeId, ref buffer[0], (uint)buffer.Length, out lengthTransferred, IntPtr.Zero))
                {

                    if (Marshal.GetLastWin32Error() == 121)
                        throw new TimeoutException();

                    throw new Win32Exception();
                }
            }

            /// <summary>
            /// Pipe timeout in milliseconds as a 4-byte policy value, where 0 means no timeout in
            /// WinUSB. The getter throws Win32Exception on failure while the setter only logs it.
            /// </summary>
            protected UInt32 TransferTimeout
            {
                get
                {
                    UInt32 value = 0;
                    UInt32 valueLength = System.Convert.ToUInt32(Marshal.SizeOf((Object)value));

                    if (!WinUsb_GetPipePolicy(interfaceHandle, pipeInfo.PipeId, Convert.ToUInt32(WinUsbPolicy.PIPE_TRANSFER_TIMEOUT), ref valueLength, ref value))
                        throw new Win32Exception();

                    return value;
                }
                set
                {
                    UInt32 valueLength = System.Convert.ToUInt32(Marshal.SizeOf((Object)value));

                    if (!WinUsb_SetPipePolicy(interfaceHandle, pipeInfo.PipeId, Convert.ToUInt32(WinUsbPolicy.PIPE_TRANSFER_TIMEOUT), valueLength, ref value))
                        Debug.WriteLine("WinUsb_SetPipePolicy TransferTimeout Failed.");
                }
            }

            /// <summary>
            /// One-byte policy value. On an IN pipe, with bit 7 of PipeId set, the setter returns
            /// without calling WinUSB, so only OUT pipes receive this policy.
            /// </summary>
            protected bool ShortPacketTerminate
            {
                get
                {
                    Byte value = 0;
                    UInt32 valueLength = System.Convert.ToUInt32(Marshal.SizeOf((Object)value));

                    if (!WinUsb_GetPipePolicy(interfaceHandle, pipeInfo.PipeId, Convert.ToUInt32(WinUsbPolicy.SHORT_PACKET_TERMINATE), ref valueLength, ref value))
                        throw new Win32Exception();

                    return System.Convert.ToBoolean(value);
                }
                set
                {
                    if ((pipeInfo.PipeId & 0x80) != 0)
                        return;
                    Byte byteValue = value ? (Byte)1 : (Byte)0;
                    UInt32 valueLength = System.Convert.ToUInt32(Marshal.SizeOf((Object)byteValue));

                    if (!WinUsb_SetPipePolicy(interfaceHandle, pipeInfo.PipeId, Convert.ToUInt32(WinUsbPolicy.SHORT_PACKET_TERMINATE), valueLength, ref byteValue))
                        Debug.WriteLine("WinUsb_SetPipePolicy ShortPacketTerminate Failed.");
                }
            }

            /// <summary>
            /// One-byte policy; the asynchronous pipe's debug check expects RawIO pipes to use
            /// block sizes that are multiples of the maximum packet size.
            /// </summary>
            protected bool RawIO
            {
                get
                {
                    Byte value = System.Convert.ToByte(false);
                    UInt32 valueLength = System.Convert.ToUInt32(Marshal.SizeOf((Object)value));

                    if (!WinUsb_GetPipePolicy(interfaceHandle, pipeInfo.PipeId, Convert.ToUInt32(WinUsbPolicy.RAW_IO), ref valueLength, ref value))
                        throw new Win32Exception();

                    return System.Convert.ToBoolean(value);
                }
                set
                {
                    Byte byteValue = System.Convert.ToByte(value);
                    UInt32 valueLength = System.Convert.ToUInt32(Marshal.SizeOf((Object)byteValue));


                    if (!WinUsb_SetPipePolicy(interfaceHandle, pipeInfo.PipeId, Convert.ToUInt32(WinUsbPolicy.RAW_IO), valueLength, ref byteValue))
                        Debug.WriteLine(String.Format("WinUsb_SetPipePolicy RawIO Failed. {0}, {1}, {2}", byteValue, valueLength, pipeInfo.PipeId));
                }
            }

            /// <summary>
            /// Read and written as a single byte, 0 or 1; the getter throws Win32Exception on
            /// failure and the setter only writes a debug message.
            /// </summary>
            protected bool IgnoreShortPackets
            {
                get
                {
                    Byte value = 0;
                    UInt32 valueLength = System.Convert.ToUInt32(Marshal.SizeOf((Object)value));

                    if (!WinUsb_GetPipePolicy(interfaceHandle, pipeInfo.PipeId, Convert.ToUInt32(WinUsbPolicy.IGNORE_SHORT_PACKETS), ref valueLength, ref value))
                        throw new Win32Exception();

                    return value != 0;
                }
                set
                {
                    Byte byteValue = System.Convert.ToByte(value);
                    UInt32 valueLength = System.Convert.ToUInt32(Marshal.SizeOf((Object)byteValue));

                    if (!WinUsb_SetPipePolicy(interfaceHandle, pipeInfo.PipeId, Convert.ToUInt32(WinUsbPolicy.IGNORE_SHORT_PACKETS), valueLength, ref byteValue))
                        Debug.WriteLine("WinUsb_SetPipePolicy IgnoreShortPackets Failed.");
                }
            }

            /// <summary>
            /// Same one-byte pattern for AUTO_FLUSH: the getter throws on failure, the setter logs.
            /// </summary>
            protected bool AutoFlush
            {
                get
                {
                    Byte value = 0;
                    UInt32 valueLength = System.Convert.ToUInt32(Marshal.SizeOf((Object)value));

                    if (!WinUsb_GetPipePolicy(interfaceHandle, pipeInfo.PipeId, Convert.ToUInt32(WinUsbPolicy.AUTO_FLUSH), ref valueLength, ref value))
                        throw new Win32Exception();

                    return System.Convert.ToBoolean(value);
                }
                set
                {
                    Byte byteValue = System.Convert.ToByte(value);
                    UInt32 valueLength = System.Convert.ToUInt32(Marshal.SizeOf((Object)byteValue));

                    if (!WinUsb_SetPipePolicy(interfaceHandle, pipeInfo.PipeId, Convert.ToUInt32(WinUsbPolicy.AUTO_FLUSH), valueLength, ref byteValue))
                        Debug.WriteLine("WinUsb_SetPipePolicy AutoFlush Failed.");
                }
            }

            /// <summary>
            /// Same one-byte pattern for AUTO_CLEAR_STALL: the getter throws on failure, the setter
            /// logs.
            /// </summary>
            protected bool AutoClearStall
            {
                get
                {
                    Byte value = System.Convert.ToByte(false);
                    UInt32 valueLength = System.Convert.ToUInt32(Marshal.SizeOf((Object)value));

                    if (!WinUsb_GetPipePolicy(interfaceHandle, pipeInfo.PipeId, Convert.ToUInt32(WinUsbPolicy.AUTO_CLEAR_STALL), ref valueLength, ref value))
                        throw new Win32Exception();

                    return System.Convert.ToBoolean(value);
                }
                set
                {
                    Byte byteValue = System.Convert.ToByte(value);
                    UInt32 valueLength = System.Convert.ToUInt32(Marshal.SizeOf((Object)byteValue));

                    if (!WinUsb_SetPipePolicy(interfaceHandle, pipeInfo.PipeId, Convert.ToUInt32(WinUsbPolicy.AUTO_CLEAR_STALL), valueLength, ref byteValue))
                        Debug.WriteLine("WinUsb_SetPipePolicy AutoClearStall Failed.");
                }
            }

            /// <summary>
            /// Same one-byte pattern for ALLOW_PARTIAL_READS: the getter throws on failure, the
            /// setter logs.
            /// </summary>
            protected bool AllowPartialReads
            {
                get
                {
                    Byte value = 0;
                    UInt32 valueLength = System.Convert.ToUInt32(Marshal.SizeOf((Object)value));

                    if (!WinUsb_GetPipePolicy(interfaceHandle, pipeInfo.PipeId, Convert.ToUInt32(WinUsbPolicy.ALLOW_PARTIAL_READS), ref valueLength, ref value))
                        throw new Win32Exception();

                    return System.Convert.ToBoolean(value);
                }
                set
                {
                    Byte byteValue = System.Convert.ToByte(value);
                    UInt32 valueLength = System.Convert.ToUInt32(Marshal.SizeOf((Object)byteValue));

                    if (!WinUsb_SetPipePolicy(interfaceHandle, pipeInfo.PipeId, Convert.ToUInt32(WinUsbPolicy.ALLOW_PARTIAL_READS), valueLength, ref byteValue))
                        Debug.WriteLine("WinUsb_SetPipePolicy AllowPartialReads Failed.");
                }
            }
        }

        /// <summary>
        /// Keeps a fixed ring of overlapped read blocks posted on one pipe. Every block is
        /// submitted in the constructor; ReadNext takes data only from the block at nextBlock once
        /// its event is set, resubmits that block at once and moves on, wrapping at the end, so
        /// data comes back in submission order. All WinUSB calls here run under the owning device's
        /// controlSyncRoot.
        /// </summary>
        protected class AsyncReadWinUsbPipe : WinUsbPipe, IDisposable
        {
            #region Structures

            /// <summary>
            /// Owns one unmanaged data buffer, one unmanaged OVERLAPPED copy and the event
            /// signalled when its read completes. That memory has to stay valid while a read is
            /// pending, so a block must not be disposed while it is submitted.
            /// </summary>
            internal class Block : IDisposable
            {
                /// <summary>
                /// Shared by all blocks; Interlocked.Increment gives each block a distinct id even
                /// when blocks are created on several threads.
                /// </summary>
                private static int blockIdCounter = 0;

                private ManualResetEvent completeEvent;
                private IntPtr buffer;
                private UInt32 bufferSize;
                private WINUSB_OVERLAPPED overlappedData;
                /// <summary>
                /// Unmanaged copy handed to WinUSB; overlappedData is the managed template copied
                /// into it on every Submit.
                /// </summary>
                private IntPtr currentOverlapped;
                private Int32 blockId;
                private bool disposed = false;

                internal Block(Int32 size)
                {
                    blockId = Interlocked.Increment(ref blockIdCounter);
                    bufferSize = (UInt32)size;
                    buffer = Marshal.AllocHGlobal(size);

                    completeEvent = new ManualResetEvent(false);
                    currentOverlapped = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINUSB_OVERLAPPED)));
                    // The raw event handle is stored without taking a reference, so it stays
                    // usable only while completeEvent is open.
                    overlappedData.EventHandle = completeEvent.SafeWaitHandle.DangerousGetHandle();
                    overlappedData.Internal = IntPtr.Zero;
                    overlappedData.InternalHigh = IntPtr.Zero;
                    overlappedData.Offset = 0;
                }

                /// <summary>
                /// Non-blocking test of the completion event.
                /// </summary>
                internal bool IsComplete
                {
                    get
                    {
                        return completeEvent.WaitOne(0, false);
                    }
                }

                /// <summary>
                /// Resets the event and rewrites the OVERLAPPED before posting the block's buffer
                /// to the pipe. Returns true only when the read is pending, error 997. If the read
                /// completes at once, the event is set so the block reads as complete and false is
                /// returned; any other error is logged, false is returned and the event stays
                /// reset. A pipe whose handle was zeroed by Abort or Dispose gets no submission.
                /// </summary>
                internal bool Submit(AsyncReadWinUsbPipe pipe)
                {
                    completeEvent.Reset();
                    overlappedData.Offset = 0;

                    Marshal.StructureToPtr(overlappedData, currentOverlapped, true);

                    if (pipe.interfaceHandle == IntPtr.Zero)
                        return false;

                    if (pipe.SubmitBuffer(buffer, bufferSize, currentOverlapped))
                    {
                        Debug.WriteLine(String.Format("A posted buffer returned immediately."));

                        if (!completeEvent.WaitOne(0) || pipe.GetBytesRead(currentOverlapped) == 0)
                        {
                            Debug.WriteLine(String.Format("A buffer was posted but the event was not set."));
                        }
                        completeEvent.Set();
                        return false;
                    }
                    else
                    {
                        int err = Marshal.GetLastWin32Error();

                        // Pending
                        if (err == 997)
                        {
                            return true;
                        }

                        Win32Exception x = new Win32Exception(err);

                        Debug.WriteLine(x.Message);
                        return false;
                    }
                }

                internal EventWaitHandle CompleteEvent
                {
                    get
                    {
                        return completeEvent;
                    }
                }

                /// <summary>
                /// Asks WinUSB for the byte count without waiting, copies that many bytes from the
                /// unmanaged buffer, and resubmits the block before returning, so it is posted
                /// again whether or not data came back. Returns null when the count is 0, which
                /// covers both an empty transfer and a failed result query.
                /// </summary>
                internal Byte[] GetData(AsyncReadWinUsbPipe pipe)
                {
                    UInt32 length = pipe.GetBytesRead(currentOverlapped);

                    if (length != 0)
                    {
                        Byte[] data = new Byte[length];
                        Marshal.Copy(buffer, data, 0, (int)length);

                        Submit(pipe);
                        return data;
                    }

                    Debug.WriteLine(String.Format("GetBytesRead returned 0: ID {0} :Error  {1}", blockId, new Win32Exception().Message));

                    Submit(pipe);

                    return null;
                }

                /// <summary>
                /// Size of the unmanaged buffer posted per read.
                /// </summary>
                internal UInt32 DataLength { get { return bufferSize; } }
                internal Int32 BlockID { get { return blockId; } }

                /// <summary>
                /// Frees the unmanaged memory only; the event is left to its own finalizer.
                /// </summary>
                ~Block()
                {
                    Debug.WriteLine("DriverBlock Disposed: {0}", bufferSize);
                    Dispose(false);
                }

                public void Dispose()
                {
                    GC.SuppressFinalize(this);
                    Dispose(true);
                }

                /// <summary>
                /// The disposed flag keeps the memory from being freed twice when Dispose is called
                /// more than once.
                /// </summary>
                private void Dispose(bool disposing)
                {
                    if (!disposed)
                    {
                        disposed = true;
                        Marshal.FreeHGlobal(buffer);
                        Marshal.FreeHGlobal(currentOverlapped);
                        if (disposing)
                            completeEvent.Close();
                    }
                }
            }

            /// <summary>
            /// Ring passed in by the caller; the pipe submits and resubmits the blocks but never
            /// disposes them.
            /// </summary>
            private Block[] blocks;
            /// <summary>
            /// Index of the oldest outstanding block, the only one ReadNext looks at.
            /// </summary>
            private Int32 nextBlock;

            #endregion

            /// <summary>
            /// Copy of the endpoint address used by Abort and Reset.
            /// </summary>
            private Byte pipeId;

            /// <summary>
            /// The device's controlSyncRoot, so pipe calls never overlap with control transfers on
            /// the same device.
            /// </summary>
            private Object syncRoot = null;

            /// <summary>
            /// Every block is posted before the constructor returns, so reads are in flight from
            /// then on.
            /// </summary>
            internal AsyncReadWinUsbPipe(WinUsbDevice device, IntPtr interfaceHandle, Byte alternateSetting, Byte pipeIndex, PipeType pipeType, PipePolicy policies, UInt32 timeout, Block[] blocks)
                : base(device, interfaceHandle, alternateSetting, pipeIndex, pipeType, policies, timeout)
            {
                syncRoot = device.controlSyncRoot;
                this.blocks = blocks;
                nextBlock = 0;
                Debug.WriteLine(String.Format("Pipe Info: MaxPacketSize: {0}: Interval: {1} ID:{2:x}  Alt: {3}", pipeInfo.MaximumPacketSize, pipeInfo.Interval, pipeInfo.PipeId, alternateSetting));

                for (int i = 0; i < blocks.Length; i++)
                {
                    this.blocks[i].Submit(this);
                    // Debug-only check: with RawIO, a block size that is not a multiple of
                    // MaximumPacketSize is logged, such as 1000 bytes with 512-byte packets.
                    Debug.WriteLineIf((policies & WinUsbDevice.PipePolicy.RawIO) != 0 && this.blocks[i].DataLength % pipeInfo.MaximumPacketSize != 0, String.Format("Invalid Block size: {0}", this.blocks[i].DataLength));
                }

                pipeId = pipeInfo.PipeId;
            }

            /// <summary>
            /// Called through this type, Read always throws; data comes from ReadNext instead.
            /// </summary>
            internal new Byte[] Read(UInt32 bytesToRead)
            {
                throw new InvalidOperationException("Cannot use a synchronous read with an asychronous pipe.");
            }

            /// <summary>
            /// Three outcomes: an empty array when the next block has not finished, leaving
            /// nextBlock where it is; that block's data; or null when it finished with no bytes.
            /// Both of the last two advance nextBlock and wrap it, so with 4 blocks index 3 is
            /// followed by 0.
            /// </summary>
            internal Byte[] ReadNext()
            {
                if (blocks[nextBlock].IsComplete)
                {
                    Byte[] data = blocks[nextBlock].GetData(this);
                    nextBlock++;

                    if (nextBlock >= blocks.Length)
                        nextBlock = 0;
                    return data;
                }

                return new Byte[0];
            }

            /// <summary>
            /// Event of the block ReadNext will look at next; a caller can wait on it and then call
            /// ReadNext. It changes after every completed ReadNext, so it has to be fetched again
            /// each time.
            /// </summary>
            internal EventWaitHandle NextBlockEvent
            {
                get
                {
                    return blocks[nextBlock].CompleteEvent;
                }
            }


            /// <summary>
            /// Non-waiting query; returns 0 whenever WinUSB reports failure, including a read that
            /// has not finished yet.
            /// </summary>
            private UInt32 GetBytesRead(IntPtr overlappedArg)
            {
                lock (syncRoot)
                {
                    UInt32 transferred;
                    
                    if(!WinUsb_GetOverlappedResult(interfaceHandle, overlappedArg, out transferred, 0))
                        return 0;

                    return transferred;
                }
            }

            /// <summary>
            /// Posts an overlapped read with no length pointer; the byte count is taken later from
            /// the OVERLAPPED through GetBytesRead.
            /// </summary>
            private bool SubmitBuffer(IntPtr targetBuffer, UInt32 targetBufferSize, IntPtr overlappedStructure)
            {
                lock (syncRoot)
                {
                    return WinUsb_ReadPipe(interfaceHandle, pipeInfo.PipeId, targetBuffer, targetBufferSize, IntPtr.Zero, overlappedStructure);
                }
            }



            /// <summary>
            /// Cancels pending reads on the pipe and zeroes the handle, so later Submit calls
            /// return false without posting; calling it again only zeroes the handle once more.
            /// </summary>
            internal void Abort()
            {
                lock (syncRoot)
                {
                    if (interfaceHandle != IntPtr.Zero)
                        WinUsb_AbortPipe(interfaceHandle, pipeId);
                    interfaceHandle = IntPtr.Zero;
                }
            }
            /// <summary>
            /// Resets the pipe through WinUSB under the shared lock; blocks are not resubmitted
            /// here.
            /// </summary>
            internal void Reset()
            {
                lock (syncRoot)
                {
                    WinUsb_ResetPipe(interfaceHandle, pipeId);
                }
            }

            #region IDisposable Members

            ~AsyncReadWinUsbPipe()
            {
                Dispose(false);
            }

            public void Dispose()
            {
                GC.SuppressFinalize(this);
                Dispose(true);
            }

            /// <summary>
            /// Only clears the handle so further Submit calls post nothing; pending reads are
            /// cancelled by Abort, and the blocks stay with their owner.
            /// </summary>
            protected void Dispose(bool disposing)
            {
                if (disposing)
                {
                    lock (syncRoot)
                    {
                        interfaceHandle = IntPtr.Zero;
                    }
                }
                else
                {
                    interfaceHandle = IntPtr.Zero;
                }
            }
            #endregion
        }

        #region ServiceThread

        // Processes overlapped reads.
        protected virtual WaitHandle ServiceWaitHandle { get { return null; } }

        /// <summary>
        /// Called on the shared service thread each time this device's handle is the one WaitAny
        /// returns; it runs on that thread, so a slow override delays every other registered
        /// device.
        /// </summary>
        protected virtual void OnServiceDriver()
        {
        }

        /// <summary>
        /// Registers a device with the process-wide manager, creating the manager on first use; the
        /// manager starts its thread when it gets its first device, and adding a device twice
        /// changes nothing.
        /// </summary>
        protected static void AddToServiceThread(WinUsbDevice driver)
        {
            lock (serviceThreadSyncRoot)
            {
                if (serviceThreadManager == null)
                    serviceThreadManager = new DriverServiceManager();

                serviceThreadManager.Add(driver);
            }
        }

        /// <summary>
        /// Unregisters a device; returns at once when no manager exists, so Dispose can call it for
        /// a device that was never added.
        /// </summary>
        protected static void RemoveFromServiceThread(WinUsbDevice driver)
        {
            lock (serviceThreadSyncRoot)
            {
                if (serviceThreadManager == null)
                    return;

                // A false result means this manager has quit. Dropping it lets the next
                // AddToServiceThread create a new manager with a fresh thread.
                if (!serviceThreadManager.Remove(driver))
                    serviceThreadManager = null;
            }
        }

        /// <summary>
        /// Owns the service thread and the list of devices it watches. Add and Remove change the
        /// list under its lock and set driverListChangedEvent so the thread rebuilds its wait set;
        /// once the last device is removed, quit is set, the thread is stopped, and Add refuses
        /// further devices.
        /// </summary>
        class DriverServiceManager
        {
            List<WinUsbDevice> drivers = new List<WinUsbDevice>();
            /// <summary>
            /// Always handle 0 of the wait set; signalling it wakes the thread to pick up list
            /// changes or quit.
            /// </summary>
            AutoResetEvent driverListChangedEvent = new AutoResetEvent(false);

            Thread serviceThreadHandle = null;
            /// <summary>
            /// Background thread, so it does not keep the process alive, at above-normal priority;
            /// quit is cleared before it starts.
            /// </summary>
            Thread Start()
            {
                Thread thread = new Thread(new ParameterizedThreadStart(ServiceThread));
                thread.IsBackground = true;
                thread.Priority = ThreadPriority.AboveNormal;
                thread.Name = "WinUsb Sampling Thread";
                quit = false;
                thread.Start();

                return thread;
            }

            /// <summary>
            /// Sets quit and wakes the thread, then waits up to 500 ms for it to leave its loop
            /// before aborting it.
            /// </summary>
            void Stop(Thread thread)
            {
                if (thread == null || !thread.IsAlive)
                    return;

                quit = true;

                driverListChangedEvent.Set();

                if (!thread.Join(500))
                {
                    if (thread.IsAlive)
                        thread.Abort();
                }
            }

            /// <summary>
            /// Read by the loop without a lock; written by Start, Stop and Remove.
            /// </summary>
            bool quit;

            /// <summary>
            /// Each pass rebuilds the wait set from the current list: the list-changed event at
            /// index 0, then the handle of each device that offers one, with driversLocal kept in
            /// step so WaitAny index i maps to driversLocal[i - 1]. With devices A, which has a
            /// handle, and B, which returns null, the set is the event and A, and index 1 calls
            /// A.OnServiceDriver. The 30 ms timeout also re-checks quit regularly; an exception
            /// from any device ends the thread after logging.
            /// </summary>
            void ServiceThread(Object arg)
            {
                Debug.WriteLine("WinUsbService Thread Started...");

                try
                {
                    while (!quit)
                    {
                        List<WaitHandle> handles = new List<WaitHandle>();
                        List<WinUsbDevice> driversLocal = new List<WinUsbDevice>();

                        lock (drivers)
                        {

                            handles.Add(driverListChangedEvent);
                            foreach (WinUsbDevice device in drivers)
                            {
                                WaitHandle waitHandle = device.ServiceWaitHandle;

                                if (waitHandle == null)
                                    continue;

                                handles.Add(waitHandle);
                                driversLocal.Add(device);
                            }
                        }

                        int index = WaitHandle.WaitAny(handles.ToArray(), 30);

                        if (index == WaitHandle.WaitTimeout)
                        {
                            continue;
                        }

                        // Index 0 is the list-changed event; it only makes the loop rebuild the
                        // wait set.
                        if (index > 0)
                        {
                            driversLocal[index - 1].OnServiceDriver();
                        }
                    }

                }
                catch (Exception x)
                {
                    Debug.WriteLine("WinUsbService Thread Exception!\n" + x.ToString());
                }
                finally
                {
                    Debug.WriteLine("WinUsbService Thread Exited");
                }
            }

            /// <summary>
            /// Returns false only after the manager has quit; a device already in the list returns
            /// true without change.
            /// </summary>
            public bool Add(WinUsbDevice driver)
            {
                lock (drivers)
                {
                    if (quit)
                        return false;

                    if (drivers.Contains(driver))
                        return true;

                    drivers.Add(driver);
                    driverListChangedEvent.Set();

                    if (serviceThreadHandle == null)
                    {
                        serviceThreadHandle = Start();
                    }
                }

                return true;
            }
            /// <summary>
            /// Returns false once the list is empty and the manager has quit, which tells
            /// RemoveFromServiceThread to discard it; a device not in the list changes nothing. The
            /// thread is stopped outside the lock because the loop locks drivers on every pass, and
            /// joining while holding that lock could hold up the thread being joined.
            /// </summary>
            public bool Remove(WinUsbDevice driver)
            {
                Thread threadToStop = null;
                lock (drivers)
                {
                    if (!drivers.Contains(driver))
                        return !quit;

                    drivers.Remove(driver);
                    quit = drivers.Count == 0;
                    driverListChangedEvent.Set();
                    if (quit)
                    {
                        threadToStop = serviceThreadHandle;
                        serviceThreadHandle = null;
                    }
                }

                if (threadToStop != null)
                {
                    Stop(threadToStop);
                }

                return !quit;
            }
        }
        #endregion
        #endregion

    }
}
