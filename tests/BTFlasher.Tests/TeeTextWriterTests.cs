/*
 * Checks that one line written through TeeTextWriter arrives identically in both wrapped writers.
 */
using System.IO;
using Xunit;

namespace BTFlasher.Tests
{
    public class TeeTextWriterTests
    {
        [Fact]
        public void LineReachesConsoleAndLog()
        {
            var console = new StringWriter();
            var log = new StringWriter();

            new TeeTextWriter(console, log).WriteLine("OK: Complete");

            // NewLine is read from the writer, so the expected ending matches the platform's.
            Assert.Equal("OK: Complete" + console.NewLine, console.ToString());
            Assert.Equal(console.ToString(), log.ToString());
        }
    }
}
