/*
 * Loads the shared resources into this control's Resources before its markup, so resource
 * references resolve while the XAML loads.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
    /// <summary>
    /// Interaction logic for TrialFlowActive.xaml
    /// </summary>
    public partial class TrialFlowActive : UserControl
    {
        public TrialFlowActive()
        {
            CMLResources.InitialiseResources(Resources);
            InitializeComponent();
        }
    }
}
