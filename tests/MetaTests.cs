using Xunit;

namespace EmberSetup.Tests
{
    public class MetaTests
    {
        [Fact]
        public void TheBuiltInstallerCarriesItsPayload()
        {
            Meta meta = Meta.Load();
            // The values of src/meta.txt; bytes is the size of the stand-in engine's exe.
            Assert.Equal("1.0.0", meta.Version);
            Assert.Equal(6656, meta.Bytes);
            Assert.True(meta.HasEngine);
        }
    }
}
