/*
 * View classes that do nothing when shown and report success: ShowDialog and Focus both return
 * true. The modeless class differs from the modal one only in returning false from IsModal.
 */
using System.Windows;

namespace Brimeto.AuthAPI.View
{
    public class CMLDummyModalView<T> : ICMLView<T>
    {
        public T Model { get; set; } = default(T);
        public void Show() { }
        public bool? ShowDialog()
        {
            return true;
        }
        public bool Focus()
        {
            return true;
        }
        public WindowState WindowState { get; set; } = WindowState.Normal;
        public object DataContext { get; set; } = null;

        public virtual bool IsModal
        {
            get
            {
                return true;
            }
        }
        public void ExecuteOnClick() { }
        /// <summary>
        /// IsClosed starts false and ContinueExecution starts true, and neither class changes them.
        /// </summary>
        public bool IsClosed { get; set; } = false;
        public bool ContinueExecution { get; set; } = true;
    }
    public class CMLDummyModelessView<T> : CMLDummyModalView<T>
    {

        public override bool IsModal
        {
            get
            {
                return false;
            }
        }
    }
}
