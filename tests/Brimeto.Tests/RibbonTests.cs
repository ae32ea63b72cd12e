/*
 * Tests the ribbon helpers: IsPureAcad reads the flag in the active profile's registry key,
 * GetOrCreatePanel finds or adds panels by title on the ribbon tab, and
 * AttManCommandHandler.IsAvailable looks for a template file in the folder an Office key points
 * to. Each test makes its own profile, registry key or folder with a random name and deletes it
 * afterwards.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Windows;
using Brimeto.Ribbon;
using Brimeto.Ribbon.Resources;
using Brimeto.Utils;
using Microsoft.Win32;
using Xunit;

namespace Brimeto.Tests
{
    public class RibbonTests
    {
        [Theory]
        [InlineData("0", false)]
        [InlineData(null, true)]
        public void IsPureAcadReadsTheActiveProfilesFlag(string flag, bool pure)
        {
            // A new profile name is made active, so the flag is read from a key made only for this
            // test.
            var profile = "Test" + Guid.NewGuid().ToString("N");
            ((Preferences)Application.Preferences).Profiles.ActiveProfile = profile;
            var profilePath = HostApplicationServices.Current.UserRegistryProductRootKey + "\\Profiles\\" + profile;
            // A flag of "0" reads as not pure; with no flag written at all, the profile counts as
            // pure.
            if (flag != null)
            {
                using (var key = RegistryHelper.GetRegistryKey(profilePath, true)) key.SetValue("IsPureAcadProfile", flag);
            }
            try
            {
                Assert.Equal(pure, BrimetoCADRibbon.IsPureAcad());
            }
            finally
            {
                // Passing false means no exception when the key was never written, which is the
                // null-flag case.
                Registry.CurrentUser.DeleteSubKeyTree(profilePath, false);
            }
        }

        [Fact]
        public void PanelsAreFoundByTitleOnTheTabAddedToTheRibbon()
        {
            var panel = BrimetoCADRibbon.GetOrCreatePanel("Test panel");
            // Asking again with the same title gives the same panel; a new title makes a new one.
            Assert.Same(panel, BrimetoCADRibbon.GetOrCreatePanel("Test panel"));
            Assert.NotSame(panel, BrimetoCADRibbon.GetOrCreatePanel("Other test panel"));
            // The panel is on the tab titled with the localised tab title.
            Assert.Contains(panel, ComponentManager.Ribbon.FindTab(LocalisedTexts.TabTitle).Panels);
        }

        [Fact]
        public void AttManIsAvailableOnceItsTemplateIsInAnOfficeTemplateFolder()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var officeKey = "Software\\Microsoft\\Office\\Test" + Guid.NewGuid().ToString("N");
            // The Excel options under this test key point PersonalTemplates at the new empty
            // folder.
            using (var key = Registry.CurrentUser.CreateSubKey(officeKey + "\\Excel\\Options")) key.SetValue("PersonalTemplates", dir);
            try
            {
                // The check fails while the folder has no attman.xltx and passes as soon as the
                // file is there.
                Assert.False(AttManCommandHandler.IsAvailable());
                File.WriteAllText(Path.Combine(dir, "attman.xltx"), "");
                Assert.True(AttManCommandHandler.IsAvailable());
            }
            finally
            {
                // The test's Office key and the folder are both removed.
                Registry.CurrentUser.DeleteSubKeyTree(officeKey);
                Directory.Delete(dir, true);
            }
        }
    }
}
