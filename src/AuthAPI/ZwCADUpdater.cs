/*
 * Registers the managed ZWCAD plug-ins listed in an app's JSON by writing loader values into the
 * registry under each installed ZWCAD version and locale. GetZwCADVersions walks the version and
 * locale subkeys under the ZWCAD root. RegisterZwCADCommands then pairs each valid plug-in entry
 * with each version found, and writes values only where the bundle holds a DLL for that version.
 */
using Brimeto.Utils;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.IO;

namespace Brimeto.AuthAPI
{
    class ZwCADUpdater
    {
        /// <summary>
        /// Each tuple holds the version subkey name, the locale subkey name and the full key path
        /// joined with slashes. A missing root gives an empty list.
        /// </summary>
        internal static List<Tuple<string, string, string>> GetZwCADVersions()
        {
            var versions = new List<Tuple<string, string, string>>();
            var zwcadkey = @"Software/ZWSOFT/ZWCAD";
            var zwcadRoot = RegistryHelper.GetRegistryKey(zwcadkey, false);
            if (zwcadRoot != null)
            {
                var versionNames = zwcadRoot.GetSubKeyNames();
                foreach (var versionName in versionNames)
                {
                    var versionKey = zwcadRoot.OpenSubKey(versionName);
                    if (versionKey == null)
                    {
                        continue;
                    }
                    var localeNames = versionKey.GetSubKeyNames();
                    foreach (var localeName in localeNames)
                    {
                        var localeKey = versionKey.OpenSubKey(localeName);
                        if (localeKey == null)
                        {
                            continue;
                        }
                        // The locale key is opened only to check that it can be opened, then
                        // closed at once.
                        localeKey.Close();
                        var versionTuple = new Tuple<string, string, string>(versionName, localeName, string.Format("{0}/{1}/{2}", zwcadkey, versionName, localeName));
                        versions.Add(versionTuple);
                    }
                    versionKey.Close();
                }
                zwcadRoot.Close();
            }
            return versions;
        }

        internal static void RegisterZwCADCommands(JObject jsonApp, string bundleDir)
        {
            var versions = GetZwCADVersions();
            var helpString = "";
            // DESCRIPTION falls back to an empty string when full_name is absent.
            if (jsonApp.ContainsKey("full_name")) helpString = (string)jsonApp["full_name"];

            foreach (var zwpToken in (JArray)jsonApp["zwcad_plugins"])
            {
                var zwpjo = zwpToken as JObject;
                // Entries that are not objects, or that lack name or dll, are skipped.
                if (zwpjo == null || new string[] { "name", "dll" }.Any(x => !zwpjo.ContainsKey(x)))
                {
                    continue;
                }
                var commandName = (string)zwpjo["name"];
                var dllName = (string)zwpjo["dll"];
                foreach (var zwcad in versions)
                {
                    var zwkey = string.Format("{0}/Applications/{1}", zwcad.Item3, commandName);
                    var cmdKey = RegistryHelper.GetRegistryKey(zwkey, true);
                    // For example, a version subkey named Base and a dll named Plugin.dll give
                    // bundleDir/Contents/Windows/zwcadBase/Plugin.dll.
                    var loaderPath = Path.Combine(bundleDir, "Contents", "Windows", string.Format("zwcad{0}", zwcad.Item1), dllName);
                    if (!File.Exists(loaderPath))
                    {
                        cmdKey.Close();
                        continue;
                    }
                    // These values are written only once the DLL has been found; on the skip path
                    // the key is just closed.
                    cmdKey.SetValue("LOADCTRLS", 2, RegistryValueKind.DWord);
                    cmdKey.SetValue("MANAGED", 1, RegistryValueKind.DWord);
                    cmdKey.SetValue("DESCRIPTION", helpString, RegistryValueKind.String);
                    cmdKey.SetValue("LOADER", loaderPath, RegistryValueKind.String);
                    cmdKey.Close();
                }
            }
        }
    }
}
