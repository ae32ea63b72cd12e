/*
 * Opens a companion app by name. GetAppLauncher scans this assembly for concrete
 * AbstractAppLauncher subclasses, creates each one and returns the one whose AppName matches the
 * request. Start then opens the app in its host. The AutoCAD, Civil3D and Revit bases find an
 * executable and pass it to StartWithExe, which appends a run switch naming the app. The Excel
 * template base instead opens a template file through the shell.
 */
using Brimeto.AuthAPI;
using OwnACCL;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Brimeto.Launcher
{
    /// <summary>
    /// Each subclass supplies AppName, which is the key GetAppLauncher matches against, and
    /// overrides Start to open the app in its host.
    /// </summary>
    internal abstract class AbstractAppLauncher
    {
        internal abstract AppType AppType
        { get; }

        internal abstract string AppName
        { get; }

        //return false, if app coudn't be opened, true if it got opened, but does NOT say whether it started successful
        internal virtual bool Start(string[] args = null)
        {
            // A launcher that does not override Start cannot open anything, so it reports false.
            return false;
        }

        /// <summary>
        /// Returns false only for a blank exe path. Otherwise it returns true as soon as
        /// Process.Start returns, and a failure to start surfaces as an exception rather than as
        /// false. The arguments are joined with single spaces.
        /// </summary>
        internal bool StartWithExe(string exe, IEnumerable<string> args = null)
        {
            if (!string.IsNullOrWhiteSpace(exe))
            {
                //Build arguments
                var commandLineArgs = new List<string>();
                if (args != null)
                {
                    if(args.Count() > 0) commandLineArgs.AddRange(args);
                }
                // A "--" separator always comes before the run switch, and it is added only if
                // absent, so the AutoCAD path, which already inserted one before its args, does
                // not get a second. Example: PlotMan with args ["a"] gives "/Product ACAD -- a
                // /NORRALINRun:PlotMan", and with no args gives "/Product ACAD --
                // /NORRALINRun:PlotMan".
                if (!commandLineArgs.Contains("--")) commandLineArgs.Add("--");
                commandLineArgs.Add($"/NORRALINRun:{AppName}");
                var processInfo = new ProcessStartInfo(exe, string.Join(" ", commandLineArgs)) { UseShellExecute = false };
                Process.Start(processInfo);
                return true;
            }
            else return false;
        }

        internal static AbstractAppLauncher GetAppLauncher(string appName)
        {
            // A blank name gives null. Every call reflects over the assembly again and creates a
            // new instance of each launcher type until one matches.
            if (string.IsNullOrWhiteSpace(appName)) return null;
            // Nulls are filtered out because GetTypes may return the partial array from a
            // ReflectionTypeLoadException, which holds null for types that failed to load. Each
            // matching type needs a parameterless constructor for Activator.CreateInstance.
            var appLauncherTypes = GetTypes(Assembly.GetExecutingAssembly()).Where(t => t != null && !t.IsAbstract && typeof(AbstractAppLauncher).IsAssignableFrom(t));
            //could be more efficient with a Dictionary<string, AbstractAppLauncher>
            foreach (var aat in appLauncherTypes)
            {
                var al = Activator.CreateInstance(aat) as AbstractAppLauncher;
                // Only the part before the first '-' counts. The upper-case "NORRALIN" is removed
                // before lower-casing, and then both sides are compared in lower case. For
                // example, "NORRALINplotman-x" becomes "plotman" and matches PlotMan. If two
                // AppNames match, the first type enumerated wins.
                if (al.AppName.ToLower() == appName.Split('-').First().Replace("NORRALIN", "").ToLower()) 
                    return al;
            }
            return null; //no matching launcher
        }

        internal static IEnumerable<Type> GetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Keeps the types that did load, so one broken type does not fail the whole
                // lookup.
                return e.Types;
            }
        }
    }

    internal abstract class AbstractWindowsAppLauncher : AbstractAppLauncher
    {
        internal override AppType AppType => AppType.Windows;
    }

    internal abstract class AbstractAutoCADAppLauncher : AbstractAppLauncher
    {
        /// <summary>
        /// Empty means the default product, which Start maps to "ACAD".
        /// </summary>
        internal virtual string AcadVariant => "";
        internal override AppType AppType => AppType.AutoCAD;

        internal override bool Start(string[] args = null)
        {
            var autoCADInstallation = AutoCADFinder.GetLatest(AcadVariant);

            // The separator is added here only when there are args to pass, and StartWithExe adds
            // it otherwise. If no installation is found, AcadExe is null and StartWithExe returns
            // false.
            var arguments = new List<string>() { "/Product", string.IsNullOrWhiteSpace(AcadVariant) ? "ACAD" : AcadVariant };
            if (args != null && args.Length > 0)
            {
                arguments.Add("--");
                arguments.AddRange(args);
            }
            return StartWithExe(autoCADInstallation?.AcadExe, arguments);
        }
    }

    internal abstract class AbstractRevitAppLauncher : AbstractAppLauncher
    {
        internal override AppType AppType => AppType.Revit;

        internal override bool Start(string[] args = null)
        {
            // A null installation gives a null path, so Start returns false. The args go straight
            // to StartWithExe, which appends the separator and the run switch.
            var revitInstallation = RevitFinder.GetLatest();
            return StartWithExe(revitInstallation?.RevitExe, args);
        }
    }

    internal abstract class AbstractCivil3DAppLauncher : AbstractAutoCADAppLauncher
    {
        /// <summary>
        /// Reuses the AutoCAD start path, with the Civil3D variant used both for finding the
        /// installation and as the /Product value.
        /// </summary>
        internal override string AcadVariant => AutoCADInstallation.Variants.Civil3D;
        internal override AppType AppType => AppType.Civil3D;
    }

    internal abstract class AbstractExcelTemplateAppLauncher : AbstractAppLauncher
    {
        internal override AppType AppType => AppType.ExcelTemplate;

        /// <summary>
        /// Ignores args and adds no run switch. The first template directory that holds
        /// TemplateName wins, and the file is opened through the shell so its registered handler
        /// starts. Returns false when no directory has the file.
        /// </summary>
        internal override bool Start(string[] args = null)
        {
            var officeTemplateLocations = OfficeUpdater.GetOfficeTemplateLocations(false, false);
            foreach (var templateDir in officeTemplateLocations)
            {
                var templatePath = Path.Combine(templateDir, TemplateName);
                if (File.Exists(templatePath))
                {
                    var processInfo = new ProcessStartInfo(templatePath) { UseShellExecute = true };
                    Process.Start(processInfo);
                    return true;
                }
            }
            return false;
        }

        internal abstract string TemplateName { get; }
    }

}
