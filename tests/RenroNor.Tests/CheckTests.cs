/*
 * Pins the input rules of Check with data-driven theories, each row a value and the verdict Check
 * must return.
 */
using RenroNor.common;
using Xunit;

namespace RenroNor.Tests
{
    /// <summary>
    /// The address and port rules the settings dialog checks its input with.
    /// </summary>
    public class CheckTests
    {
        [Theory]
        [InlineData("192.168.0.1", true)]
        [InlineData("192.168.0.", false)]
        public void IpAddr_AcceptsOnlyParsableAddresses(string value, bool expected)
        {
            Assert.Equal(expected, Check.IpAddr(value));
        }

        /// <summary>
        /// Both ends of the port range are tested: 1 and 65534 pass, 0 and 65535 fail, and
        /// non-numeric text fails.
        /// </summary>
        [Theory]
        [InlineData("1", true)]
        [InlineData("65534", true)]
        [InlineData("0", false)]
        [InlineData("65535", false)]
        [InlineData("port", false)]
        public void Port_AcceptsOneTo65534(string value, bool expected)
        {
            Assert.Equal(expected, Check.Port(value));
        }

        /// <summary>
        /// Six hex bytes pass with or without colons; the empty string passes only when isEmpty is
        /// true, and short or non-hex values always fail.
        /// </summary>
        [Theory]
        [InlineData("00:c0:8f:97:34:50", false, true)]
        [InlineData("00c08f973450", false, true)]
        [InlineData("", true, true)]
        [InlineData("", false, false)]
        [InlineData("00:c0:8f:97:34", false, false)]
        [InlineData("00c08f9734", false, false)]
        [InlineData("00:c0:8f:97:34:zz", false, false)]
        public void MacAddr_AcceptsSixHexBytesAndEmptyOnlyWhenAllowed(string value, bool isEmpty, bool expected)
        {
            Assert.Equal(expected, Check.MacAddr(value, isEmpty));
        }
    }
}
