/*
 * Identifies hardware by product id, version and optional part number. It can be built from raw
 * bytes, a little-endian-or-native product id followed by a nibble-packed version, or from
 * explicit values. Equals and GetHashCode treat a null version as matching any version. Static
 * helpers pack a Version into four nibbles and unpack it again.
 */
using System;
namespace Melvilor.Station.Driver
{
	public class HardwareInformation
	{
		ushort productId;
		Version hardwareVersion;
		string partNumber;

		/// <summary>
		/// Reads 4 bytes from offset in machine byte order, the product id and then the packed
		/// version; the part number stays null.
		/// </summary>
		public HardwareInformation (byte[] data, int offset)
		{
			this.productId = BitConverter.ToUInt16 (data, offset);
			offset += 2;
			this.hardwareVersion = GetHardwareVersion (BitConverter.ToUInt16 (data, offset));
			this.partNumber = null;
		}

		public HardwareInformation (ushort productId, Version hardwareVersion)
			 : this (productId, hardwareVersion, null)
		{
		}

		public HardwareInformation (ushort productId, Version hardwareVersion, string description)
		{
			this.productId = productId;
			this.hardwareVersion = hardwareVersion;
			this.partNumber = description;
		}

		/// <summary>
		/// Product ids and part numbers must match, and string != compares text, so null matches
		/// only null. Versions are compared by value only when both sides have one.
		/// </summary>
		public override bool Equals (object obj)
		{
			HardwareInformation other = obj as HardwareInformation;
			if (other == null)
				return false;

			if (other.productId != this.productId)
				return false;

			if (other.hardwareVersion != null && this.hardwareVersion != null) {
				if (other.hardwareVersion != this.hardwareVersion)
					return false;
			}

			// If at this point the part numbers don't match, then for sure they're different.
			if (other.partNumber != this.partNumber)
				return false;

			// At this point there are no ways they're different.
			return true;
		}

		public override int GetHashCode ()
		{
			// The part number is added only when non-null. The version is left out, because a null
			// version equals any version.
			int hash = this.GetType ().GetHashCode () + this.productId.GetHashCode ();
			if (this.partNumber != null)
				hash += this.partNumber.GetHashCode ();
			return hash;
		}

		public ushort ProductId {
			get {
				return this.productId;
			}
		}

		public Version Version {
			get {
				return this.hardwareVersion;
			}
		}

		public string PartNumber {
			get {
				return this.partNumber;
			}
		}

		public static ushort GetBcdVersion (Version version)
		{
			ushort bcdDevice = (ushort)(Math.Max (version.Revision, 0) & 0xF);
			bcdDevice += (ushort)((Math.Max (version.Build, 0) & 0xF) << 4);
			bcdDevice += (ushort)((version.Minor & 0xF) << 8);
			bcdDevice += (ushort)((version.Major & 0xF) << 12);
			return bcdDevice;
		}

		public static Version GetHardwareVersion (ushort bcdDevice)
		{
			int versWord = (bcdDevice >> 12) & 0xF;
			int majorWord = (bcdDevice >> 8) & 0xF;
			int minorWord = (bcdDevice >> 4) & 0xF;
			int betaWord = bcdDevice & 0xF;
			return new Version (versWord, majorWord, minorWord, betaWord);
		}
	}
}
