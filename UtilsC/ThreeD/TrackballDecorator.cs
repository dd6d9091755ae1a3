using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace UtilsC.ThreeD
{
    /// <summary>
    /// Wraps a Viewport3D: dragging with the left button turns the scene like a trackball,
    /// dragging with the right button zooms (by moving the camera transform).
    /// </summary>
    public class TrackballDecorator : Decorator
    {
        private readonly QuaternionRotation3D rotation = new QuaternionRotation3D();
        private readonly ScaleTransform3D scale = new ScaleTransform3D();
        private readonly Transform3DGroup transform = new Transform3DGroup();
        private Point previous;
        private Vector3D previousOnSphere;

        public TrackballDecorator()
        {
            transform.Children.Add(scale);
            transform.Children.Add(new RotateTransform3D(rotation));
        }

        /// <summary>
        /// The decorated element; a Viewport3D gets its camera moved by the mouse.
        /// </summary>
        public UIElement Content
        {
            get { return Child; }
            set
            {
                Child = value;
                if (value is Viewport3D viewport && viewport.Camera != null)
                {
                    viewport.Camera.Transform = transform;
                }
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            // A transparent background makes the whole area take mouse input.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            previous = e.GetPosition(this);
            previousOnSphere = ProjectToSphere(previous);
            CaptureMouse();
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            ReleaseMouseCapture();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point p = e.GetPosition(this);
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Vector3D current = ProjectToSphere(p);
                Vector3D axis = Vector3D.CrossProduct(previousOnSphere, current);
                double angle = Vector3D.AngleBetween(previousOnSphere, current);
                if (axis.LengthSquared > 1e-12)
                {
                    // The camera turns the opposite way, so the scene follows the mouse.
                    Quaternion delta = new Quaternion(axis, -angle);
                    rotation.Quaternion = delta * rotation.Quaternion;
                }
                previousOnSphere = current;
            }
            else if (e.RightButton == MouseButtonState.Pressed)
            {
                double f = Math.Exp((p.Y - previous.Y) / 100);
                scale.ScaleX *= f;
                scale.ScaleY *= f;
                scale.ScaleZ *= f;
            }
            previous = p;
        }

        /// <summary>
        /// The point on the unit sphere over the control that the mouse position falls on.
        /// </summary>
        private Vector3D ProjectToSphere(Point p)
        {
            double x = 2 * p.X / Math.Max(1, ActualWidth) - 1;
            double y = 1 - 2 * p.Y / Math.Max(1, ActualHeight);
            double z2 = 1 - x * x - y * y;
            return new Vector3D(x, y, z2 > 0 ? Math.Sqrt(z2) : 0);
        }
    }
}
