/*
 * Opens a window whose DataContext is a fresh ProgressModel without a lease manager, set after the
 * shared resources and the markup are loaded; Model returns that context, or null once it is
 * replaced by an object of another type.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using PropertyChanged;

namespace Brimeto.AuthAPI.View
{
    /// <summary>
    /// Interaction logic for ProgressDialog.xaml
    /// </summary>
    public partial class ProgressDialog : MaterialDesignExtensions.Controls.MaterialWindow
    {
        public ProgressDialog()
        {
            CMLResources.InitialiseResources(Resources);
            InitializeComponent();
            DataContext = new ProgressModel();
        }

        public ProgressModel Model
        { get { return DataContext as ProgressModel; } }
    }
}
