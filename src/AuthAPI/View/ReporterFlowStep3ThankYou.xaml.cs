/*
 * Code-behind for the reporter thank-you step: resource setup, then markup loading.
 */
using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
	public partial class ReporterFlowStep3ThankYou : UserControl
	{
		public ReporterFlowStep3ThankYou()
		{
			CMLResources.InitialiseResources(this.Resources);
			this.InitializeComponent();
		}
	}
}
