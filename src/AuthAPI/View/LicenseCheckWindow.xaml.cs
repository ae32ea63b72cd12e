/*
 * A modal window that stays open until the licence is confirmed. On load it finds a LeaseManager
 * through the data context's AppInfo property, refreshes the user status and then requests a
 * licence check. When LicenseChecked changes and the lease state allows use, it sets
 * ContinueExecution and closes. On any other close, ContinueExecution stays false.
 */
using System;
using System.ComponentModel;
using System.Windows;
using MaterialDesignExtensions.Controls;

namespace Brimeto.AuthAPI.View
{
    public partial class LicenseCheckWindow : MaterialWindow, ICMLView<object>
    {
        public object Model { get; set; }
        public bool ContinueExecution { get; set; } = false;
        public LicenseCheckWindow()
        {
            CMLResources.InitialiseResources(Resources);
            InitializeComponent();
        }
        public virtual bool IsModal => true;
        private LeaseManagerGUIHelper LeaseManagerGUIHelper;

        public void ExecuteOnClick()
        {
        }

        public bool IsClosed { get; set; }

        /// <summary>
        /// Invoke fix to get access to dynamic AppInfo
        /// </summary>
        private LeaseManager getAppInfo()
        {
            // The data context is read by reflection on the UI thread, and calls from other
            // threads are marshalled there synchronously. A data context without an AppInfo
            // property of that type gives null.
            if (!Dispatcher.CheckAccess()) { return Dispatcher.Invoke(getAppInfo); }
            else
            {
                var appInfoProp = DataContext.GetType().GetProperty("AppInfo");
                var appInfo = appInfoProp?.GetValue(DataContext) as LeaseManager;
                return appInfo;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            var appInfo = getAppInfo();
            if (appInfo != null)
            {
                LeaseManagerGUIHelper = new LeaseManagerGUIHelper(appInfo, this);
                appInfo.PropertyChanged += AppInfo_PropertyChanged;
                // The licence check starts only after the status update task ends, whether it
                // succeeded or failed, and it may run off the UI thread.
                UserStatus.Status.Update().ContinueWith(t => appInfo.CheckLicense());
            }
        }

        private void AppInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Property changes can arrive from the check's thread, so the handler re-enters itself
            // on the UI thread before it touches the window.
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => AppInfo_PropertyChanged(sender, e)); return; }
            var appInfo = getAppInfo();
            // Changes to other properties, or a check that denies use, leave the window open.
            if (appInfo != null && e.PropertyName == nameof(LeaseManager.LicenseChecked) && appInfo.LeaseState.MayUse())
            {
                ContinueExecution = true; //THIS IS CRITICAL: Otherwise the application closes!! Hence we have to chicken-and-egg this thing
                this.Close();
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Unsubscribing removes this window from the LeaseManager's event list, and the helper
            // reference is dropped as well.
            var appInfo = getAppInfo();
            if (appInfo != null)
                appInfo.PropertyChanged -= AppInfo_PropertyChanged;
            LeaseManagerGUIHelper = null;
        }
    }
}
