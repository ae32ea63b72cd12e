/*
 * Reads, writes and deletes string settings under the current user's registry hive, beneath
 * Software/Brimeto/<product>. Each public method splits a setting path into a parent key and a
 * last segment, then opens the parent through GetRegistryKey. That walk either returns null on a
 * missing segment or, when writable, creates the missing segment. Every opened key is closed
 * before returning, except the one handed back by GetSettingKey and GetRegistryKey, which the
 * caller must close.
 */
using System;
using System.Linq;
using Microsoft.Win32;

namespace Brimeto.Utils
{
    /// <summary>
    /// Settings live under HKEY_CURRENT_USER Software/Brimeto/&lt;product&gt;. Setting paths
    /// accept '/' or '\\' as separators, and the last segment names the value or key.
    /// </summary>
    public sealed class RegistryHelper
    {
        public RegistryHelper(string product)
        {
            Product = product;
        }

        public string Product { get; private set; }

        /// <summary>
        /// A trailing separator, as in "Prefs/", leaves an empty basename, so the key's default
        /// value is read.
        /// </summary>
        public string GetProductSetting(string setting)
        {
            if (setting == null) return null;
            var parent = GetParentPath(setting);
            string name = GetBasename(setting);
            var productKey = GetProductSettingKey(Product, parent);
            if (productKey == null) return null;
            var ret = (string)productKey.GetValue(name, null);
            productKey.Close();
            return ret;
        }

        /// <summary>
        /// Opening the key as writable creates any missing parent keys, even when the value is only
        /// being removed.
        /// </summary>
        public void SetProductSetting(string setting, string value)
        {
            if (setting == null) return;
            var parent = GetParentPath(setting);
            string name = GetBasename(setting);
            var productKey = GetProductSettingKey(Product, parent, writable: true);
            if (productKey != null && value == null)
            {
                productKey.DeleteValue(name, false);
            }
            else
            {
                productKey.SetValue(name, value, RegistryValueKind.String);
            }
            productKey.Close();
        }

        public bool DeleteProductSetting(string setting)
        {
            return DeleteProductSettingKey(Product, setting);
        }

        /// <summary>
        /// An empty or null setting addresses the product key itself, so the whole product subtree
        /// is removed.
        /// </summary>
        static bool DeleteProductSettingKey(string product, string setting = "")
        {
            if (setting == null) setting = "";
            // For example, "Prefs\\" becomes "Prefs", giving parent "Software/Brimeto/<product>"
            // and name "Prefs".
            setting = setting.Replace('\\', '/').TrimEnd('/');
            string path = $"Software/Brimeto/{product}/{setting}";
            path = path.TrimEnd('/');
            string parentPath = GetParentPath(path);
            string name = GetBasename(path);
            var parent = GetRegistryKey(parentPath, writable: false);
            // return false if key does not exist
            if (parent == null || !parent.GetSubKeyNames().Contains(name, StringComparer.OrdinalIgnoreCase)) { parent?.Close(); return false; }
            parent.Close();
            // The existence check above runs read-only so that a missing parent is never created;
            // only then is the key reopened writable for the delete.
            parent = GetRegistryKey(parentPath, writable: true);
            parent.DeleteSubKeyTree(name, false);
            parent.Close();
            return true;
        }

        public RegistryKey GetSettingKey(string setting = "", bool writable = false)
        {
            return GetProductSettingKey(Product, setting, writable);
        }

        static RegistryKey GetProductSettingKey(string product, string setting = "", bool writable = false)
        {
            string path = $"Software/Brimeto/{product}/{setting}";
            return GetRegistryKey(path, writable: writable);
        }

        /// <summary>
        /// For example, "a/b/c" yields "a/b", and "a/b/" also yields "a/b" because the dropped
        /// trailing segment is the empty one.
        /// </summary>
        static string GetParentPath(string path)
        {
            var parts = path.Replace('\\', '/').Split('/').ToList();
            string last = parts.Last();
            parts.RemoveAll(s => string.IsNullOrWhiteSpace(s));
            // Re-adding an empty last segment makes the removal below drop it instead of the real
            // key name.
            if (string.IsNullOrWhiteSpace(last)) parts.Add("");
            if (parts.Count > 0) parts.RemoveAt(parts.Count - 1);
            return string.Join("/", parts);
        }

        static string GetBasename(string path)
        {
            return path.Replace('\\', '/').Split('/').Last();
        }

        public static RegistryKey GetRegistryKey(string path, bool writable = false)
        {
            string[] nodes = { };
            path = path.Replace('\\', '/').TrimEnd('/');
            if (path != null) nodes = path.Split('/');
            var key = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Default);
            var lastKey = key;
            foreach (var node in nodes)
            {
                // Subkey names are compared upper-cased, matching the registry's case-insensitive
                // names.
                var subNames = lastKey.GetSubKeyNames().Select(x => x.ToUpperInvariant());
                bool doesnotexist = !subNames.Contains(node.ToUpperInvariant());
                if (doesnotexist)
                {
                    // In read-only mode a missing segment ends the walk with null; in writable
                    // mode it is created and then opened.
                    if (!writable) { lastKey.Close(); return null; }
                    else lastKey.CreateSubKey(node).Close();
                }
                // Each intermediate key is closed once its child is opened, so only the final key
                // stays open.
                var next = lastKey.OpenSubKey(node, writable: writable);
                lastKey.Close();
                lastKey = next;
            }
            return lastKey;
        }
    }
}
