/*
 * Fills Resources with the shared resource set first and then loads the markup, whose resource
 * lookups depend on those entries.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
    /// <summary>
    /// Interaction logic for TrialFlowNotAvailable.xaml
    /// </summary>
    public partial class TrialFlowNotAvailable : UserControl
    {
        public TrialFlowNotAvailable()
        {
            CMLResources.InitialiseResources(Resources);
            InitializeComponent();
        }
    }
}
