/*
 * Tests RegistryHelper's product settings: nested names are written, read and removed, and keys
 * are deleted with their subtrees, and reading a missing key does not create it. Each test uses a
 * product name with a random part, so runs never share keys.
 */
using System;
using Brimeto.Utils;
using Xunit;

// The tests share Mono's registry emulation, which is not safe when test classes write it at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brimeto.Tests
{
    // Mono's registry keeps key names in lower case, so the names here are lower case.
    public class RegistryHelperTests
    {
        [Fact]
        public void NestedSettingIsWrittenReadRemovedAndKeyDeletedWithSubtree()
        {
            var helper = new RegistryHelper("test" + Guid.NewGuid().ToString("N"));
            helper.SetProductSetting("display/theme", "dark");
            // A backslash or a slash both separate key levels, so a name written with a backslash
            // is read back with slashes.
            helper.SetProductSetting("display\\sub/size", "12");
            helper.SetProductSetting("bare", "1");
            Assert.Equal("dark", helper.GetProductSetting("display/theme"));
            Assert.Equal("12", helper.GetProductSetting("display/sub/size"));
            Assert.Equal("1", helper.GetProductSetting("bare"));

            // A null value removes just that value; the sibling subkey and its value stay.
            helper.SetProductSetting("display/theme", null);
            Assert.Null(helper.GetProductSetting("display/theme"));
            Assert.Equal("12", helper.GetProductSetting("display/sub/size"));

            // Deleting a key removes its subtree and returns true; once the key is gone, deleting
            // it again returns false.
            Assert.True(helper.DeleteProductSetting("display"));
            Assert.Null(helper.GetProductSetting("display/sub/size"));
            Assert.False(helper.DeleteProductSetting("display"));
            // An empty name deletes the product key itself.
            Assert.True(helper.DeleteProductSetting(""));
        }

        [Fact]
        public void MissingKeyReadsNullWithoutBeingCreated()
        {
            var product = "test" + Guid.NewGuid().ToString("N");
            var helper = new RegistryHelper(product);
            // A nested read through keys that do not exist returns null, and, as the next line
            // checks, the product key is not created along the way.
            Assert.Null(helper.GetProductSetting("Missing/Deeper/Value"));
            Assert.Null(RegistryHelper.GetRegistryKey($"Software/Brimeto/{product}"));
        }
    }
}
