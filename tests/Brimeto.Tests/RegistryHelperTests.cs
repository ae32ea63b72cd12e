using System;
using Brimeto.Utils;
using Xunit;

namespace Brimeto.Tests
{
    public class RegistryHelperTests
    {
        [Fact]
        public void NestedSettingIsWrittenReadRemovedAndKeyDeletedWithSubtree()
        {
            var helper = new RegistryHelper("Test" + Guid.NewGuid().ToString("N"));
            helper.SetProductSetting("Display/Theme", "dark");
            helper.SetProductSetting("Display\\Sub/Size", "12");
            helper.SetProductSetting("Bare", "1");
            Assert.Equal("dark", helper.GetProductSetting("Display/Theme"));
            Assert.Equal("12", helper.GetProductSetting("Display/Sub/Size"));
            Assert.Equal("1", helper.GetProductSetting("Bare"));

            helper.SetProductSetting("Display/Theme", null);
            Assert.Null(helper.GetProductSetting("Display/Theme"));
            Assert.Equal("12", helper.GetProductSetting("Display/Sub/Size"));

            Assert.True(helper.DeleteProductSetting("Display"));
            Assert.Null(helper.GetProductSetting("Display/Sub/Size"));
            Assert.False(helper.DeleteProductSetting("Display"));
            Assert.True(helper.DeleteProductSetting(""));
        }

        [Fact]
        public void MissingKeyReadsNullWithoutBeingCreated()
        {
            var product = "Test" + Guid.NewGuid().ToString("N");
            var helper = new RegistryHelper(product);
            Assert.Null(helper.GetProductSetting("Missing/Deeper/Value"));
            Assert.Null(RegistryHelper.GetRegistryKey($"Software/Brimeto/{product}"));
        }
    }
}
