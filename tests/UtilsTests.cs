/*
 * Checks that Utils.ConvertHex reads hex only after a 0x or 0X prefix, reads plain digits as
 * decimal and gives 0 for anything else, including "1F" and empty text, and that Reverse swaps
 * byte order.
 */
using Xunit;

namespace BSL_Tools.Tests
{
    public class UtilsTests
    {
        [Theory]
        [InlineData("0x1F", 31u)]
        [InlineData("0X1f", 31u)]
        [InlineData("1234", 1234u)]
        [InlineData("1F", 0u)]
        [InlineData("0xZZ", 0u)]
        [InlineData("", 0u)]
        public void ConvertHexTakesHexOnlyBehind0xAndFallsBackToZero(string text, uint expected)
        {
            Assert.Equal(expected, Utils.ConvertHex(text));
        }

        [Fact]
        public void ReverseSwapsTheByteOrder()
        {
            Assert.Equal(0x78563412u, Utils.Reverse(0x12345678u));
        }
    }
}
