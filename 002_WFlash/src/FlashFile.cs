/*
 * Loads a Motorola S-record firmware image into memory as a sorted list of contiguous address
 * blocks and answers queries about it. The constructor parses every S1 and S2 line and checks its
 * checksum, then sorts the records and merges touching ones, so every later lookup works on the
 * merged fileRecords list. Firmware information is found by trying each processor alias of an
 * address for a length-prefixed descriptor. The descriptor's second byte selects the BootLoaderV1
 * or BootLoaderV2 layout, which then drives the hardware, version, compatibility and vector-table
 * queries. Other methods cut the image into address ranges or fixed-size blocks for callers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

using Melvilor.Station.Driver;
using BootLoaderV1 = Melvilor.Station.Driver.BootLoaderV1;
using BootLoaderV2 = Melvilor.Station.Driver.BootLoaderV2;


namespace WFlash {

    internal class FlashFile {
        #region Data Members
        private string      flashFileName;
        /// <summary>
        /// Filled by ReadFromFile in the constructor, sorted and with adjacent records merged;
        /// every Extract method scans this list.
        /// </summary>
        private List<SRecord> fileRecords = new List<SRecord>();
        /// <summary>
        /// When the hardware's ProductId equals this value, IsCompatible matches the V1 image by
        /// part number instead of by product ID.
        /// </summary>
        public const ushort NoPid = 0xffff;
        #endregion

        #region Constructor
        public FlashFile(string filename) {
            flashFileName   = filename;
            ReadFromFile(filename);
        }
        #endregion

        #region Properties
        public string Filename {
            get { return flashFileName; }
        }
        #endregion

        #region Public Functions
        /// <summary>
        /// Returns null when no firmware descriptor is found at any alias, or when a non-V1
        /// descriptor fails BootLoaderV2 validation.
        /// </summary>
        public HardwareInformation GetHardwareInformation(MCU processor, uint firmwareInformationAddress) {
            byte[] dataBlock = GetFirmwareInformationData(processor, firmwareInformationAddress);
            if (dataBlock == null) return null;

            // A second byte of 3 or 4 selects the BootLoaderV1 layout, and any other value is
            // tried as BootLoaderV2. GetFirmwareInformation, IsCompatible and ExtractVectors
            // repeat the same test, so a change here must be made in all four.
            if (dataBlock[1] == 4 || dataBlock[1] == 3) {
                BootLoaderV1.FirmwareInformationDescriptor descriptor = new BootLoaderV1.FirmwareInformationDescriptor(dataBlock, 0);

                //  An EPP image will have the part number encoded in a descriptor.
                SRecord stringDescriptor = null;
                // Takes the first alias of 0xfe00 that holds a descriptor of length 2 or more. If
                // no alias has one, the result carries only the product ID and no part number.
                foreach (uint address in processor.EnumerateAliases(0xfe00)) {
                    stringDescriptor = ExtractDescriptor(address);
                    if (stringDescriptor != null)
                        break;
                }
                if (stringDescriptor != null) {
                    string partNumber = FromStringDescriptor(stringDescriptor.Data);
                    return new HardwareInformation(descriptor.ProductID, null, partNumber);
                } else
                    return new HardwareInformation(descriptor.ProductID, null);
            } else {
                if (!BootLoaderV2.FirmwareInformationDescriptor.IsInvalid(dataBlock)) {
                    BootLoaderV2.FirmwareInformationDescriptor descriptor = new BootLoaderV2.FirmwareInformationDescriptor(dataBlock, 0);
                    return descriptor.CompatibleHardware;
                }
            }

            return null;
        }

        /// <summary>
        /// V1 images report their StartAddress as the third value, while V2 images report
        /// ResetAddress in the same position.
        /// </summary>
        public FirmwareInformation GetFirmwareInformation(MCU processor, uint firmwareInformationAddress) {
            byte[] dataBlock = GetFirmwareInformationData(processor, firmwareInformationAddress);
            if (dataBlock == null) return null;

            if (dataBlock[1] == 4 || dataBlock[1] == 3) {
                BootLoaderV1.FirmwareInformationDescriptor descriptor = new BootLoaderV1.FirmwareInformationDescriptor(dataBlock, 0);
                return new FirmwareInformation(descriptor.FirmwareVersion, descriptor.FlashDate, descriptor.StartAddress);
            } else {
                if (!BootLoaderV2.FirmwareInformationDescriptor.IsInvalid(dataBlock)) {
                    BootLoaderV2.FirmwareInformationDescriptor descriptor = new BootLoaderV2.FirmwareInformationDescriptor(dataBlock, 0);

                    return new FirmwareInformation(descriptor.Version, descriptor.FlashDate, descriptor.ResetAddress);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns false when the descriptor is missing or invalid. A V2 image defers entirely to
        /// HardwareInformation.Equals against its CompatibleHardware.
        /// </summary>
        public bool IsCompatible(MCU processor, uint firmwareInformationAddress, HardwareInformation hardwareInfo) {
            byte[] dataBlock = GetFirmwareInformationData(processor, firmwareInformationAddress);
            if (dataBlock == null) return false;

            if (dataBlock[1] == 4 || dataBlock[1] == 3) {
                BootLoaderV1.FirmwareInformationDescriptor descriptor = new BootLoaderV1.FirmwareInformationDescriptor(dataBlock, 0);

                // In the V1 path a null part number fails the check before product IDs are
                // compared, even when those IDs would match.
                if (hardwareInfo.PartNumber == null) return false;

                // For hardware without a product ID, the part number decoded from the image's
                // string descriptor at an alias of 0xfe00 must equal the hardware's part number
                // exactly. A missing descriptor means no match.
                if (hardwareInfo.ProductId == NoPid) {
                    //  An EPP image will have the part number encoded in a descriptor.
                    SRecord stringDescriptor = null;
                    foreach (uint address in processor.EnumerateAliases(0xfe00)) {
                        stringDescriptor = ExtractDescriptor(address);
                        if (stringDescriptor != null)
                            break;
                    }
                    if (stringDescriptor != null) {
                        string partNumber = FromStringDescriptor(stringDescriptor.Data);
                        return hardwareInfo.PartNumber.Equals(partNumber);
                    } else
                        return false;
                }

                return descriptor.ProductID == hardwareInfo.ProductId;
            } else {
                if (!BootLoaderV2.FirmwareInformationDescriptor.IsInvalid(dataBlock)) {
                    BootLoaderV2.FirmwareInformationDescriptor descriptor = new BootLoaderV2.FirmwareInformationDescriptor(dataBlock, 0);
                    return hardwareInfo.Equals(descriptor.CompatibleHardware);
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the vector table range for the image's bootloader version and returns the first
        /// alias whose data in that range is not all 0xff.
        /// </summary>
        public SRecord ExtractVectors(MCU processor, uint firmwareInformationAddress) {
            SRecord dataBlock = null;

            byte[] descriptor = GetFirmwareInformationData(processor, firmwareInformationAddress);
            if (descriptor == null) return null;

            uint vectorStart, vectorEnd;
            if (descriptor[1] == 4 || descriptor[1] == 3) {
                vectorStart = 0xef00;
                vectorEnd = 0xefff;
            } else {
                if (!BootLoaderV2.FirmwareInformationDescriptor.IsInvalid(descriptor)) {
                    BootLoaderV2.FirmwareInformationDescriptor vectors = new BootLoaderV2.FirmwareInformationDescriptor(descriptor, 0);
                    vectorStart = vectors.VectorStart;
                    vectorEnd = vectors.VectorEnd;
                } else
                    return null;
            }

            // A V2 descriptor with its end below its start yields no vectors, which also keeps the
            // unsigned subtraction below from wrapping.
            if (vectorEnd < vectorStart)
                return null;

            // The range is inclusive, so the V1 case gives vectorSize 0xff, and ExtractSolidBlock
            // builds a 256-byte buffer from 0xef00 to 0xefff for each alias.
            uint vectorSize = vectorEnd - vectorStart;
            foreach (uint address in processor.EnumerateAliases(vectorStart)) {
                dataBlock = ExtractSolidBlock(address, address + vectorSize);
                if (dataBlock != null && dataBlock.Data.Length > 0)
                    return dataBlock;
            }

            return null;
        }

        /// <summary>
        /// Each alias is tried in the order EnumerateAliases yields them. The first descriptor
        /// whose length byte is between 12 and 30 is returned whole, length byte included.
        /// </summary>
        public byte[] GetFirmwareInformationData(MCU processor, uint firmwareInformationAddress) {
            foreach (uint address in processor.EnumerateAliases(firmwareInformationAddress)) {
                SRecord buildInformation = ExtractDescriptor(address, 12, 30);
                if (buildInformation != null) {
                    return buildInformation.Data;
                }
            }

            return null;
        }

        /// <summary>
        /// Skips the two header bytes and decodes the rest as UTF-16 little-endian. For example, a
        /// 10-byte descriptor gives 8 bytes, which is 4 characters.
        /// </summary>
        public string FromStringDescriptor(byte[] data) {
            return Encoding.Unicode.GetString(data, 2, data.Length - 2);
        }

        /// <summary>
        /// Only records whose start Address lies inside the inclusive range are passed to
        /// RemoveRange, and the pieces it returns take their place. All other records are kept
        /// unchanged.
        /// </summary>
        private void RemoveAddressRange(uint startAddress, uint endAddress) {
            List<SRecord> rebuiltList = new List<SRecord>();
            for (int i = fileRecords.Count - 1; i >= 0; --i) {
                if (fileRecords[i].Address >= startAddress && fileRecords[i].Address <= endAddress) {
                    rebuiltList.AddRange(fileRecords[i].RemoveRange(startAddress, endAddress));
                } else {
                    rebuiltList.Add(fileRecords[i]);
                }
            }
            fileRecords = rebuiltList;
        }

        /// <summary>
        /// The first byte at startAddress is the descriptor's total length, including that byte.
        /// For example, 0x0A at 0xfe00 returns the 10 bytes from 0xfe00 to 0xfe09. The first record
        /// covering startAddress decides the result, and a length below 2 returns null.
        /// </summary>
        public SRecord ExtractDescriptor(uint startAddress) {
            if (fileRecords != null) {
                for (int recordIndex = 0; recordIndex < fileRecords.Count; ++recordIndex) {
                    SRecord range = fileRecords[recordIndex].ExtractRange(startAddress, startAddress + 1);
                    if (range != null) {
                        uint length = range.Data[0];
                        if (length < 2)
                            return null;

                        return fileRecords[recordIndex].ExtractRange(startAddress, (startAddress + length - 1));
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same lookup as above, but any length outside minimumLength..maximumLength, inclusive,
        /// returns null at once instead of trying later records.
        /// </summary>
        public SRecord ExtractDescriptor(uint startAddress, int minimumLength, int maximumLength) {
            if (fileRecords != null) {
                for (int recordIndex = 0; recordIndex < fileRecords.Count; ++recordIndex) {
                    SRecord range = fileRecords[recordIndex].ExtractRange(startAddress, startAddress + 1);
                    if (range != null) {
                        uint length = range.Data[0];
                        if (length > maximumLength || length < minimumLength)
                            return null;

                        return fileRecords[recordIndex].ExtractRange(startAddress, (startAddress + length - 1));
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike the other overloads, a record whose second byte matches none of
        /// validDescriptorIds does not end the search, and later records are still tried. An empty
        /// id list never returns a descriptor.
        /// </summary>
        public SRecord ExtractDescriptor(uint startAddress, int minimumLength, int maximumLength, params byte[] validDescriptorIds) {
            if (fileRecords != null) {
                for (int recordIndex = 0; recordIndex < fileRecords.Count; ++recordIndex) {
                    SRecord range = fileRecords[recordIndex].ExtractRange(startAddress, startAddress + 1);
                    if (range != null) {
                        uint length = range.Data[0];
                        if (length > maximumLength || length < minimumLength)
                            return null;

                        foreach (byte valid in validDescriptorIds) {
                            if (range.Data[1] == valid) {
                                return fileRecords[recordIndex].ExtractRange(startAddress, (startAddress + length - 1));
                            }
                        }
                    }
                }
            }
            return null;
        }

        private void RemoveDescriptor(SRecord descriptor) {
            // The end address is inclusive, so a 10-byte descriptor at 0xfe00 removes 0xfe00
            // through 0xfe09.
            RemoveAddressRange(descriptor.Address, (uint)(descriptor.Address + descriptor.Data.Length - 1));
        }

        /// <summary>
        /// Any IO or parse failure throws out of the constructor, and the stream is closed by the
        /// using blocks. An S1 or S2 line with a bad length, byte count or checksum aborts the
        /// whole load.
        /// </summary>
        private void ReadFromFile(string filename) {
            int lineNumber = 0;

            fileRecords.Clear();
            using (FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read)) {
                using (StreamReader reader = new StreamReader(fileStream)) {
                    while (!reader.EndOfStream) {
                        string line = reader.ReadLine();
                        ++lineNumber;

                        // Lines shorter than two characters, and lines of any record type other
                        // than S1 and S2, are ignored.
                        if (line.Length < 2) continue;
                        switch (line.Substring(0, 2)) {
                            case "S1":
                                fileRecords.Add(CreateS1Record(line, lineNumber));
                                break;
                            case "S2":
                                fileRecords.Add(CreateS2Record(line, lineNumber));
                                break;
                        }
                    }
                }
            }

            if (fileRecords.Count < 1) {
                throw new Exception("Invalid Firmware file.  No recognized S records.");
            }

            // Sorting with SRecord's own comparison must come before merging, because the merge
            // only joins neighbours in list order.
            fileRecords.Sort();

            // Join together any adjacent S1/S2 records
            List<SRecord> consolidated = new List<SRecord>();
            // When the running block's NextAddress equals the next record's Address, the two are
            // combined with the two-record constructor and the loop keeps extending that block.
            // Otherwise the block is closed and a new one starts.
            SRecord merge = fileRecords[0];
            for (int recordIndex = 1; recordIndex < fileRecords.Count; ++recordIndex) {
                if (merge.NextAddress == fileRecords[recordIndex].Address) {
                    merge = new SRecord(merge, fileRecords[recordIndex]);
                    continue;
                } else {
                    consolidated.Add(merge);
                    merge = fileRecords[recordIndex];
                }
            }
            consolidated.Add(merge);
            consolidated.Sort();

            // Re-sort and replace the old list.
            fileRecords = consolidated;
        }
        #endregion

        #region Utilities

        /// <summary>
        /// Returns the internal list itself rather than a copy.
        /// </summary>
        public IEnumerable<SRecord> FetchData() {
            return fileRecords;
        }

        /// <summary>
        /// Builds an inclusive buffer from startAddress to endAddress filled with 0xff and copies
        /// in every part of the image that overlaps it. Addresses the image does not cover
        /// therefore read as 0xff.
        /// </summary>
        public SRecord ExtractSolidBlock(uint startAddress, uint endAddress) {
            byte[] buffer = new byte[(Int32)(endAddress - startAddress) + 1];
            for (int i = 0; i < buffer.Length; ++i)
                buffer[i] = 0xff;

            SRecord all = new SRecord(startAddress, buffer);

            foreach (SRecord record in fileRecords) {
                if (record.IsInRange(startAddress, endAddress)) {
                    SRecord intersection = record.ExtractRange(startAddress, endAddress);
                    uint index = intersection.Address - startAddress;
                    Array.Copy(intersection.Data, 0, buffer, index, intersection.Data.Length);
                }
            }

            // Drops leading 0xff bytes, rounding the first programmed index down to an even
            // number. For example, a first real byte at index 5 gives a block starting at
            // startAddress + 4. A buffer of only 0xff returns null.
            for (int i = 0; i < buffer.Length; ++i)
                if (buffer[i] != 0xff)
                    return all.ExtractRange((uint)(all.Address + (i & 0xfffe)), all.NextAddress - 1);
            return null;
        }

        /// <summary>
        /// Yields the part of each record that falls within the range, in list order, and skips
        /// records that ExtractRange reports as not overlapping.
        /// </summary>
        public IEnumerable<SRecord> ExtractRecords(uint startAddress, uint endAddress) {
            foreach (SRecord record in fileRecords) {
                SRecord chunk = record.ExtractRange(startAddress, endAddress);
                if (chunk != null)
                    yield return chunk;
            }
        }

        /// <summary>
        /// Each in-range piece is passed through Align, and every aligned part is split by Fracture
        /// into pieces of blockSize.
        /// </summary>
        public IEnumerable<SRecord> ExtractRecords(uint startAddress, uint endAddress, int blockSize) {
            foreach (SRecord record in ExtractRecords(startAddress, endAddress)) {
                foreach (SRecord aligned in record.Align()) {
                    foreach (SRecord fractured in aligned.Fracture(blockSize)) {
                        yield return fractured;
                    }
                }
            }
        }

        /// <summary>
        /// Accumulates the value four bits per character, most significant first. For example, "1F"
        /// gives 1 * 16 + 15 = 31. Characters that are not hex digits count as 0, and more than
        /// eight digits overflow the uint.
        /// </summary>
        private uint HexConvert(string data) {
            uint value = 0;
            foreach (char c in data) {
                uint x = 0;
                if (Char.IsDigit(c)) {
                    x = (uint)c - (uint)'0';
                } else if (Char.ToUpper(c) >= 'A' && Char.ToUpper(c) <= 'F') {
                    x = (uint)Char.ToUpper(c) - (uint)'A' + 10;
                }
                value <<= 4;
                value += x;
            }
            return value;
        }

        /// <summary>
        /// The byte count covers the 2 address bytes, the data and the 1 checksum byte. For
        /// example, a count of 0x13 means 16 data bytes and a 42-character line.
        /// </summary>
        private SRecord CreateS1Record(string line, int lineNumber) {
            uint byteCount = HexConvert(line.Substring(2, 2));
            if (line.Length != (byteCount * 2) + 4) throw new Exception(String.Format("Invalid line length in S1 record at line {0}.", lineNumber));
            if (byteCount < 1 + 2) throw new Exception(String.Format("Invalid byte count in S1 record at line {0}.", lineNumber));
            uint address = HexConvert(line.Substring(4, 4));
            uint checksum = HexConvert(line.Substring(line.Length - 2, 2));
            byte[] data = new byte[byteCount - 1 - 2];
            string dataString = line.Substring(8, data.Length * 2);

            // The checksum is the low byte of the one's complement of the sum of the count byte,
            // the address bytes and the data bytes.
            uint sum = HexConvert(line.Substring(2, 2)) + HexConvert(line.Substring(4, 2)) + HexConvert(line.Substring(6, 2));
            for (int index = 0; index < data.Length; ++index) {
                data[index] = (byte)HexConvert(dataString.Substring(index * 2, 2));
                sum += data[index];
            }
            sum = ~sum & 0xff;

            if (sum != checksum) throw new Exception(String.Format("Checksum error in Firmware file line {0}", lineNumber));

            return new SRecord(address, data);
        }

        /// <summary>
        /// Same as the S1 parser but with a 3-byte address, so data starts at character 10. A count
        /// of 0x14 means 16 data bytes.
        /// </summary>
        private SRecord CreateS2Record(string line, int lineNumber) {
            uint byteCount = HexConvert(line.Substring(2, 2));
            if (line.Length != (byteCount * 2) + 4) throw new Exception(String.Format("Invalid line length in S2 record at line {0}.", lineNumber));
            if (byteCount < 1 + 3) throw new Exception(String.Format("Invalid byte count in S2 record at line {0}.", lineNumber));
            uint address = HexConvert(line.Substring(4, 6));
            uint checksum = HexConvert(line.Substring(line.Length - 2, 2));
            byte[] data = new byte[byteCount - 1 - 3];
            string dataString = line.Substring(10, data.Length * 2);

            uint sum = HexConvert(line.Substring(2, 2)) + HexConvert(line.Substring(4, 2)) + HexConvert(line.Substring(6, 2)) + HexConvert(line.Substring(8, 2));
            for (int index = 0; index < data.Length; ++index) {
                data[index] = (byte)HexConvert(dataString.Substring(index * 2, 2));
                sum += data[index];
            }
            sum = ~sum & 0xff;

            if (sum != checksum) throw new Exception(String.Format("Checksum error in Firmware file line {0}", lineNumber));

            return new SRecord(address, data);
        }
        #endregion
    }
}
