/*
 * Code-behind for the reporter email step: resource setup, then markup loading.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
	public partial class ReporterFlowStep1Email : UserControl
	{
		public ReporterFlowStep1Email()
		{
			CMLResources.InitialiseResources(this.Resources);
			this.InitializeComponent();
		}
	}
}
