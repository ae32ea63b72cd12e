/*
 * Loads WPF resource dictionaries by pack URI from the executing assembly and caches each one by
 * its relative path, so controls share one instance per name instead of reloading the XAML.
 * GetTheme builds one theme dictionary on first use, merging three more dictionaries into it.
 * InitialiseResources attaches that same theme to a control's resources.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Windows;

namespace Brimeto.AuthAPI.View
{
    public static class CMLResources
    {
        private static ResourceDictionary _theme = null;
        private static string _ass = null;
        /// <summary>
        /// Worked out on first read; this name is the assembly part of every pack URI that
        /// GetResourceDictionary builds.
        /// </summary>
        public static string Assembly
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_ass))
                    _ass = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
                return _ass;
            }
        }

        /// <summary>
        /// Once a path is cached, later calls with that path return the same dictionary object, so
        /// one instance can be merged into many controls.
        /// </summary>
        private static Dictionary<string, ResourceDictionary> _cache = new Dictionary<string, ResourceDictionary>();

        public static void InitialiseResources(ResourceDictionary resources)
        {
            resources.MergedDictionaries.Add(GetTheme());
        }

        public static void AddResourceDictionaries(ResourceDictionary resources, string resourceDictionary)
        {
            resources.MergedDictionaries.Add(GetResourceDictionary(resourceDictionary));
        }
        public static void AddResourceDictionaries(ResourceDictionary resources, string[] resourceDictionaries)
        {
            foreach (var dict in resourceDictionaries)
                resources.MergedDictionaries.Add(GetResourceDictionary(dict));
        }

        public static ResourceDictionary GetTheme()
        {
            if (_theme == null)
            {
                _theme = GetResourceDictionary("View/BrimetoTheme.xaml");
                foreach (var d in new string[] { "View/WPFConverters.xaml", "View/BrimetoThemeColours.xaml", "View/BrimetoThemeStyles.xaml", })
                    _theme.MergedDictionaries.Add(GetResourceDictionary(d));
            }
            return _theme;
        }
        public static ResourceDictionary GetResourceDictionary(string name)
        {
            if (!_cache.ContainsKey(name))
                _cache[name] = new ResourceDictionary() { Source = new System.Uri($"pack://application:,,,/{Assembly};component/{name}", System.UriKind.Absolute) };
            return _cache[name];
        }
    }
}
