/*
 * Holds a contiguous byte block at a 32-bit address, read from or written as Motorola S-record
 * lines. Each instance takes a creation order from a static counter, and CompareTo sorts by
 * address and then by that order. The range, align and fracture methods return new records and
 * leave this instance's fields unchanged. CreateSRecord checks line length and checksum; ToString
 * writes S1, S2 or S3 lines of at most 32 data bytes; MakeS5Record writes the count line.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace WFlash
{
	class SRecord : IComparable<SRecord>
	{
		public enum RecordType { S1, S2, S3 };

		uint address;
		byte[] data;
		/// <summary>
		/// Tie-breaker when two records share an address. The static counter gives each new record
		/// a higher value than the one before.
		/// </summary>
		int order;
		static int creationOrder;

		public SRecord(uint address, byte[] data)
		{
			order = creationOrder++;
			this.address = address;
			this.data = data;
		}

		/// <summary>
		/// The result starts at s1.Address and keeps s1's order. s2's address is ignored, so its
		/// bytes are placed right after s1's.
		/// </summary>
		public SRecord(SRecord s1, SRecord s2)
		{
			order = s1.order;
			address = s1.address;
			data = new byte[s1.Data.Length + s2.Data.Length];
			Array.Copy(s1.Data, data, s1.Data.Length);
			Array.Copy(s2.Data, 0, Data, s1.Data.Length, s2.Data.Length);
		}

		public uint Address { get { return address; } }
		public uint NextAddress { get { return (uint)(address + data.Length); } }
		public byte[] Data { get { return data; } }
		public int Order { get { return order; } }

		/// <summary>
		/// The end address is inclusive. A record at 0x100 with 16 bytes (NextAddress 0x110)
		/// overlaps 0x10F..0x200 but not 0x110..0x200.
		/// </summary>
		public bool IsInRange(uint startaddress, uint endaddress)
		{
			if (address > endaddress)
				return false;
			if (NextAddress <= startaddress)
				return false;
			return true;
		}

		/// <summary>
		/// True only when the record covers every byte from startaddress through the inclusive
		/// endaddress.
		/// </summary>
		public bool ContainsRange(uint startaddress, uint endaddress)
		{
			if (address <= startaddress && NextAddress > endaddress)
				return true;
			return false;
		}

		/// <summary>
		/// Returns the overlapping bytes as a new record, with a new order, or null if there is no
		/// overlap. A record at 0x100 with 0x20 bytes, cut with 0x110..0x1FF, yields 16 bytes at
		/// 0x110 taken from offset 0x10.
		/// </summary>
		public SRecord ExtractRange(uint startAddress, uint endAddress)
		{
			if (!IsInRange(startAddress, endAddress))
				return null;
			// Converts the inclusive end to an exclusive one so the later length and comparisons
			// work on half-open ranges.
			endAddress++;
			if (address > startAddress)
				startAddress = address;
			if (NextAddress < endAddress)
				endAddress = NextAddress;
			byte[] newData = new byte[endAddress - startAddress];
			Array.Copy(data, (long)startAddress - (long)address, newData, 0, newData.Length);

			return new SRecord(startAddress, newData);
		}

		/// <summary>
		/// Returns zero, one or two leftover pieces after cutting out the inclusive range. A record
		/// at 0x100 with 0x20 bytes, with 0x108..0x10F removed, leaves 8 bytes at 0x100 and 0x10
		/// bytes at 0x110.
		/// </summary>
		public SRecord[] RemoveRange(uint startAddress, uint endAddress)
		{
			if (!IsInRange(startAddress, endAddress))
				return new SRecord[] { this };
			endAddress++;
			SRecord srecord1 = null;
			SRecord srecord2 = null;
			if (startAddress > address)
			{
				byte[] d1 = new byte[startAddress - address];
				Array.Copy(data, d1, d1.Length);
				srecord1 = new SRecord(address, d1);
			}
			if (endAddress < NextAddress)
			{
				byte[] d2 = new byte[NextAddress - endAddress];
				Array.Copy(data, (long)endAddress - (long)address, d2, 0, d2.Length);
				srecord2 = new SRecord(endAddress, d2);
			}
			if (srecord1 == null && srecord2 == null)
				return new SRecord[] { };
			if (srecord1 != null && srecord2 != null)
				return new SRecord[] { srecord1, srecord2 };
			if (srecord1 != null)
				return new SRecord[] { srecord1 };
			return new SRecord[] { srecord2 };
		}

		/// <summary>
		/// Splits at most once, at the first 0x200 boundary above the address. A record at 0x1F0
		/// with 0x20 bytes becomes 0x10 bytes at 0x1F0 and 0x10 bytes at 0x200; a tail longer than
		/// 0x200 still crosses later boundaries.
		/// </summary>
		public SRecord[] Align()
		{
			if ((address & 0x1ff) == 0)
				return new SRecord[] { this };
			uint boundaryAddress = (address & 0xFFFFFE00) + 0x200;
			if (boundaryAddress >= NextAddress)
				return new SRecord[] { this };
			else
			{
				byte[] tdata = new byte[boundaryAddress - address];
				Array.Copy(data, tdata, tdata.Length);
				SRecord srecord1 = new SRecord(address, tdata);
				tdata = new byte[NextAddress - boundaryAddress];
				Array.Copy(data, (long)boundaryAddress - (long)address, tdata, 0, tdata.Length);
				SRecord srecord2 = new SRecord(boundaryAddress, tdata);
				return new SRecord[] { srecord1, srecord2 };
			}
		}

		/// <summary>
		/// Cuts the data into pieces of maximumBlockSize bytes, the last piece possibly shorter.
		/// Empty data gives an empty array.
		/// </summary>
		public SRecord[] Fracture(int maximumBlockSize)
		{
			List<SRecord> records = new List<SRecord>();

			for (int start = 0; start < data.Length; start += maximumBlockSize)
			{
				int blocksize = maximumBlockSize;
				if (start + blocksize > data.Length)
					blocksize = data.Length - start;

				byte[] newData = new byte[blocksize];

				Array.Copy(data, start, newData, 0, blocksize);

				records.Add(new SRecord((uint)(address + start), newData));
			}

			return records.ToArray();
		}

		/// <summary>
		/// Each line's count is the number of data bytes plus address bytes plus 1 for the
		/// checksum. The checksum is the complement of the low byte of the sum of the count,
		/// address and data bytes. For address 0x1234 and data 0x56: count 4, sum 0xA0, giving the
		/// line "S1041234565F".
		/// </summary>
		public string ToString(RecordType rtype)
		{
			StringBuilder result = new StringBuilder();

			switch (rtype)
			{
				case RecordType.S1:
					// S1 has 16-bit addresses, so the whole block must end at or below 0x10000.
					if (address > 0xFFFF || address + data.Length > 0x10000)
						throw new FormatException("S Record cannot be represented as an S1 record.");
					foreach (SRecord srecord in Fracture(32))
					{
						byte count = (byte)(srecord.data.Length + 2 + 1);
						result.AppendFormat("S1{0:X2}{1:X4}", count, (ushort)srecord.Address);
						byte checksum = count;
						// BitConverter returns bytes in machine order; on little-endian hosts
						// indexes 0 and 1 are the two low address bytes written above.
						byte[] addr = BitConverter.GetBytes(srecord.Address);
						checksum += addr[1];
						checksum += addr[0];
						foreach (byte b in srecord.data)
						{
							result.Append(b.ToString("X2"));
							checksum += b;
						}
						checksum = (byte)~checksum;
						result.AppendLine(checksum.ToString("X2"));
					}
					break;

				case RecordType.S2:
					if (address > 0xFFFFFF || address + data.Length > 0x1000000)
						throw new FormatException("S Record cannot be represented as an S2 record.");
					foreach (SRecord srecord in Fracture(32))
					{
						byte count = (byte)(srecord.data.Length + 3 + 1);
						result.AppendFormat("S2{0:X2}{1:X6}", count, srecord.Address);
						byte checksum = count;
						byte[] addr = BitConverter.GetBytes(srecord.Address);
						checksum += addr[2];
						checksum += addr[1];
						checksum += addr[0];
						foreach (byte b in srecord.data)
						{
							result.Append(b.ToString("X2"));
							checksum += b;
						}
						checksum = (byte)~checksum;
						result.AppendLine(checksum.ToString("X2"));
					}
					break;

				case RecordType.S3:
					// No range check is needed here because any uint address fits the eight hex
					// digits.
					foreach (SRecord srecord in Fracture(32))
					{
						byte count = (byte)(srecord.data.Length + 4 + 1);
						result.AppendFormat("S3{0:X2}{1:X8}", count, srecord.Address);
						byte checksum = count;
						byte[] addr = BitConverter.GetBytes(srecord.Address);
						checksum += addr[3];
						checksum += addr[2];
						checksum += addr[1];
						checksum += addr[0];
						foreach (byte b in srecord.data)
						{
							result.Append(b.ToString("X2"));
							checksum += b;
						}
						checksum = (byte)~checksum;
						result.AppendLine(checksum.ToString("X2"));
					}
					break;
			}

			return result.ToString();
		}

		/// <summary>
		/// Selects the address width from the type. Any other type returns null, and a line shorter
		/// than two characters throws from Substring.
		/// </summary>
		public static SRecord TryParse(string srecordLine)
		{
			switch (srecordLine.Substring(0, 2))
			{
				case "S1":
					return CreateSRecord(srecordLine, 4);

				case "S2":
					return CreateSRecord(srecordLine, 6);

				case "S3":
					return CreateSRecord(srecordLine, 8);

				default:
					return null;
			}
		}

		/// <summary>
		/// Writes count 03, a 16-bit record count and a checksum. For 10 records the bytes sum to 3
		/// + 10 = 13, whose complement is 0xF2, giving "S503000AF2".
		/// </summary>
		public static string MakeS5Record(int recordCount)
		{
			byte[] count = BitConverter.GetBytes(recordCount);
			byte checkSum = (byte)~(3 + count[0] + count[1]);

			return string.Format("S503{0:X4}{1:X2}", (ushort)recordCount, checkSum);
		}

		/// <summary>
		/// Characters that are not hex digits count as digit 0 instead of raising an error, so "1G"
		/// converts to 0x10.
		/// </summary>
		static uint HexConvert(string data)
		{
			uint value = 0;
			foreach (char c in data)
			{
				uint digit = 0;
				if (char.IsDigit(c))
					digit = ((uint)c) - '0';
				else
				{
					char uc = char.ToUpper(c);
					if (uc >= 'A' && uc <= 'F')
						digit = ((uint)uc) - 'A' + 10;
				}
				value = value * 16 + digit;
			}
			return value;
		}

		/// <summary>
		/// The count field counts the bytes after itself, so a valid line is 4 + 2 × size
		/// characters long; "S1041234565F" has size 4 and length 12. The data length is size minus
		/// the checksum byte minus the address bytes.
		/// </summary>
		static SRecord CreateSRecord(string line, int addressLength)
		{
			uint size = HexConvert(line.Substring(2, 2));
			if ((size * 2 + 4) != line.Length)
				throw new InvalidOperationException(string.Format("Invalid line length in S record."));
			uint address = HexConvert(line.Substring(4, addressLength));
			uint givenChecksum = HexConvert(line.Substring(line.Length - 2, 2));
			byte[] data = new byte[size - 1 - (addressLength / 2)];
			string dataString = line.Substring(4 + addressLength, data.Length * 2);
			uint calculatedChecksum = HexConvert(line.Substring(2, 2));
			for (int pos = 4; pos < (4 + addressLength); pos += 2)
				calculatedChecksum += HexConvert(line.Substring(pos, 2));
			for (int pos = 0; pos < data.Length; pos++)
			{
				data[pos] = (byte)HexConvert(dataString.Substring(pos * 2, 2));
				calculatedChecksum += data[pos];
			}
			// Only the low 8 bits of the complemented sum are compared with the checksum given in
			// the line.
			calculatedChecksum = (~calculatedChecksum) & 0xff;
			if (calculatedChecksum != givenChecksum)
				throw new InvalidOperationException(string.Format("Checksum error in S record."));

			return new SRecord(address, data);
		}

		/// <summary>
		/// Orders by address, and for equal addresses by creation order, so a sort keeps records
		/// that share an address in the order they were created.
		/// </summary>
		public int CompareTo(SRecord other)
		{
			if (address < other.Address)
				return -1;
			else if (address > other.address)
				return 1;
			else if (order < other.order)
				return -1;
			else if (order > other.order)
				return 1;
			return 0;
		}
	}
}
