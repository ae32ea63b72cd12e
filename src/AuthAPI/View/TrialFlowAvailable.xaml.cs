/*
 * Code-behind for the trial-available view: resource setup, then markup loading.
 */
using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
	public partial class TrialFlowAvailable : UserControl
	{
		public TrialFlowAvailable()
		{
			CMLResources.InitialiseResources(this.Resources);
			this.InitializeComponent();
		}
	}
}
