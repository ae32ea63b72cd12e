using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Brimeto.Launcher;
using Microsoft.Win32;
using Xunit;

namespace Brimeto.Tests
{
    public class LauncherTests
    {
        // A name no launcher matches lets the scan reach types with WPF fields, which Mono cannot
        // load, so only matches and the blank name are shown here.
        [Theory]
        [InlineData("NORRALINplotman-beta", "PlotMan")]
        [InlineData("", null)]
        public void AppNameIsMatchedToItsLauncher(string appName, string launcherName)
        {
            Assert.Equal(launcherName, AbstractAppLauncher.GetAppLauncher(appName)?.AppName);
        }

        // A shell script named acad.exe stands in for AutoCAD: it writes the arguments it was
        // started with beside itself. The registry records three releases: the newest one's
        // folder has no acad.exe, R24.1 is plain AutoCAD, and R23.1 also holds Civil 3D (its C3D folder).
        [Theory]
        [InlineData("PlotMan", new[] { "a" }, "R24.1", "/Product ACAD -- a /NORRALINRun:PlotMan")]
        [InlineData("PSED", null, "R23.1", "/Product C3D -- /NORRALINRun:PSED")]
        public void AutoCADAppStartsInTheNewestRecordedInstallationOfItsVariant(string appName, string[] args, string release, string commandLine)
        {
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var releases = new[] { "R25.0", "R24.1", "R23.1" };
            using (var autocad = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Autodesk\AutoCAD"))
            {
                foreach (var r in releases)
                {
                    var folder = Directory.CreateDirectory(Path.Combine(root, r)).FullName;
                    if (r == "R23.1") Directory.CreateDirectory(Path.Combine(folder, "C3D"));
                    if (r != "R25.0") File.WriteAllText(Path.Combine(folder, "acad.exe"), "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/args.txt\"\n");
                    if (r != "R25.0") Process.Start("chmod", "+x " + Path.Combine(folder, "acad.exe")).WaitForExit();
                    using (var key = autocad.CreateSubKey(r + @"\ACAD-0001:409")) key.SetValue("AcadLocation", folder);
                }
            }
            try
            {
                Assert.True(AbstractAppLauncher.GetAppLauncher(appName).Start(args));
                var written = Path.Combine(root, release, "args.txt");
                for (int i = 0; i < 100 && !File.Exists(written); i++) Thread.Sleep(100);
                Assert.Equal(commandLine, File.ReadAllText(written).Trim());
                Assert.False(AbstractAppLauncher.GetAppLauncher("LeGen").Start(), "no Revit is recorded");
            }
            finally
            {
                using (var autocad = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Autodesk\AutoCAD", true))
                    foreach (var r in releases) autocad.DeleteSubKeyTree(r);
                Directory.Delete(root, true);
            }
        }
    }
}
