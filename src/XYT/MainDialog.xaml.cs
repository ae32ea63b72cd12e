/*
 * Code-behind for a WPF dialog that records the chosen action on its Model data context, closes,
 * and starts a license check when it loads.
 */
using Brimeto.AuthAPI;
using Brimeto.AuthAPI.View;
using System;
using System.Windows;
using System.Windows.Input;

namespace Brimeto.XYT
{
    public partial class MainDialog
    {
        private LeaseManagerGUIHelper LeaseManagerGUIHelper;
        public MainDialog()
        {
            CMLResources.InitialiseResources(Resources);
            Action = new SimpleRelayCommand((obj) => DoAction(obj));
            InitializeComponent();
        }

        public void DoAction(object obj)
        {
            var model = (Model)DataContext;
            model.Action = (ActionType)obj;
            // DialogResult is true for any action other than ActionType.None, so ShowDialog
            // reports false when None is chosen.
            DialogResult = model.Action != ActionType.None;
            Close();
        }

        public ICommand Action { get; set; }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Model model = (Model)DataContext;
            if (model?.AppInfo != null)
            {
                // The helper is kept in a field until the window closes; a null model or AppInfo
                // skips both the helper and the license check.
                LeaseManagerGUIHelper = new LeaseManagerGUIHelper(model.AppInfo, this);
                model.AppInfo.CheckLicense();
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            LeaseManagerGUIHelper = null;
        }
    }
}
