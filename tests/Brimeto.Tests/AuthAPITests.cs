/*
 * Tests the app-licensing layer: CMLApplication reads listing JSON into its properties and works
 * out days left, status, icon and tooltips from them. Other tests cover settings stored in the
 * registry through RegistryHelper and LeaseManager, the hosts watched by WebClient, local config
 * folders, the assembly resolver, ZwCAD command registration and the startup Run entry. Apps are
 * built from JSON by App with random names or uuids, so registry keys and folders from earlier
 * runs do not interfere, and most tests delete what they wrote in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Brimeto.AuthAPI;
using Brimeto.AuthAPI.View;
using Brimeto.Utils;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Brimeto.Tests
{
    public class AuthAPITests
    {
        /// <summary>
        /// The app gets a unique name, and every END token becomes the local time hoursLeft from
        /// now in sortable format; for example, 60 gives now plus 2.5 days.
        /// </summary>
        static CMLApplication App(string json, double hoursLeft = 0)
        {
            var app = new CMLApplication("u" + Guid.NewGuid().ToString("N"));
            app.UpdateFromJson(JObject.Parse(json.Replace("END", DateTime.Now.AddHours(hoursLeft).ToString("s"))));
            return app;
        }

        [Fact]
        public void ListingJsonIsReadAndCleanDropsIt()
        {
            var app = App(@"{""name"":""PlotMan"",""uuid"":""u1"",""meta"":{""description"":""d""},""version"":""1.2"",""pricing"":{""scheme"":""free""},
                ""may_buy"":true,""available"":true,""urls"":{""icon"":""/i.png""},
                ""subscriptions"":{""subscriptions"":[{""last"":""2030-01-01""},{""last"":""2031-06-01""},{""last"":""2029-01-01""}]}}");
            // The JSON says may_buy is true, but the assertion expects MayBuy to be false.
            Assert.Equal(new object[] { "PlotMan", "u1", "d", "1.2", true, false, true }, new object[] { app.Name, app.Uuid, app.Description, app.VersionBeta, app.IsFree, app.MayBuy, app.IsAvailable });
            Assert.Equal("https://apps.brimeto.example/i.png", app.LogoUrl);
            // SubscriptionEnd is the latest of the three "last" values, which is the second entry,
            // not the first or the final one.
            Assert.Equal(new DateTime(2031, 6, 1), app.SubscriptionEnd);
            Assert.Equal("PlotMan", app.InstallInformation.Name);

            // Clean keeps the name but clears the pricing, availability, subscription and url
            // data.
            app.Clean();
            Assert.Equal("PlotMan", app.Name);
            Assert.False(app.IsFree || app.IsAvailable || app.SubscriptionEnd.HasValue);
            Assert.Empty(app.Urls);
            // With its urls cleared, LogoUrl is built from the app name under a static icons path.
            Assert.Equal("https://apps.brimeto.example/static/icons/PlotMan.png", app.LogoUrl);
        }

        // Rows with a usable licence or trial leave GUIStatus unchecked (null): no test reaches Licensed or Trial.
        [Theory]
        [InlineData(@"{""pricing"":{""scheme"":""free""},""may_use"":true}", 0, -1, PackIconKind.EmailAlert, ApplicationGUIStatus.FreeApp)]
        [InlineData(@"{""may_use"":false,""subscriptions"":{""subscriptions"":[{""last"":""END""}]}}", 2400, -1, PackIconKind.EmailAlert, ApplicationGUIStatus.Unlicensed)]
        [InlineData(@"{""may_use"":true,""subscriptions"":{""subscriptions"":[{""last"":""END""}]}}", -36, -1, PackIconKind.EmailAlert, ApplicationGUIStatus.Unlicensed)]
        [InlineData(@"{""may_use"":true,""subscriptions"":{""subscriptions"":[{""last"":""END""}]}}", 60, 2, PackIconKind.EmailAlert, ApplicationGUIStatus.GetInTouch)]
        [InlineData(@"{""may_use"":true,""trial"":{""active"":true,""expiry"":""END""}}", 156, 6, PackIconKind.Number6Circle, null)]
        [InlineData(@"{""may_use"":true,""subscriptions"":{""subscriptions"":[{""last"":""END""}]}}", 300, 12, PackIconKind.Timer, null)]
        [InlineData(@"{""may_use"":true,""subscriptions"":{""subscriptions"":[{""last"":""END""}]}}", 2172, 90, PackIconKind.CircleSlice4, null)]
        [InlineData(@"{""may_use"":true,""subscriptions"":{""subscriptions"":[{""last"":""END""}]}}", 4812, 200, PackIconKind.Circle, null)]
        [InlineData(@"{""may_use"":true,""subscriptions"":{""subscriptions"":[{""last"":""END""},{""last"":false},{""last"":""2099-01-01""}]}}", 240, 999, PackIconKind.Infinity, null)]
        public void StatusAndIconFollowDaysLeft(string json, double hoursLeft, int daysLeft, PackIconKind icon, ApplicationGUIStatus? status)
        {
            // Positive counts drop the half day: 60 hours reads 2, 156 reads 6, 300 reads 12, 2172
            // reads 90 and 4812 reads 200. Free, unusable and expired rows all read -1. A much
            // later subscription makes the count 999 with the Infinity icon, and the entry whose
            // "last" is false is passed over without an error.
            var app = App(json, hoursLeft);
            Assert.Equal(daysLeft, app.DaysLeft);
            Assert.Equal(icon, app.GUIStatusIcon);
            if (status.HasValue) Assert.Equal(status.Value, app.GUIStatus);
        }

        [Fact]
        public void NeededUpdateWinsOverFree()
        {
            var app = App(@"{""pricing"":{""scheme"":""free""}}");
            // A needed update takes priority over the free status.
            app.AppNeedsUpdate = true;
            Assert.Equal(ApplicationGUIStatus.AppNeedsUpdate, app.GUIStatus);
        }

        // The expired text is given the end date, the general one the day count.
        [Theory]
        [InlineData(-36, "LicenseStateTrialToolTipExpired", "END")]
        [InlineData(12, "LicenseStateTrialToolTipToday", null)]
        [InlineData(36, "LicenseStateTrialToolTipTomorrow", null)]
        [InlineData(132, "LicenseStateTrialToolTip", "5")]
        public void TrialToolTipFollowsDaysLeft(double hoursLeft, string text, string argument)
        {
            // The trial ends hoursLeft from now: -36 has expired, 12 ends today, 36 ends tomorrow,
            // and 132 leaves 5 whole days.
            var app = App(@"{""may_use"":true,""trial"":{""active"":true,""expiry"":""END""}}", hoursLeft);
            // The expired text is compared with the end date as yyyy-MM-dd, taken from MayUseEnd;
            // the other cases keep the argument from the row.
            argument = argument == "END" ? app.MayUseEnd.Value.ToString("yyyy-MM-dd") : argument;
            Assert.Equal(string.Format(Texts.ResourceManager.GetString(text, Texts.Culture), argument), app.LicenseStateTrialToolTip);
        }

        [Fact]
        public void ChannelToolTipNamesTheChannelStoredForTheApp()
        {
            // A fresh name has no stored channel, so the tooltip names the stable channel.
            var app = App(@"{""name"":""u" + Guid.NewGuid().ToString("N") + @"""}");
            Assert.Equal(string.Format(Texts.OnStableChannel, "stable"), app.UpdateChannelToolTip);
            // Setting the flag stores it under the app's product key, and the tooltip then names
            // beta.
            app.OnBetaChannel = true;
            Assert.Equal(string.Format(Texts.OnBetaChannel, "beta"), app.UpdateChannelToolTip);
            // An empty setting name deletes the whole product key.
            new RegistryHelper(app.Name).DeleteProductSetting("");
        }

        [Fact]
        public void InstalledVersionWrittenOverALegacyEntryIsReadBack()
        {
            var manager = new LeaseManager("u", "app" + Guid.NewGuid().ToString("N"));
            // The older key is the same name with a NORRALIN prefix.
            var legacy = new RegistryHelper("NORRALIN" + manager.Name);
            legacy.SetProductSetting("InstalledVersion", "1.0");
            // With only the older key set, the getter falls back to its value.
            Assert.Equal("1.0", manager.InstalledVersion);
            manager.InstalledVersion = "2.0";
            // The setter writes to the manager's own Settings, and that value now wins over the
            // older one.
            Assert.Equal("2.0", manager.InstalledVersion);
            // Both keys are removed, the older one and the manager's own.
            legacy.DeleteProductSetting("");
            manager.Settings.DeleteProductSetting("");
        }

        [Fact]
        public void TlsPinningWatchesTheLicensingHost()
        {
            // WatchedDomains is private and static, so it is read by reflection; the order is the
            // licensing host first, then BadHost.
            var watched = (string[])typeof(WebClient).GetField("WatchedDomains", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal(new[] { WebClient.LicensingHost, WebClient.BadHost }, watched);
        }

        [Fact]
        public void LocalConfigsAreFoldersWithAVersionFileBesideThem()
        {
            // A unique uuid gives this app a config folder that no other run uses.
            var app = App(@"{""uuid"":""u" + Guid.NewGuid().ToString("N") + @"""}");
            try
            {
                // Each config is a folder, and its version file has a separate path beside that
                // folder.
                Directory.CreateDirectory(app.SpecificAppConfigFolder("kept"));
                File.WriteAllText(app.SpecificAppConfigVersionFile("kept"), "3");
                // A folder with no version file is left out of ReadLocalConfigs.
                Directory.CreateDirectory(app.SpecificAppConfigFolder("unversioned"));
                Assert.Equal(new[] { "kept=3" }, app.ReadLocalConfigs().Select(c => c.Key + "=" + c.Value));
            }
            finally
            {
                // Deleting the app's config folder recursively removes every config created above.
                Directory.Delete(app.AppConfigFolder, true);
            }
        }

        [Theory]
        [InlineData("..")]
        [InlineData("a/b")]
        public void ConfigNamesThatLeaveTheConfigFolderAreRefused(string name)
        {
            var app = App(@"{""uuid"":""u""}");
            // Both ".." and a name with a slash are refused by both path builders.
            Assert.Throws<ArgumentException>(() => app.SpecificAppConfigFolder(name));
            Assert.Throws<ArgumentException>(() => app.SpecificAppConfigVersionFile(name));
        }

        [Theory]
        [InlineData("Utils", "Brimeto.Utils")]
        [InlineData("Brimeto.Utils", "Brimeto.Utils")]
        [InlineData("NoSuchAssembly", null)]
        public void AssemblyResolverFindsPrefixedFilesBesideTheCaller(string requested, string found)
        {
            // Shadow copying puts each assembly in a folder of its own, so the file is put beside this one.
            var beside = Path.Combine(Path.GetDirectoryName(typeof(AuthAPITests).Assembly.Location), "Brimeto.Utils.dll");
            // The theory runs three times, so the file is copied only if it is not there yet.
            if (!File.Exists(beside)) File.Copy(typeof(RegistryHelper).Assembly.Location, beside);
            // The request carries a version suffix, and the resolver still matches on the name:
            // "Utils" is found under the prefixed file name, and an unknown name gives null.
            var assembly = AssemblyResolver.ResolveBrimetoAssembly(new ResolveEventArgs(requested + ", Version=1.0.0.0"));
            Assert.Equal(found, assembly?.GetName().Name);
        }

        [Fact]
        public void ZwCADCommandsAreRegisteredForEachZwCADWhoseFolderHasThePlugin()
        {
            var bundle = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bundle");
            // The plugin file sits in a zwcad2024 folder, so only the 2024 release has a matching
            // plugin.
            var plugin = Path.Combine(bundle, "Contents", "Windows", "zwcad2024", "plotman.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(plugin));
            File.WriteAllText(plugin, "");
            RegistryHelper.GetRegistryKey("Software/ZWSOFT/ZWCAD/2024/en-US", true).Close();
            // Keys for both the 2024 and 2023 releases exist, so the test can show that the 2023
            // release is skipped.
            RegistryHelper.GetRegistryKey("Software/ZWSOFT/ZWCAD/2023/en-US", true).Close();
            try
            {
                // The second plugin has no dll, so no key is written for it.
                ZwCADUpdater.RegisterZwCADCommands(JObject.Parse(@"{""full_name"":""PlotMan app"",""zwcad_plugins"":[{""name"":""PLOTMAN"",""dll"":""plotman.dll""},{""name"":""NODLL""}]}"), bundle);
                using (var key = RegistryHelper.GetRegistryKey("Software/ZWSOFT/ZWCAD/2024/en-US/Applications/PLOTMAN"))
                {
                    // LOADER is the full path of the plugin, DESCRIPTION is full_name, and MANAGED
                    // and LOADCTRLS are the numbers 1 and 2.
                    Assert.Equal(new object[] { plugin, "PlotMan app", 1, 2 }, new[] { key.GetValue("LOADER"), key.GetValue("DESCRIPTION"), key.GetValue("MANAGED"), key.GetValue("LOADCTRLS") });
                }
                // The 2023 key is expected to open but to hold no LOADER.
                Assert.Null(RegistryHelper.GetRegistryKey("Software/ZWSOFT/ZWCAD/2023/en-US/Applications/PLOTMAN").GetValue("LOADER"));
                Assert.Null(RegistryHelper.GetRegistryKey("Software/ZWSOFT/ZWCAD/2024/en-US/Applications/NODLL"));
            }
            finally
            {
                // The whole ZWSOFT tree is removed, including the release keys created for this
                // test.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\ZWSOFT");
                Directory.Delete(bundle, true);
            }
        }

        [Fact]
        public void StartupTaskRunsTheSilentUpdateOfAllAppsAndCanBeRemoved()
        {
            // Passing true writes a Run value whose command holds this assembly's path and the
            // silent DoUpdateAllApps($true) call.
            GlobalInstaller.EnsureStartupTask(true);
            using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                var command = (string)run.GetValue("BrimetoAppUpdater");
                Assert.Contains(typeof(GlobalInstaller).Assembly.Location, command);
                Assert.Contains("DoUpdateAllApps($true)", command);
            }
            // Passing false removes the value again.
            GlobalInstaller.EnsureStartupTask(false);
            using (var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Null(run.GetValue("BrimetoAppUpdater"));
        }
    }
}
