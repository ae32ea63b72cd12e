/*
 * Shows the report dialog and offers static entry points that build it for an exception or for
 * feedback, either returning the window or showing it modally and returning its model. The window
 * and its ReporterModel are wired both ways: closing the window lets the model send a pending
 * error report, and the model's FlowEnding closes the window. The constructor registers a style
 * that shows a StackPanel only while the model's Status matches that panel's Tag.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Brimeto.AuthAPI.View
{
    /// <summary>
    /// Interaction logic for ReporterDialog.xaml
    /// </summary>
    public partial class ReporterDialog : MaterialDesignExtensions.Controls.MaterialWindow
    {
        private const string feedbackDefaultTitle = "Feedback Report";
        private const string exceptionDefaultTitle = "Error Report";

        public ReporterDialog()
        {
            CMLResources.InitialiseResources(Resources);

            var reportFlowStateStyle = new Style(typeof(StackPanel));
            reportFlowStateStyle.Setters.Add(new Setter(HorizontalAlignmentProperty, HorizontalAlignment.Center));
            reportFlowStateStyle.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Center));
            reportFlowStateStyle.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));

            // The EqualityConverter receives Status and the panel's own Tag; when it yields true
            // the trigger sets Visible, otherwise the Collapsed setter holds, so each step's panel
            // appears only during its step.
            MultiBinding reportFlowStateStyleBinding = new MultiBinding() { Converter = new EqualityConverter() };
            reportFlowStateStyleBinding.Bindings.Add(new Binding(nameof(ReporterModel.Status))
            {
                Mode = BindingMode.OneWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
            reportFlowStateStyleBinding.Bindings.Add(new Binding("Tag") { RelativeSource = RelativeSource.Self });
            var statusMatchTrigger = new DataTrigger() { Binding = reportFlowStateStyleBinding, Value = true };
            statusMatchTrigger.Setters.Add(new Setter(VisibilityProperty, Visibility.Visible));
            reportFlowStateStyle.Triggers.Add(statusMatchTrigger);

            // Added before InitializeComponent, so the key is present by the time the markup is
            // loaded.
            Resources.Add("ReportFlowStateStyle", reportFlowStateStyle);

            InitializeComponent();
        }

        public ReporterModel Model
        { get { return DataContext as ReporterModel; } }

#pragma warning disable IDE0060 // Eliminar el parámetro no utilizado
        /// <summary>
        /// Title rule: a non-blank customApp wins, giving "Error Report: X"; otherwise the assembly
        /// name and Major.Minor.Build are appended, dropping the revision; with neither, the bare
        /// default title stays.
        /// </summary>
        private static ReporterDialog GetReporterDialog(Exception ex, AssemblyName assemblyName, string customApp, string defaultTitle)
        {
            var reporterModel = new ReporterModel()
            {
                Exception = ex
            };
            var reporter = new ReporterDialog() { DataContext = reporterModel };
            // Closed runs DialogClosing and FlowEnding runs Close; after a finished send Status is
            // Step3ThankYou, so this close does not send again.
            reporter.Closed += reporterModel.DialogClosing;
            reporterModel.FlowEnding += reporter.FlowEnding;

            reporterModel.WindowTitle = defaultTitle;

            if (!string.IsNullOrWhiteSpace(customApp))
            {
                reporterModel.WindowTitle = $"{defaultTitle}: {customApp}";
            }
            else if (assemblyName != null)
            {
                var name = assemblyName.Name;
                var version = assemblyName.Version;
                reporterModel.WindowTitle = $"{defaultTitle}: {name} v{version.Major}.{version.Minor}.{version.Build}";
            }

            return reporter;
        }

        public static ReporterDialog GetExceptionReporter(Exception ex, string customApp = null)
        {
            // GetCallingAssembly is called in the public method so it names the caller's assembly;
            // inside GetReporterDialog it would return this assembly instead.
            var callingAssembly = Assembly.GetCallingAssembly().GetName();
            return GetReporterDialog(ex, callingAssembly, customApp, exceptionDefaultTitle);
        }

        public static ReporterModel ReportException(Exception ex, string customApp = null)
        {
            var callingAssembly = Assembly.GetCallingAssembly().GetName();
            var reporter = GetReporterDialog(ex, callingAssembly, customApp, exceptionDefaultTitle);
            // ShowDialog blocks until the window closes, so the returned model already holds the
            // final Status and the user's input.
            reporter.ShowDialog();
            return reporter.Model;
        }

        public static ReporterDialog GetFeedbackReporter(string customApp = null)
        {
            var callingAssembly = Assembly.GetCallingAssembly().GetName();
            return GetReporterDialog(null, callingAssembly, customApp, feedbackDefaultTitle);
        }

        public static ReporterModel ReportFeedback(string customApp = null)
        {
            var callingAssembly = Assembly.GetCallingAssembly().GetName();
            var reporter = GetReporterDialog(null, callingAssembly, customApp, feedbackDefaultTitle);
            reporter.ShowDialog();
            return reporter.Model;
        }
#pragma warning restore IDE0060 // Eliminar el parámetro no utilizado

        private void FlowEnding(object sender, EventArgs e)
        {
            Close();
        }
    }
}
