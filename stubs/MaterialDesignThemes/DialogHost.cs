/*
 * Stand-in for MaterialDesignThemes' DialogHost and DialogHostEx.ShowDialog: an overlay that, while
 * IsOpen, dims whatever lies beneath it in its panel and shows the content given to ShowDialog in
 * the middle. With CloseOnClickAway a click on the dimmed part closes it. The task ShowDialog
 * returns ends when the dialog closes, whoever closes it.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public class DialogHost : Border
    {
        public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(DialogHost),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsOpenChanged));

        private readonly ContentControl dialogContent = new ContentControl();
        private TaskCompletionSource<object> closed;

        public DialogHost()
        {
            Visibility = Visibility.Collapsed;
            Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0));
            Child = new Border
            {
                Background = Brushes.White,
                Padding = new Thickness(16),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = dialogContent,
            };
            MouseLeftButtonDown += (s, e) =>
            {
                if (CloseOnClickAway && e.OriginalSource == this)
                    IsOpen = false;
            };
        }

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }

        public bool CloseOnClickAway { get; set; }

        internal Task Show(object content)
        {
            dialogContent.Content = content;
            closed = new TaskCompletionSource<object>();
            var task = closed.Task;
            IsOpen = true;
            return task;
        }

        private static void OnIsOpenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var host = (DialogHost)d;
            host.Visibility = (bool)e.NewValue ? Visibility.Visible : Visibility.Collapsed;
            if (!(bool)e.NewValue)
            {
                host.dialogContent.Content = null;
                host.closed?.TrySetResult(null);
            }
        }
    }

    public static class DialogHostEx
    {
        public static Task ShowDialog(DialogHost dialogHost, object content)
        {
            return dialogHost.Show(content);
        }
    }
}
