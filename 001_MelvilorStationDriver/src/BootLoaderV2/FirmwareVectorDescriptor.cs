/*
 * Builds the bytes of a vector descriptor, type 18, from an address and raw vector data; the class
 * only serialises and has no parsing constructor.
 */
using System;
using System.IO;

namespace Melvilor.Station.Driver.BootLoaderV2
{
    public class FirmwareVectorDescriptor
    {

        public const byte DescriptorType = 18;

        #region Data Members

        uint vectorOffset;
        byte[] vectorData;

        #endregion

        public FirmwareVectorDescriptor(uint address, byte[] vectorData)
        {
            vectorOffset = address;
            this.vectorData = vectorData;
        }


        public byte[] ToArray()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(ms))
                {

                    // Length
                    bw.Write((byte)4);

                    // Descriptor Type
                    bw.Write((byte)18);

                    // Vector Offset
                    bw.Write((byte)(vectorOffset & 0xFF));
                    // The header is length 4, type 18, the low byte of the address and the word
                    // count, followed by the raw data. Example: address 0x1234 with six bytes
                    // gives 04 12 34 03 followed by those six bytes. An odd trailing byte is
                    // written but not counted.
                    bw.Write((byte)(vectorData.Length/2));

                    // Vector Data
                    bw.Write(vectorData);

                    return ms.ToArray();
                }
            }
        }

    }
}
