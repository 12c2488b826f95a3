/*
 * Checks that the cloud-tag mask accepts any value in bits 12 to 15 and rejects tags outside that
 * pattern.
 */
using System.Linq;
using Xunit;

namespace PrireLix.Tests
{
    public class LocalFilesTests
    {
        [Fact]
        public void OnlyCloudFilesTagsCountAsPlainFolders()
        {
            Assert.All(Enumerable.Range(0, 16), i => Assert.True(LocalFiles.IsCloudTag(0x9000001Au | ((uint)i << 12))));
            Assert.False(LocalFiles.IsCloudTag(0xA000000C));
            Assert.False(LocalFiles.IsCloudTag(0xA0000003));
            // Differs from the cloud tag only in bit 0 beyond the ignored nibble, so it must fail.
            Assert.False(LocalFiles.IsCloudTag(0x9000601B));
        }
    }
}
