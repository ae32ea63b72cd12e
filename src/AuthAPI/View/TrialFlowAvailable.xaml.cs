using System.Windows.Controls;
using System.Windows.Markup;
using GARVANEX;

namespace Brimeto.AuthAPI.View
{
	public partial class TrialFlowAvailable : UserControl, IComponentConnector
	{
		public TrialFlowAvailable()
		{
			// Resources are initialised before InitializeComponent so the XAML can use them.
			CMLResources.InitialiseResources(this.Resources);
			this.InitializeComponent();
		}
	}
}
