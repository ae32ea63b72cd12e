/*
 * Stand-in for MaterialDesignThemes' PackIcon: a small control that draws the icon named by Kind in
 * its Foreground. It carries no icon artwork: CircleSlice1..CircleSlice8 fill that many eighths of a
 * circle and Circle fills all of it, NumberNCircle is a ring around the digit N, Infinity a ring
 * around "∞", and any other kind a ring around the first letter of its name.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    public class PackIcon : Control
    {
        public static readonly DependencyProperty KindProperty = DependencyProperty.Register(nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
            new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender));

        public PackIconKind Kind
        {
            get { return (PackIconKind)GetValue(KindProperty); }
            set { SetValue(KindProperty, value); }
        }

        public PackIcon()
        {
            Width = 16;
            Height = 16;
        }

        protected override void OnRender(DrawingContext dc)
        {
            var r = Math.Min(ActualWidth, ActualHeight) / 2 - 0.5;
            if (r <= 0)
                return;
            var c = new Point(ActualWidth / 2, ActualHeight / 2);
            var name = Kind.ToString();
            int slices = Kind == PackIconKind.Circle ? 8 : name.StartsWith("CircleSlice") ? int.Parse(name.Substring("CircleSlice".Length)) : 0;
            dc.DrawEllipse(slices == 8 ? Foreground : null, new Pen(Foreground, 1), c, r, r);
            if (slices > 0 && slices < 8)
            {
                // The filled part starts at the top and runs clockwise.
                var angle = slices * Math.PI / 4;
                var pie = new StreamGeometry();
                using (var ctx = pie.Open())
                {
                    ctx.BeginFigure(c, true, true);
                    ctx.LineTo(new Point(c.X, c.Y - r), false, false);
                    ctx.ArcTo(new Point(c.X + r * Math.Sin(angle), c.Y - r * Math.Cos(angle)), new Size(r, r), 0, slices > 4, SweepDirection.Clockwise, false, false);
                }
                dc.DrawGeometry(Foreground, null, pie);
            }
            else if (slices == 0)
            {
                var label = name.StartsWith("Number") ? name.Substring("Number".Length, 1) : Kind == PackIconKind.Infinity ? "∞" : name.Substring(0, 1);
                var text = new FormattedText(label, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), r * 1.2, Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                dc.DrawText(text, new Point(c.X - text.Width / 2, c.Y - text.Height / 2));
            }
        }
    }
}
