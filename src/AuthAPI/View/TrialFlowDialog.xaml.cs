/*
 * Hosts the trial flow panels and shows only the panel whose Tag equals the shared model's Status.
 * The constructor builds a StackPanel style in code and registers it under a resource key. It then
 * sets the data context and only after that loads the XAML, which relies on both.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace Brimeto.AuthAPI.View
{
    /// <summary>
    /// Wrapper for TrialFlowAvailable -> Active -> NotAvailable to manage visual trial flow
    /// </summary>
    public partial class TrialFlowDialog : UserControl
    {
        public TrialFlowDialog()
        {
            CMLResources.InitialiseResources(Resources);
            // Panels start collapsed, and the trigger below makes a panel visible only when the
            // match holds, so if no Tag equals Status nothing is shown.
            var stepPanelStyle = new Style(typeof(StackPanel));
            stepPanelStyle.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center));
            stepPanelStyle.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
            stepPanelStyle.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));

            //Bind Tag to Status for showing the correct widget
            var multiBinding = new MultiBinding
            {
                Converter = new EqualityConverter()
            };
            multiBinding.Bindings.Add(new Binding("Status") { Mode = BindingMode.OneWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
            // Self refers to each styled StackPanel, so every panel compares its own Tag with the
            // same Status value, and EqualityConverter decides whether they match.
            multiBinding.Bindings.Add(new Binding("Tag") { RelativeSource = RelativeSource.Self });
            var trigger = new DataTrigger { Value = true, Binding = multiBinding };
            trigger.Setters.Add(new Setter(VisibilityProperty, Visibility.Visible));
            stepPanelStyle.Triggers.Add(trigger);

            //Set focus to container
            var focusAvailableStepTrigger = new DataTrigger { Value = true, Binding = new Binding("IsVisible") { ElementName = "TrialFlowStep1Container" } };
            // Whenever the element named TrialFlowStep1Container becomes visible, focus within its
            // scope moves to that element.
            focusAvailableStepTrigger.Setters.Add(new Setter(FocusManager.FocusedElementProperty, new Binding { ElementName = "TrialFlowStep1Container" }));
            stepPanelStyle.Triggers.Add(focusAvailableStepTrigger);

            // This is registered before InitializeComponent so that the key already exists when
            // the markup is parsed.
            Resources.Add("LoginFlowStateStyle", stepPanelStyle);
            // Every instance shares the static TrialFlowModel.Model, so one Status change drives
            // every dialog built this way.
            DataContext = TrialFlowModel.Model;
            InitializeComponent();
        }
    }
}
