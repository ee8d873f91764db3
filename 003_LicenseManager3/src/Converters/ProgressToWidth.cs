/*
 * Multi-binding converter that scales a track width by a 0–100 percentage to size the filled part
 * of a progress bar.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace LicenseManager3.Converters
{
    [ValueConversion(typeof(double), typeof(double))]
    public sealed class ProgressToWidth : IMultiValueConverter
    {
        public static readonly ProgressToWidth Instance = new ProgressToWidth();

        public object Convert(object[] values, Type t, object p, CultureInfo c)
        {
            // Both inputs must be boxed doubles in this order, so an int percentage or a missing
            // value yields 0. There is no clamping: 40 and 200 give 80, while 150 and 200 give
            // 300.
            if (values.Length == 2 && values[0] is double pct && values[1] is double trackW)
            {
                return trackW * (pct / 100.0);
            }
            return 0d;
        }


        public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c)
            => throw new NotSupportedException();
    }
}
