/*
 * Lists the equivalent forms of an address for a chosen derivative. Each EnumerateAliases override
 * yields the given address first, then any alternate encoding worked out from its low 16 bits and
 * its bits 16 to 23. The four static instances are shared, and UnknownDerivative merges the HCS12
 * and HCS12X results, so a caller can test every form without knowing the derivative. Results come
 * from lazy iterators, so nothing is computed until the sequence is enumerated.
 */
using System.Collections.Generic;

namespace Melvilor.Station.Driver
{
    public abstract class MCU
    {
        public static readonly MCU HCS12 = new HCS12Derivative();
        public static readonly MCU HCS12X = new HCS12XDerivative();
        public static readonly MCU Default = new NoTranslation();
        public static readonly MCU Unknown = new UnknownDerivative();

        /// <summary>
        /// Yields only the address itself, for callers that need no remapping.
        /// </summary>
        private class NoTranslation : MCU
        {
            #region MCU Members

            public override IEnumerable<uint> EnumerateAliases(uint address)
            {
                yield return address;
            }
            #endregion
        }

        private class UnknownDerivative : MCU
        {
            /// <summary>
            /// Yields the address once, then every differing alias from both derivatives in turn;
            /// e.g. 0x4123 gives 0x4123, 0x3E8123, then 0xFD8123.
            /// </summary>
            public override IEnumerable<uint> EnumerateAliases(uint address)
            {
                yield return address;
                foreach (uint addr in HCS12.EnumerateAliases(address))
                {
                    if (addr != address)
                        yield return addr;
                }
                foreach (uint addr in HCS12X.EnumerateAliases(address))
                {
                    if (addr != address)
                        yield return addr;
                }
            }
        }


        private class HCS12Derivative : MCU
        {
            /// <summary>
            /// The mapping runs both ways: 0x4000-0x7FFF and 0xC000-0xFFFF with pp 0 map into
            /// 0x3E8000 and 0x3F8000, and 0x8000-0xBFFF with pp 0x3E or 0x3F maps back. E.g. 0xC010
            /// yields 0x3F8010, and 0x3F8010 yields 0xC010. Addresses below 0x4000, and other pp
            /// values, yield only themselves.
            /// </summary>
            public override IEnumerable<uint> EnumerateAliases(uint address)
            {
                yield  return address;
                uint lower = address & 0xFFFF;
                // pp keeps bits 16 to 23 only; any higher bits are ignored here but remain in the
                // first yielded value.
                uint pp = (address & 0xFF0000) >> 16;

                if (lower < 0x8000)
                {
                    if (lower >= 0x4000)
                    {
                        if (pp == 0)
                            yield return 0x3E8000 + (lower - 0x4000);
                    }
                }
                else
                {
                    if (lower >= 0xC000)
                    {
                        if (pp == 0)
                            yield return 0x3F8000 + (lower - 0xC000);
                    }
                    else
                    {
                        if (pp == 0x3F)
                            yield return 0xC000 + (lower - 0x8000);
                        else if (pp == 0x3E)
                            yield return 0x4000 + (lower - 0x8000);
                    }
                }

                
            }
        }

        private class HCS12XDerivative : MCU
        {
            /// <summary>
            /// Same shape as the HCS12 mapping, with pp values 0xFD and 0xFF; e.g. 0x5000 yields
            /// 0xFD9000, and 0xFF8200 yields 0xC200.
            /// </summary>
            public override IEnumerable<uint> EnumerateAliases(uint address)
            {
                yield  return address;
                uint lower = address & 0xFFFF;
                uint pp = (address & 0xFF0000) >> 16;

                if (lower < 0x8000)
                {
                    if (lower >= 0x4000)
                    {
                        if (pp == 0)
                            yield return 0xFD8000 + (lower - 0x4000);
                    }
                }
                else
                {
                    if (lower >= 0xC000)
                    {
                        if (pp == 0)
                            yield return 0xFF8000 + (lower - 0xC000);
                    }
                    else
                    {
                        if (pp == 0xFF)
                            yield return 0xC000 + (lower - 0x8000);
                        else if (pp == 0xFD)
                            yield return 0x4000 + (lower - 0x8000);
                    }
                }

                
            }
        }

        #region MCU Members

        /// <summary>
        /// Every override shown yields the input address first, and UnknownDerivative relies on
        /// that to skip it in the derivative results.
        /// </summary>
        public abstract IEnumerable<uint> EnumerateAliases( uint address);
        #endregion
    }
}
