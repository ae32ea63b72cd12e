/*
 * Email step control that hands keyboard focus to its email text box whenever the control itself
 * is focused.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Brimeto.AuthAPI.View
{
	public partial class LoginFlowStep1Email : UserControl
	{
		private LoginFlowModel Model
		{
			get
			{
				return base.DataContext as LoginFlowModel;
			}
		}

		public LoginFlowStep1Email()
		{
			CMLResources.InitialiseResources(this.Resources);
			this.InitializeComponent();
			this.GotFocus += this.LoginFlowStep1Email_GotFocus;
		}

		private void LoginFlowStep1Email_GotFocus(object sender, RoutedEventArgs e)
		{
			// GotFocus bubbles up from children, so focus landing on the text box is ignored here.
			if (e.OriginalSource != this) return;
			FocusManager.SetFocusedElement(FocusManager.GetFocusScope(this), this.LoginFlowStep1EmailTextBox);
		}
	}
}
