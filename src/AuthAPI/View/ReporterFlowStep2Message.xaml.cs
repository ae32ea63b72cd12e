/*
 * Code-behind for the reporter message step: resource setup, then markup loading.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
	public partial class ReporterFlowStep2Message : UserControl
	{
		public ReporterFlowStep2Message()
		{
			CMLResources.InitialiseResources(this.Resources);
			this.InitializeComponent();
		}
	}
}
