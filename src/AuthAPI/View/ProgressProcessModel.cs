/*
 * Holds the bindable state of one progress bar: a caption, a detail line, a long value with its
 * range, and flags for indeterminate mode and visibility. Every setter compares the new value with
 * the stored one and returns early when they match, so PropertyChanged fires only on a real
 * change, each time with the ChangedProperty entry for that property.
 */
using System;
using System.Diagnostics;

namespace Brimeto.AuthAPI.View
{
    public class ProgressProcessModel : System.ComponentModel.INotifyPropertyChanged
    {
        #region Events

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        #endregion Events

        #region Properties

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string description;
        public string Description
        {
            get { return description; }
            set
            {
                // Ordinal comparison means a change of letter case alone, such as "Step" to
                // "step", still counts as a change and notifies the view.
                if (string.Equals(description, value, StringComparison.Ordinal))
                    return;

                description = value;
                PropertyChanged?.Invoke(this, ChangedProperty.Description);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private string detail;
        public string Detail
        {
            get { return detail; }
            set
            {
                if (string.Equals(detail, value, StringComparison.Ordinal))
                    return;

                detail = value;
                PropertyChanged?.Invoke(this, ChangedProperty.Detail);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private long value = default(long);
        public long Value
        {
            get { return value; }
            set
            {
                // Setting Value to 42 twice raises PropertyChanged once; the value is not clamped
                // to Minimum..Maximum, so an out-of-range number is stored as given.
                if (this.value == value)
                    return;

                this.value = value;
                PropertyChanged?.Invoke(this, ChangedProperty.Value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private long minimum = default(long);
        public long Minimum
        {
            get { return minimum; }
            set
            {
                if (minimum == value)
                    return;

                minimum = value;
                PropertyChanged?.Invoke(this, ChangedProperty.Minimum);
            }
        }

        /// <summary>
        /// Together with Minimum's default of zero, a fresh process reports on a 0 to 100 scale.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private long maximum = 100;
        public long Maximum
        {
            get { return maximum; }
            set
            {
                if (maximum == value)
                    return;

                maximum = value;
                PropertyChanged?.Invoke(this, ChangedProperty.Maximum);
            }
        }

        /// <summary>
        /// Starts true, so a new process is in indeterminate mode until a caller clears this flag.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool indeterminate = true;
        public bool IsIndeterminate
        {
            get { return indeterminate; }
            set
            {
                if (indeterminate == value)
                    return;

                indeterminate = value;
                PropertyChanged?.Invoke(this, ChangedProperty.IsIndeterminate);
            }
        }

        /// <summary>
        /// Visible by default; ProgressModel turns this off for its subprocess when it creates it.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private bool visible = true;
        public bool IsVisible
        {
            get { return visible; }
            set
            {
                if (visible == value)
                    return;

                visible = value;
                PropertyChanged?.Invoke(this, ChangedProperty.IsVisible);
            }
        }

        #endregion Properties
    }
}
