using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using GARVANEX;

namespace Brimeto.AuthAPI.View
{
	public partial class LoginFlowDialog : UserControl, IComponentConnector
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
			// Each step panel starts collapsed and becomes visible only while Status equals the
			// panel's Tag.
			Style container_style = new Style(typeof(StackPanel));
			container_style.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center));
			container_style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
			container_style.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
			MultiBinding multi_binding_1 = new MultiBinding();
			multi_binding_1.Converter = new EqualityConverter();
			multi_binding_1.Bindings.Add(new Binding("Status")
			{
				Mode = BindingMode.OneWay,
				UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
			});
			multi_binding_1.Bindings.Add(new Binding("Tag")
			{
				RelativeSource = RelativeSource.Self
			});
			DataTrigger trigger_1 = new DataTrigger
			{
				Value = true,
				Binding = multi_binding_1
			};
			trigger_1.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible));
			container_style.Triggers.Add(trigger_1);
			// Focus moves to the email step whenever it becomes visible.
			DataTrigger trigger_2 = new DataTrigger
			{
				Value = true,
				Binding = new Binding("IsVisible")
				{
					ElementName = "LoginFlowStep1Container"
				}
			};
			trigger_2.Setters.Add(new Setter(FocusManager.FocusedElementProperty, new Binding
			{
				ElementName = "LoginFlowStep1Container"
			}));
			container_style.Triggers.Add(trigger_2);
			this.Resources.Add("LoginFlowStateStyle", container_style);
			// The style must be in Resources before InitializeComponent, because the XAML looks it
			// up as a StaticResource.
			this.InitializeComponent();
			// Status is set to Email after the view is built so the trigger shows the email step
			// first instead of Processing.
			this.Model.Status = LoginFlowState.Email;
		}
	}
}
