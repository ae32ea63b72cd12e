using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using GARVANEX;

namespace Brimeto.AuthAPI.View
{
	public partial class ReporterFlowStep2Message : UserControl, IComponentConnector
	{
		public ReporterFlowStep2Message()
		{
			// Resources are initialised before InitializeComponent so the XAML can use them.
			CMLResources.InitialiseResources(this.Resources);
			this.InitializeComponent();
		}
	}
}
