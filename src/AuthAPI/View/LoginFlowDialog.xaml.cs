/*
 * Hosts the login flow. The constructor creates the model and builds a style in code that keeps a
 * step panel collapsed unless the model's Status matches the panel's Tag. It registers that style
 * before the markup loads and then moves the flow to its first step.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Brimeto.AuthAPI.View
{
	public partial class LoginFlowDialog : UserControl
	{
		private LoginFlowModel Model
		{
			get
			{
				return base.DataContext as LoginFlowModel;
			}
		}

		public LoginFlowDialog()
		{
			base.DataContext = new LoginFlowModel();
			CMLResources.InitialiseResources(this.Resources);
			Style stepPanelStyle = new Style(typeof(StackPanel));
			stepPanelStyle.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center));
			stepPanelStyle.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
			stepPanelStyle.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
			// Feeds the model's Status and the panel's own Tag to the converter, and the trigger
			// below shows the panel when the converter yields true.
			MultiBinding statusMatchesTagBinding = new MultiBinding();
			statusMatchesTagBinding.Converter = new EqualityConverter();
			statusMatchesTagBinding.Bindings.Add(new Binding("Status")
			{
				Mode = BindingMode.OneWay,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
			});
			statusMatchesTagBinding.Bindings.Add(new Binding("Tag")
			{
				RelativeSource = RelativeSource.Self
			});
			DataTrigger statusMatchTrigger = new DataTrigger
			{
				Value = true,
				Binding = statusMatchesTagBinding
			};
			statusMatchTrigger.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible));
			stepPanelStyle.Triggers.Add(statusMatchTrigger);
			// When the element named LoginFlowStep1Container is visible, this makes it the focused
			// element of the styled panel's focus scope.
			DataTrigger focusEmailStepTrigger = new DataTrigger
			{
				Value = true,
				Binding = new Binding("IsVisible")
				{
					ElementName = "LoginFlowStep1Container"
				}
			};
			focusEmailStepTrigger.Setters.Add(new Setter(FocusManager.FocusedElementProperty, new Binding
			{
				ElementName = "LoginFlowStep1Container"
			}));
			stepPanelStyle.Triggers.Add(focusEmailStepTrigger);
			this.Resources.Add("LoginFlowStateStyle", stepPanelStyle);
			this.InitializeComponent();
			// Set after the markup loads. The model starts as Processing, so this changes Status
			// and brings up the email step.
			this.Model.Status = LoginFlowState.Email;
		}
	}
}
