/*
 * Declares what a device-specific bootloader must provide: serial number access, hardware and
 * firmware information, and writing an image through Begin, Write, WriteVectors and End. Nested
 * Block values describe a memory region as a page range plus an address window. Range values are
 * the flat addresses that a Block expands to, one per page. The device type given to the
 * constructor is kept and exposed read-only.
 */
using System;
using System.Collections.Generic;

namespace Melvilor.Station.Driver
{
	public abstract class BootLoaderInterface : IDisposable
	{
		WindowsDevice.DeviceType deviceType;

		public class Range
		{
			uint startAddress;
			uint endAddress;
			public Range(uint start, uint end)
			{
				startAddress = start;
				endAddress = end;
			}
			public uint StartAddress { get { return startAddress; } }
			public uint EndAddress { get { return endAddress; } }
		};

		public class Block
		{
			uint startPage, endPage;
			uint startAddress, endAddress;
			
			public Block(uint startPage, uint endPage, uint startAddress, uint endAddress)
			{
				this.startPage = startPage;
				this.startAddress = startAddress;
				this.endAddress = endAddress;
				this.endPage = endPage;
			}

			public uint StartPage { get { return startPage; } }
			public uint EndPage { get { return endPage; } }
			public uint StartAddress { get { return startAddress; } }
			public uint EndAddress { get { return endAddress; } }

			// enumerates over the flash blocks portions that map to HCS12 addresses as opposed to non-HCS12 addresses
			public IEnumerable<Range> EnumerateHCS12AddressRanges()
			{
				// Yields one Range per page, including endPage; a block whose startPage is greater
				// than endPage yields nothing. Example: Block(0x3c, 0x3e, 0x8000, 0xbfff) yields
				// 0x3C8000–0x3CBFFF, 0x3D8000–0x3DBFFF and 0x3E8000–0x3EBFFF, while a page-0 block
				// yields its window unchanged.
				for (uint page = startPage; page <= endPage; ++page) {
					Range range = new BootLoaderInterface.Range(FormHCS12Address(page, startAddress), FormHCS12Address(page, endAddress));
					yield return range;
				}
			}

			public static uint FormHCS12Address(uint page, uint address)
			{
				// Shifts the page above bit 16 and adds the address, so page 0x3c with address
				// 0x8000 gives 0x3C8000. An address wider than 16 bits would carry into the page
				// bits.
				return (page << 16) + address;
			}
		}

		public WindowsDevice.DeviceType DeviceType { get { return deviceType; } }

		public abstract bool CanWriteSerialNumber { get;}
		public abstract void WriteSerialNumber(string serialNumber);
		public abstract string ReadSerialNumber();
		public abstract HardwareInformation GetHardwareInformation();
		public abstract FirmwareInformation GetFirmwareInformation();
		public abstract MCU Processor { get;}	
		public abstract uint FirmwareInformationAddress {get;}

		public abstract ushort TransferSize {get;}

		public abstract void Begin();
		public abstract void Write(uint address, byte[] data);
		public abstract void WriteVectors(uint address, byte[] data);
		public abstract void End(byte[] firmwareInformationData);

		public abstract Block[] Flash { get; }

		protected abstract void Dispose(bool disposing);

		public void Dispose()
		{
			Dispose(true);
		}

		protected BootLoaderInterface(WindowsDevice.DeviceType deviceType)
		{
			this.deviceType = deviceType;
		}
	}
}
