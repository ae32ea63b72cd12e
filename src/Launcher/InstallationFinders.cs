/*
 * Finds the newest AutoCAD and Revit installations as their installers record them in the
 * registry: HKLM SOFTWARE\Autodesk\<product>\<release>\<product key> holds the install folder,
 * and release names read as numbers after an optional "R" (R24.1 for AutoCAD, 2022 for Revit).
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace OwnACCL
{
    internal class AutoCADInstallation
    {
        /// <summary>
        /// The /Product values of AutoCAD-based variants, which are also the names of their
        /// folders inside the AutoCAD install folder.
        /// </summary>
        internal static class Variants
        {
            internal const string Civil3D = "C3D";
        }

        internal string AcadExe { get; set; }
    }

    internal class RevitInstallation
    {
        internal string RevitExe { get; set; }
    }

    internal static class AutoCADFinder
    {
        /// <summary>
        /// A blank variant takes any AutoCAD; a variant also needs its folder beside acad.exe.
        /// Null when no recorded installation has its executable on disk.
        /// </summary>
        internal static AutoCADInstallation GetLatest(string variant)
        {
            var exe = InstallFolders("AutoCAD", "AcadLocation")
                .Where(f => string.IsNullOrWhiteSpace(variant) || Directory.Exists(Path.Combine(f, variant)))
                .Select(f => Path.Combine(f, "acad.exe")).FirstOrDefault(File.Exists);
            return exe == null ? null : new AutoCADInstallation { AcadExe = exe };
        }

        /// <summary>
        /// Install folders, newest release first.
        /// </summary>
        internal static IEnumerable<string> InstallFolders(string product, string locationValue)
        {
            var folders = new List<Tuple<double, string>>();
            using (var productKey = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Autodesk\{product}"))
            {
                foreach (var release in productKey?.GetSubKeyNames() ?? new string[0])
                {
                    if (!double.TryParse(release.TrimStart('R', 'r'), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) continue;
                    using (var releaseKey = productKey.OpenSubKey(release))
                    {
                        foreach (var install in releaseKey.GetSubKeyNames())
                        {
                            using (var installKey = releaseKey.OpenSubKey(install))
                            {
                                if (installKey.GetValue(locationValue) is string folder) folders.Add(Tuple.Create(number, folder));
                            }
                        }
                    }
                }
            }
            return folders.OrderByDescending(f => f.Item1).Select(f => f.Item2);
        }
    }

    internal static class RevitFinder
    {
        internal static RevitInstallation GetLatest()
        {
            var exe = AutoCADFinder.InstallFolders("Revit", "InstallationLocation").Select(f => Path.Combine(f, "Revit.exe")).FirstOrDefault(File.Exists);
            return exe == null ? null : new RevitInstallation { RevitExe = exe };
        }
    }
}
