/*
 * Code-behind for a user control that merges the shared theme into its resources, then loads its
 * XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
    public partial class BrimetoAppListing : UserControl
    {
        public BrimetoAppListing()
        {
            CMLResources.InitialiseResources(Resources);
            InitializeComponent();
        }
    }
}
