/*
 * Code-behind for the token step: resource setup, then markup loading.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
	public partial class LoginFlowStep2Token : UserControl
	{
		public LoginFlowStep2Token()
		{
			CMLResources.InitialiseResources(this.Resources);
			this.InitializeComponent();
		}
	}
}
