/*
 * Office template folders as Windows records them: each Office version's Excel options may name
 * a personal templates folder, the user's default template folder lies under the roaming
 * profile, and the common settings may name a shared (workgroup) templates folder.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace OwnACCL
{
    internal static class OfficeUpdater
    {
        /// <summary>
        /// Personal folders first, then the default one, then shared ones if asked for. With create
        /// set, missing folders are created; otherwise only existing folders are returned.
        /// </summary>
        internal static IEnumerable<string> GetOfficeTemplateLocations(bool create, bool includeShared)
        {
            using (var office = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office"))
            {
                var versions = office?.GetSubKeyNames() ?? new string[0];
                var locations = versions.Select(v => ReadValue(office, $@"{v}\Excel\Options", "PersonalTemplates")).ToList();
                locations.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Templates"));
                if (includeShared) locations.AddRange(versions.Select(v => ReadValue(office, $@"{v}\Common\General", "SharedTemplates")));
                locations = locations.Where(l => !string.IsNullOrWhiteSpace(l)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (create) locations.ForEach(l => Directory.CreateDirectory(l));
                return locations.Where(Directory.Exists).ToList();
            }
        }

        static string ReadValue(RegistryKey office, string path, string name)
        {
            using (var key = office.OpenSubKey(path))
            {
                return key?.GetValue(name) is string location ? Environment.ExpandEnvironmentVariables(location) : null;
            }
        }
    }
}
