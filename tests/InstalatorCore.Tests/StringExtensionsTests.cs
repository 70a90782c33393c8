/*
 * Checks that Capitalize upper-cases only the first letter, even a non-ASCII one, and that empty
 * or null input throws.
 */
using InstalatorCore.Extensions;
using System;
using Xunit;

namespace InstalatorCore.Tests
{
    public class StringExtensionsTests
    {
        [Fact]
        public void Capitalize_UppersTheFirstLetterOnly()
        {
            Assert.Equal("ŁódźKadry", "łódźKadry".Capitalize());
            Assert.Throws<ArgumentException>(() => "".Capitalize());
            Assert.Throws<ArgumentNullException>(() => ((string)null).Capitalize());
        }
    }
}
