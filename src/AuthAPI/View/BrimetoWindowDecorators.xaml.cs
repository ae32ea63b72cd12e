/*
 * Code-behind for a user control that gets the shared theme before its XAML loads, and defines an
 * attached ShowLicenseStatus flag that any UIElement can carry.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
    public partial class BrimetoWindowDecorators : UserControl
    {
        /// <summary>
        /// The default is true, so an element that never sets the flag reads true from
        /// GetShowLicenseStatus.
        /// </summary>
        public static readonly DependencyProperty ShowLicenseStatusProperty = DependencyProperty.RegisterAttached("ShowLicenseStatus", typeof(bool), typeof(BrimetoWindowDecorators), new PropertyMetadata(true));

        public BrimetoWindowDecorators()
        {
            CMLResources.InitialiseResources(Resources);
            InitializeComponent();
        }

        public static void SetShowLicenseStatus(UIElement element, bool value)
        {
            element.SetValue(ShowLicenseStatusProperty, value);
        }

        public static bool GetShowLicenseStatus(UIElement element)
        {
            return (bool)element.GetValue(ShowLicenseStatusProperty);
        }
    }
}
