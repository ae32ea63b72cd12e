/*
 * Merges just three dictionaries (converters, theme colours and theme styles) into Resources
 * instead of the full shared set, then loads the XAML that uses them.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
    /// <summary>
    /// Interaction logic for UserStatusWindowDecorator.xaml
    /// </summary>
    public partial class UserStatusWindowDecorator : UserControl
    {
        public UserStatusWindowDecorator()
        {
            CMLResources.AddResourceDictionaries(Resources, new string[] { "View/WPFConverters.xaml", "View/BrimetoThemeColours.xaml", "View/BrimetoThemeStyles.xaml" });
            InitializeComponent();

        }
    }
}
