/*
 * Keeps a window's own work out of reach until its lease manager reports a usable lease: a check
 * has run and the lease is Licensed or Trial. Until then every control of the window is disabled,
 * except this assembly's views (licence status, sign-in, help), dialog hosts and cancel buttons, so
 * the user can still sign in, get help, update or close. An Outdated lease is handed to the update
 * path: the application is marked as needing an update and the update dialog is shown in the
 * window. The helper follows the lease manager until the window closes.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace Brimeto.AuthAPI.View
{
    public class LeaseManagerGUIHelper
    {
        private readonly LeaseManager leaseManager;
        private readonly Window window;

        public LeaseManagerGUIHelper(LeaseManager leaseManager, Window window)
        {
            this.leaseManager = leaseManager;
            this.window = window;
            leaseManager.PropertyChanged += LeaseManager_PropertyChanged;
            window.Closed += (s, e) => leaseManager.PropertyChanged -= LeaseManager_PropertyChanged;
            SetWorkEnabled(window, MayUse);
        }

        private bool MayUse => leaseManager.LicenseChecked && leaseManager.LeaseState.MayUse();

        private void LeaseManager_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The check can report from another thread; the window is only touched on its own.
            if (!window.Dispatcher.CheckAccess()) { window.Dispatcher.Invoke(() => LeaseManager_PropertyChanged(sender, e)); return; }
            SetWorkEnabled(window, MayUse);
            if (e.PropertyName == nameof(LeaseManager.LicenseChecked) && leaseManager.LeaseState == LeaseState.Outdated && leaseManager.Application != null)
            {
                leaseManager.Application.AppNeedsUpdate = true;
                UserStatus.Status.AppNeedsUpdate(window, leaseManager.Application);
            }
        }

        /// <summary>
        /// Panels and other containers are walked; each control met is switched as a whole.
        /// </summary>
        private static void SetWorkEnabled(DependencyObject parent, bool enabled)
        {
            foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<FrameworkElement>())
            {
                if (child is DialogHost || child.GetType().Assembly == typeof(LeaseManagerGUIHelper).Assembly || child is Button button && button.IsCancel)
                    continue;
                if (child is Control)
                    child.IsEnabled = enabled;
                else
                    SetWorkEnabled(child, enabled);
            }
        }
    }
}
