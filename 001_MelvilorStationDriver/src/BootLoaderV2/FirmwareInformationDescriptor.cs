/*
 * Reads and writes the 18-byte firmware information descriptor of the version 2 boot loader,
 * descriptor type 16. The constructor checks the length and type bytes, then decodes the version,
 * flash date, reset and vector addresses, and the compatible product ID and version, passing the
 * BCD words through HardwareInformation. ToArray writes the same fields in the same order and
 * rechecks the total length. IsInvalid checks only the first two bytes of a raw buffer.
 */
using System;
using System.IO;

namespace Melvilor.Station.Driver.BootLoaderV2
{
    public class FirmwareInformationDescriptor
    {

        public const uint Address = 0xEE00; // 0xEE00 == 60928

        public const byte DescriptorType = 16;
        /// <summary>
        /// Two header bytes plus version, year, month, day, reset address, vector start, vector
        /// end, product ID and product version: 1+1+2+2+1+1+2+2+2+2+2 = 18.
        /// </summary>
        public const int Size = 0x08 + 0x0A;

        #region Data Members

        Version firmwareVersion;
        DateTime flashDate;

        uint resetAddress;
        uint vectorStartAddress;
        uint vectorEndAddress;

        HardwareInformation hardwareInfo;

        #endregion

        public FirmwareInformationDescriptor(byte[] data, int offset)
        {
            // A leading 0xFF is accepted rather than rejected: the version becomes null and the
            // date MinValue. hardwareInfo stays null and the vector addresses stay 0, so ToArray
            // on such an instance fails at hardwareInfo.ProductId.
            if (data[offset] == 0xFF)
            {

                firmwareVersion = null;
                flashDate = DateTime.MinValue;
                resetAddress = 0xFFFFFFF;
                return;
            }

            if (data[offset] != FirmwareInformationDescriptor.Size)
                throw new Exception("Invalid length for FirmwareInformationDescriptor.");

            // Error Checking
            offset++;
            if (data[offset++] != DescriptorType)
                throw new Exception("Invalid Descriptor Type for FirmwareInformationDescriptor.");

            // Firmware Version
            firmwareVersion = HardwareInformation.GetHardwareVersion(BitConverter.ToUInt16(data, offset));
            offset += 2;

            // Flash Date
            ushort year = BitConverter.ToUInt16(data, offset);
            offset += 2;
            byte month = data[offset++];
            byte day = data[offset++];
            try
            {
                // The range check filters most garbage. Dates it lets through that don't exist,
                // such as 2023-02-30, make the constructor throw, and the catch maps them to
                // MinValue.
                if (year >= 2000 && year <= 3000 && month >= 1 && month <= 12 && day >= 1 && day <= 31)
                    flashDate = new DateTime(year, month, day);
                else
                    flashDate = DateTime.MinValue;
            }
            catch
            {
                flashDate = DateTime.MinValue;
            }

            // Reset Address
            resetAddress = BitConverter.ToUInt16(data, offset);
            offset += 2;

            // Vector Start
            vectorStartAddress = BitConverter.ToUInt16(data, offset);
            offset += 2;

            // Vector End
            vectorEndAddress = BitConverter.ToUInt16(data, offset);
            offset += 2;

            // Compatible Hardware
            // Product ID
            ushort prodID = BitConverter.ToUInt16(data, offset);
            offset += 2;

            // Product Version
            ushort prodVer = BitConverter.ToUInt16(data, offset);
            offset += 2;

            hardwareInfo = new HardwareInformation(prodID, HardwareInformation.GetHardwareVersion(prodVer));
        }

        public byte[] ToArray()
        {

            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {

                    // Descriptor 
                    bw.Write((byte)FirmwareInformationDescriptor.Size);
                    bw.Write(DescriptorType);

                    // Firmware Version
                    bw.Write(HardwareInformation.GetBcdVersion(firmwareVersion));

                    // Flash Date
                    bw.Write((ushort)flashDate.Year);
                    bw.Write((byte)flashDate.Month);
                    bw.Write((byte)flashDate.Day);

                    // Reset Address
                    bw.Write((ushort)resetAddress);

                    // Start Vector 
                    bw.Write((ushort)vectorStartAddress);

                    // End Vector
                    bw.Write((ushort)vectorEndAddress);

                    bw.Write(hardwareInfo.ProductId);
                    bw.Write(HardwareInformation.GetBcdVersion(hardwareInfo.Version));

                    byte[] ret = ms.ToArray();
                    // Guards the 18-byte layout: if the written width of any field changed, the
                    // output is rejected here instead of being returned.
                    if (ret.Length != FirmwareInformationDescriptor.Size)
                        throw new Exception("Invalid Size for FirmwareInformationDescriptor.");

                    return ms.ToArray();
                }
            }


        }

        #region Public Accessors

        public Version Version
        {
            get { return firmwareVersion; }
        }

        public DateTime FlashDate
        {
            get { return flashDate; }
            set { flashDate = value; }
        }

        public uint ResetAddress
        {
            get { return resetAddress; }
        }

        public HardwareInformation CompatibleHardware
        {
            get { return hardwareInfo; }
        }

        public uint VectorStart { get { return vectorStartAddress; } }
        public uint VectorEnd { get { return vectorEndAddress; } }

        #endregion

        /// <summary>
        /// Looks only at data[0] and data[1]. An erased block whose first byte is 0xFF counts as
        /// invalid here, even though the constructor accepts it.
        /// </summary>
        public static bool IsInvalid(byte[] data)
        {
            if (data[0] != FirmwareInformationDescriptor.Size || data[1] != FirmwareInformationDescriptor.DescriptorType)
                return true;

            return false;
        }
    }
}
