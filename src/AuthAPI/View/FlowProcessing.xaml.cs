/*
 * Code-behind for the processing view: resource setup, then markup loading.
 */
using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
	public partial class FlowProcessing : UserControl
	{
		public FlowProcessing()
		{
			CMLResources.InitialiseResources(this.Resources);
			this.InitializeComponent();
		}
	}
}
