/*
 * Loads the shared resources before InitializeComponent, so the XAML's resource references can be
 * resolved during loading.
 */
using System.Windows;
using System.Windows.Controls;

namespace Brimeto.AuthAPI.View
{
    /// <summary>
    /// Interaction logic for UserLoginWidget.xaml
    /// </summary>
    public partial class UserLoginWidget : UserControl
    {
        public UserLoginWidget()
        {
            CMLResources.InitialiseResources(Resources);
            InitializeComponent();
        }
    }
}
