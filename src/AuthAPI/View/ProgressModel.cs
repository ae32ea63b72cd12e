/*
 * Groups the state of a long task's window: a title, a main progress process and a second one for
 * its current sub-step, plus an optional lease manager. Both processes are created with the model
 * and can only be replaced through private setters, so a view can bind to MainProcess and
 * Subprocess once and follow later changes through their own notifications. The title starts from
 * the LongProcess text.
 */
using System;
using System.Diagnostics;

namespace Brimeto.AuthAPI.View
{
    public class ProgressModel : System.ComponentModel.INotifyPropertyChanged
    {
        #region Events

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public event EventHandler FlowEnding;

        #endregion Events

        #region Ctors

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string windowTitle;
        /// <summary>
        /// Chains to the other constructor with null, so AppLeaseManager stays null and only the
        /// title is set.
        /// </summary>
        public ProgressModel() : this(null)
        {
        }

        #endregion Ctors

        #region Properties

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ProgressProcessModel mainProcess = new ProgressProcessModel();
        /// <summary>
        /// Hidden at first, unlike the main process, so only the main bar shows until a caller
        /// makes the sub-step visible.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ProgressProcessModel subprocess = new ProgressProcessModel() { IsVisible = false };
        public ProgressModel(LeaseManager leaseManager)
        {
            // Goes through the property setter, but no handler can be attached yet during
            // construction, so only the stored value matters here.
            WindowTitle = Texts.LongProcess;
            AppLeaseManager = leaseManager;
        }

        public string WindowTitle
        {
            get { return windowTitle; }
            set
            {
                if (string.Equals(windowTitle, value, StringComparison.Ordinal))
                    return;

                windowTitle = value;
                PropertyChanged?.Invoke(this, ChangedProperty.WindowTitle);
            }
        }

        public ProgressProcessModel MainProcess
        {
            get { return mainProcess; }
            private set
            {
                if (object.Equals(mainProcess, value))
                    return;

                mainProcess = value;
                PropertyChanged?.Invoke(this, ChangedProperty.MainProcess);
            }
        }

        public ProgressProcessModel Subprocess
        {
            get { return subprocess; }
            private set
            {
                if (object.Equals(subprocess, value))
                    return;

                subprocess = value;
                PropertyChanged?.Invoke(this, ChangedProperty.Subprocess);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private LeaseManager? appLeaseManager = null;
        public LeaseManager? AppLeaseManager
        {
            get { return appLeaseManager; }
            private set
            {
                if (object.Equals(appLeaseManager, value))
                    return;

                appLeaseManager = value;
                PropertyChanged?.Invoke(this, ChangedProperty.AppLeaseManager);
            }
        }

        #endregion Properties
    }
}
