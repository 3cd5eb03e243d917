/*
 * Parses the target information descriptor, type 17: a length byte, the type byte, a 16-bit
 * transfer block size, a block count and that many six-byte TargetBlock entries. Each TargetBlock
 * reads its page range and address range from its own slot, and the outer constructor advances
 * offset by six between entries. Only the type byte is validated; the length is stored as read.
 */
using System;

namespace Melvilor.Station.Driver.BootLoaderV2
{
    public class TargetInformationDescriptor
    {
        public const byte DescriptorType = 17;

        private byte length;
        private ushort transferBlockSize;
        private TargetBlock[] flash;

        public class TargetBlock
        {
            #region Data Members

            private byte startPage;  
            private byte endPage;    
            
            private ushort startAddress;
            private ushort endAddress;
            
            #endregion

            /// <summary>
            /// Entry layout is start page, end page, then start and end address as 16-bit values at
            /// +2 and +4. The buffer must hold all six bytes.
            /// </summary>
            public TargetBlock(byte[] source, int offset)
            {
                startPage = source[offset];
                endPage = source[offset + 1];

                startAddress = BitConverter.ToUInt16(source, offset + 2);
                endAddress = BitConverter.ToUInt16(source, offset + 4);
            }

            #region Public Accessors

            public byte StartPage
            {
                get { return startPage; }
            }

            public byte EndPage
            {
                get { return endPage; }
            }

            public ushort StartAddress
            {
                get { return startAddress; }
            }

            public ushort EndAddress
            {
                get { return endAddress; }
            }

            #endregion
        }


        public TargetInformationDescriptor(byte[] source, int offset)
        {
            length = source[offset];
            offset++;
            if (source[offset] != DescriptorType)
                throw new ArgumentException("Invalid data used to construct TargetInformationDescriptor.");
            offset++;
            transferBlockSize = BitConverter.ToUInt16(source, offset);
            offset+=2;

            // A count of 0 gives an empty Flash array. Entries start five bytes after the
            // descriptor start, so a count of 2 reads entries at +5 and +11 and consumes 17 bytes.
            // A short buffer makes the indexing or BitConverter throw.
            byte blocks = source[offset];
            offset++;

            flash = new TargetBlock[blocks];
            for (int i = 0; i < flash.Length; ++i)
            {
                flash[i] = new TargetBlock(source, offset);
                offset += 6;
            }

        }

        #region Public Accessors

        public byte Length
        {
            get { return length; }
        }

        public ushort TransferBlockSize
        {
            get { return transferBlockSize; }
        }

        /// <summary>
        /// Returns the stored array itself, so changes to its slots are seen by every holder of
        /// this descriptor.
        /// </summary>
        public TargetBlock[] Flash
        {
            get { return flash; }
        }

        #endregion
    }
}
