using System.Windows.Controls;
using System.Windows.Markup;
using GARVANEX;

namespace Brimeto.AuthAPI.View
{
	public partial class AppIsOutdatedDialog : UserControl, IComponentConnector
	{
		public AppIsOutdatedDialog()
		{
			// Resources are initialised before InitializeComponent so the XAML can use them.
			CMLResources.InitialiseResources(this.Resources);
			this.InitializeComponent();
		}
	}
}
