/*
 * Checks StartupCommandLine.TryParse against three inputs: a mixed valid list, a list that opens
 * with an unknown switch, and null. Each test asserts the returned flag and every out value it
 * cares about.
 */
using Xunit;

namespace BTFlasher.Tests
{
    public class StartupCommandLineTests
    {
        [Fact]
        public void PortFactoryAndVersionAreTakenTogether()
        {
            // The test expects the padded lower-case port back as COM5, the empty entry to be
            // passed over, and the later COM7 not to displace it.
            bool ok = StartupCommandLine.TryParse(
                new[] { " com5 ", "", "/factory", "COM7", "-version" },
                out string port, out bool allMode, out bool wantsVersion, out string unrecognized);

            Assert.True(ok);
            Assert.Equal("COM5", port);
            Assert.True(allMode);
            Assert.True(wantsVersion);
            Assert.Null(unrecognized);
        }

        [Fact]
        public void UnknownArgumentIsRefusedAndStopsParsing()
        {
            bool ok = StartupCommandLine.TryParse(
                new[] { "/bogus", "/factory" },
                out string port, out bool allMode, out bool wantsVersion, out string unrecognized);

            Assert.False(ok);
            Assert.Equal("/bogus", unrecognized);
            // allMode stays false because /factory comes after the refused argument and is never
            // reached.
            Assert.False(allMode);
        }

        [Fact]
        public void NullArgumentsGiveTheDefaults()
        {
            bool ok = StartupCommandLine.TryParse(
                null, out string port, out bool allMode, out bool wantsVersion, out string unrecognized);

            Assert.True(ok);
            Assert.Null(port);
            Assert.False(allMode);
            Assert.False(wantsVersion);
            Assert.Null(unrecognized);
        }
    }
}
