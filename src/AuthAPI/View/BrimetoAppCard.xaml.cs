/*
 * Code-behind for a user control that merges the shared theme into its resources and defines an
 * attached ShownFromApp flag, false by default, that any UIElement can carry.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
    public partial class BrimetoAppCard : UserControl
    {
        public static readonly DependencyProperty ShownFromAppProperty = DependencyProperty.RegisterAttached("ShownFromApp", typeof(bool), typeof(BrimetoAppCard), new PropertyMetadata(false));
        public BrimetoAppCard()
        {
            // The theme is merged before InitializeComponent so that resources the XAML refers to
            // can already be resolved when it loads.
            CMLResources.InitialiseResources(Resources);
            InitializeComponent();
        }
        public static void SetShownFromApp(UIElement element, bool value)
        {
            element.SetValue(ShownFromAppProperty, value);
        }

        public static bool GetShownFromApp(UIElement element)
        {
            return (bool)element.GetValue(ShownFromAppProperty);
        }
    }
}
