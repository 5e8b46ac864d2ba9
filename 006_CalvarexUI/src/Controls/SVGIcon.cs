using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Calvarex.UI.Controls
{
    /// <summary>
    /// Draws an icon given as SVG path data (such as a unit's IconSVGPath), scaled to the space it
    /// gets. Data that does not parse draws nothing.
    /// </summary>
    public class SVGIcon : Viewbox
    {
        public static readonly DependencyProperty PathDataProperty = DependencyProperty.Register(
            "PathData", typeof(string), typeof(SVGIcon), new PropertyMetadata(null, OnPathDataChanged));

        private readonly Path mPath = new Path { Fill = Brushes.Black };

        public SVGIcon()
        {
            Child = mPath;
        }

        public string PathData
        {
            get { return (string)GetValue(PathDataProperty); }
            set { SetValue(PathDataProperty, value); }
        }

        private static void OnPathDataChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var icon = (SVGIcon)d;
            var data = e.NewValue as string;
            try
            {
                icon.mPath.Data = string.IsNullOrEmpty(data) ? null : Geometry.Parse(data);
            }
            catch (FormatException)
            {
                icon.mPath.Data = null;
            }
        }
    }
}
