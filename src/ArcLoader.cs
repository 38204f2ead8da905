/*
 * Draws an open circular arc between two angles as a WPF shape, rebuilding its geometry whenever
 * either angle changes.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;

namespace zalvimex.eid.reader
{
    public class ArcLoader : Shape
    {
        /// <summary>
        /// AffectsRender makes every change, such as an animated angle, redraw the shape with
        /// freshly computed geometry.
        /// </summary>
        public static readonly DependencyProperty StartAngleProperty =
            DependencyProperty.Register("StartAngle", typeof(double), typeof(ArcLoader),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty EndAngleProperty =
            DependencyProperty.Register("EndAngle", typeof(double), typeof(ArcLoader),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public double StartAngle
        {
            get { return (double)GetValue(StartAngleProperty); }
            set { SetValue(StartAngleProperty, value); }
        }

        public double EndAngle
        {
            get { return (double)GetValue(EndAngleProperty); }
            set { SetValue(EndAngleProperty, value); }
        }

        /// <summary>
        /// Angles are in degrees, measured from the positive x axis and growing clockwise because
        /// the y axis points down. Example: in a 100 by 100 box the radius is 50 and the center
        /// (50,50); StartAngle 0 lands at (100,50) and EndAngle 90 at (50,100), a quarter arc
        /// through the lower right.
        /// </summary>
        protected override Geometry DefiningGeometry
        {
            get
            {
                double startAngleRad = StartAngle * Math.PI / 180.0;
                double endAngleRad = EndAngle * Math.PI / 180.0;

                // The shorter side sets the radius, so the circle stays round and fits a box that
                // is not square.
                double radius = Math.Min(RenderSize.Width, RenderSize.Height) / 2.0;

                Point center = new Point(RenderSize.Width / 2.0, RenderSize.Height / 2.0);
                Point startPoint = new Point(center.X + radius * Math.Cos(startAngleRad), center.Y + radius * Math.Sin(startAngleRad));
                Point endPoint = new Point(center.X + radius * Math.Cos(endAngleRad), center.Y + radius * Math.Sin(endAngleRad));

                // Angles more than 180 degrees apart need the large-arc flag, e.g. 0 to 270 draws
                // three quarters; equal angles give equal end points and nothing is drawn.
                bool isLargeArc = Math.Abs(EndAngle - StartAngle) > 180.0;

                PathFigure pathFigure = new PathFigure { StartPoint = startPoint, IsClosed = false };

                pathFigure.Segments.Add(new ArcSegment
                {
                    Point = endPoint,
                    Size = new Size(radius, radius),
                    IsLargeArc = isLargeArc,
                    SweepDirection = SweepDirection.Clockwise
                });

                PathGeometry pathGeometry = new PathGeometry();
                pathGeometry.Figures.Add(pathFigure);

                return pathGeometry;
            }
        }
    }
}
