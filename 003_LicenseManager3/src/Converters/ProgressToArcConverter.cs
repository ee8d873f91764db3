/*
 * Draws a clockwise progress ring segment, starting at the top, inside a 20-unit square from a
 * 0–100 percentage.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace LicenseManager3.Converters
{
    [ValueConversion(typeof(double), typeof(Geometry))]
    public sealed class ProgressToArcConverter : IValueConverter
    {
        public static readonly ProgressToArcConverter Instance = new ProgressToArcConverter();

        const double SIZE = 20, STROKE = 2.5;

        public object Convert(object v, Type t, object p, CultureInfo c)
        {
            double pct = v is double d ? d : 0;
            double angle = Math.Clamp(pct, 0, 100) * 3.6;
            // Below 1 degree, that is under about 0.28 percent, no arc is drawn.
            if (angle < 1) return Geometry.Empty;
            // A full 360-degree arc would end on its start point, which WPF renders as nothing, so
            // it stops just short.
            if (angle > 359.5) angle = 359.5;

            // A radius of 8.75 keeps the 2.5-wide stroke inside the 20-unit box.
            double r = SIZE / 2 - STROKE / 2;
            var center = new Point(SIZE / 2, SIZE / 2);
            var start  = new Point(center.X, center.Y - r);

            // Subtracting 90 puts zero degrees at the top. For example, 25 percent gives 90
            // degrees, rad 0 and the end point (18.75, 10).
            double rad = (angle - 90) * Math.PI / 180.0;
            var end = new Point(center.X + r * Math.Cos(rad),
                                center.Y + r * Math.Sin(rad));

            // IsLargeArc must be set past 180 degrees; otherwise WPF takes the shorter arc between
            // the same points.
            var arc = new ArcSegment(end, new Size(r, r),
                                     0, angle > 180,
                                     SweepDirection.Clockwise,
                                     true);

            var fig = new PathFigure(start, new[] { arc }, false);
            return new PathGeometry(new[] { fig });
        }
        public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
    }
}
