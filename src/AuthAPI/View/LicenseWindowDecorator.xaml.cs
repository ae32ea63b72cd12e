/*
 * Builds a header control with a panel style tied to the data's Application.GUIStatus, a button
 * style derived from a shared one, and a help button that opens a context menu taken from
 * resources. Both styles are added before InitializeComponent so the markup can resolve them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Brimeto.AuthAPI.View
{
    /// <summary>
    /// Interaction logic for LicenseWindowDecorator.xaml
    /// </summary>
    public partial class LicenseWindowDecorator : UserControl
    {
        public LicenseWindowDecorator()
        {
            CMLResources.InitialiseResources(Resources);

            var decoratorTextStyle = new Style(typeof(Panel));
            decoratorTextStyle.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed));

            // A Panel stays Collapsed unless the EqualityConverter reports that
            // Application.GUIStatus equals the panel's own Tag.
            MultiBinding guiStatusMatchesTagBinding = new MultiBinding() { Converter = new EqualityConverter() };
            guiStatusMatchesTagBinding.Bindings.Add(new Binding("Application.GUIStatus")
            {
                Mode = BindingMode.OneWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
            guiStatusMatchesTagBinding.Bindings.Add(new Binding("Tag") { RelativeSource = RelativeSource.Self });
            var statusMatchTrigger = new DataTrigger() { Value = true, Binding = guiStatusMatchesTagBinding };
            statusMatchTrigger.Setters.Add(new Setter(VisibilityProperty, Visibility.Visible));
            decoratorTextStyle.Triggers.Add(statusMatchTrigger);

            Resources.Add("GUIStateStyle", decoratorTextStyle);

            // FindResource throws when the base style key is missing, so that style must be
            // reachable once InitialiseResources has run.
            Resources.Add("Brimeto.LicenseWindowDecorator.WindowButtonStyle.Normal", new Style(typeof(Button),
                FindResource("Brimeto.WindowButton.Normal") as Style));

            InitializeComponent();
        }

        private void HelpButton_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;

            if (HelpButton.TryFindResource("HelpMenuResource") is ContextMenu buttonMenu)
            {
                // A context menu is not part of the button's visual tree and does not inherit its
                // DataContext; copying it lets the menu's bindings see the button's data.
                buttonMenu.DataContext = HelpButton.DataContext;

                buttonMenu.Style = TryFindResource("BrimetoMenuStyle") as Style;
                buttonMenu.Background = TryFindResource("BrimetoBackgroundBrush") as Brush;

                buttonMenu.IsOpen = true;
            }
        }
    }
}
