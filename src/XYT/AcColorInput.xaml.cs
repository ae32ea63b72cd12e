/*
 * A WPF user control that holds an AutoCAD colour in the AcColor dependency property and shows it
 * as index text and as a brush. Typed text goes through AcColorText, which parses a short and
 * converts it with AcColorShortConverter, while the button opens AutoCAD's colour dialog.
 * Whichever path changes the colour, all three views raise PropertyChanged together, so bindings
 * to any of them refresh.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Autodesk.AutoCAD.Windows;
using Autodesk.AutoCAD.Colors;
using Brimeto.XYT;
using Brimeto.AuthAPI.View;
using System.ComponentModel;
using AcColor = Autodesk.AutoCAD.Colors.Color;

namespace Brimeto.XYT
{
    /// <summary>
    /// Interaction logic for AcColorInput.xaml
    /// </summary>
    public partial class AcColorInput : UserControl, INotifyPropertyChanged
    {
        public AcColorInput()
        {
            // Runs before InitializeComponent so the resources it adds are in place when the XAML
            // loads.
            CMLResources.InitialiseResources(Resources);
            InitializeComponent();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(AcColorInput));

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set
            {
                SetValue(TextProperty, value);
                // Bindings set the dependency property directly and skip this setter, so this
                // event fires only for code that assigns Text.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text)));
            }
        }
        public string AcColorText
        {
            // An empty string stands for no colour.
            get => AcColor == null ? "" : AcColor.ColorIndex.ToString();
            set
            {
                // Blank or unchanged text is ignored. Text that is not a short, such as "abc" or
                // "70000", leaves the colour as it was but still raises the events below, so a
                // bound box snaps back to the current index.
                if (string.IsNullOrWhiteSpace(value) || value == AcColor?.ColorIndex.ToString()) return;

                if (short.TryParse(value, out var newcolorcode))
                {
                    try
                    {
                        // The conversion can throw when no AutoCAD document is active, and the
                        // catch then keeps the previous colour.
                        AcColor = (AcColor)new AcColorShortConverter().Convert(newcolorcode, typeof(AcColor), null, null);
                    }
                    catch
                    {
                        //noop, maybe we are in tests
                        //probably, because Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument == null
                    }
                }

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AcColorText)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AcColorBrush)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AcColor)));
            }
        }
        /// <summary>
        /// Recomputed on every read, so it depends on the notifications raised by the AcColor and
        /// AcColorText setters.
        /// </summary>
        public System.Windows.Media.Brush AcColorBrush => AcColorToBrush(AcColor);
        public AcColor AcColor
        {
            get => GetValue(AcColorProperty) as AcColor;
            set
            {
                SetValue(AcColorProperty, value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AcColor)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AcColorBrush)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AcColorText)));
            }
        }

        /// <summary>
        /// The callback routes changes made through bindings or SetValue into the AcColor setter,
        /// so the text and brush notifications fire. The nested SetValue stores the same value,
        /// which raises no new callback, so the loop ends.
        /// </summary>
        public static readonly DependencyProperty AcColorProperty =
            DependencyProperty.Register("AcColor", typeof(AcColor), typeof(AcColorInput),
                 new PropertyMetadata(new PropertyChangedCallback((DependencyObject o, DependencyPropertyChangedEventArgs e) =>
                 {
                     ((AcColorInput)o).AcColor = (AcColor)e.NewValue;
                 })));

        private static Brush AcColorToBrush(AcColor acColor)
        {
            // A null colour, or any failure while reading ColorValue, gives a transparent brush.
            // Example: a ColorValue of A 255, R 255, G 0, B 0 becomes an opaque red WPF brush.
            SolidColorBrush ret = Brushes.Transparent;
            try
            {
                if (acColor != null)
                {
                    var drawColor = acColor.ColorValue;
                    ret = new SolidColorBrush(System.Windows.Media.Color.FromArgb(drawColor.A, drawColor.R, drawColor.G, drawColor.B));
                }
            }
            catch
            {
            }
            return ret;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            AcColor = PickAcColor();
        }

        AcColor PickAcColor()
        {
            var cd = new ColorDialog();
            var result = cd.ShowDialog();
            // Cancelling returns the current colour, so the control keeps its value.
            return (result == System.Windows.Forms.DialogResult.OK) ? cd.Color : AcColor;
        }
    }
}
