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
        internal static List<Tuple<string, string, string>> GetZwCADVersions()
        {
            var versions = new List<Tuple<string, string, string>>();
            var zwcadkey = @"Software/ZWSOFT/ZWCAD";
            var k0 = RegistryHelper.GetRegistryKey(zwcadkey, false);
            if (k0 != null)
            {
                var k0names = k0.GetSubKeyNames();
                foreach (var k0name in k0names)
                {
                    var k1 = k0.OpenSubKey(k0name);
                    if (k1 == null)
                    {
                        continue;
                    }
                    var k1names = k1.GetSubKeyNames();
                    foreach (var k1name in k1names)
                    {
                        var k2 = k1.OpenSubKey(k1name);
                        if (k2 == null)
                        {
                            continue;
                        }
                        k2.Close();
                        var versionTuple = new Tuple<string, string, string>(k0name, k1name, string.Format("{0}/{1}/{2}", zwcadkey, k0name, k1name));
                        versions.Add(versionTuple);
                    }
                    k1.Close();
                }
                k0.Close();
            }
            return versions;
        }

        internal static void RegisterZwCADCommands(JObject jsonApp, string bundleDir)
        {
            var versions = GetZwCADVersions();
            var helpString = "";
            if (jsonApp.ContainsKey("full_name")) helpString = (string)jsonApp["full_name"];

            foreach (var zwpToken in (JArray)jsonApp["zwcad_plugins"])
            {
                var zwpjo = zwpToken as JObject;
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
                    var loaderPath = Path.Combine(bundleDir, "Contents", "Windows", string.Format("zwcad{0}", zwcad.Item1), dllName);
                    if (!File.Exists(loaderPath))
                    {
                        cmdKey.Close();
                        continue;
                    }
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
