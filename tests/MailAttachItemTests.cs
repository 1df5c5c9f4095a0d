using System.Globalization;
using System.Threading;
using OutlookAddIn2;
using Xunit;

namespace Tests
{
    public class MailAttachItemTests
    {
        [Fact]
        public void FullStringGivesNameAndSizeInTheLargestUnitUnder1024()
        {
            // Invariant culture fixes the decimal point, so 1536 gives 1.5 on any machine.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal("a.txt (0 B);", new MailAttachItem("a.txt", 0).FullString());
            Assert.Equal("a.txt (1023 B);", new MailAttachItem("a.txt", 1023).FullString());
            Assert.Equal("a.txt (1 KB);", new MailAttachItem("a.txt", 1024).FullString());
            Assert.Equal("a.txt (1.5 KB);", new MailAttachItem("a.txt", 1536).FullString());
            // 2442000 / 1048576 = 2.3289, shown with two decimals as 2.33.
            Assert.Equal("a.txt (2.33 MB);", new MailAttachItem("a.txt", 2442000).FullString());
            Assert.Equal("a.txt (3 GB);", new MailAttachItem("a.txt", 3L << 30).FullString());
            // TB is the largest unit, so 2^51 shows as 2048 TB, past 1024.
            Assert.Equal("a.txt (2048 TB);", new MailAttachItem("a.txt", 1L << 51).FullString());
        }
    }
}
