/*
 * Code-behind for the outdated-app dialog: resource setup, then markup loading.
 */
using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
	public partial class AppIsOutdatedDialog : UserControl
	{
		public AppIsOutdatedDialog()
		{
			CMLResources.InitialiseResources(this.Resources);
			this.InitializeComponent();
		}
	}
}
