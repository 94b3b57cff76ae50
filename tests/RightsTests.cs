/*
 * Bit positions count from zero at the lowest bit: 13 is 1101 in binary, so bit 2 is set and bit 1
 * clear. Clearing bit 24 of 0x3000004 leaves 0x2000004.
 */
using Xunit;

namespace Elfoglaltsag.Tests
{
    public class RightsTests
    {
        [Fact]
        public void GetBitAndSetBitReadSetAndClearOneBit()
        {
            Assert.True(database.GetBit(2, 13));
            Assert.False(database.GetBit(1, 13));
            int bits = 13;
            database.SetBit(1, ref bits, true);
            Assert.Equal(15, bits);
            bits = 13;
            database.SetBit(2, ref bits, false);
            Assert.Equal(9, bits);
            bits = 0x3000004;
            database.SetBit(24, ref bits, false);
            Assert.Equal(0x2000004, bits);
        }
    }
}
