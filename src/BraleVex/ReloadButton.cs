using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BraleVex
{
    public class ReloadButton : Control
    {
        private bool _isHovered;
        private bool _isPressed;
        private System.Windows.Forms.Timer _spinTimer;
        private float _rotationAngle;

        public ReloadButton()
        {
            Size = new Size(36, 36);
            Cursor = Cursors.Hand;
            DoubleBuffered = true;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            
            this.Resize += (s, e) => {
                if (Width <= 0 || Height <= 0) return;
                try {
                    using (GraphicsPath path = CreateRoundedRectangle(new Rectangle(0, 0, Width, Height), 7))
                    {
                        // The region clips painting and hit-testing to the rounded shape, so
                        // corners outside it ignore the mouse.
                        Region = new Region(path);
                    }
                } catch { }
            };

            _spinTimer = new System.Windows.Forms.Timer();
            _spinTimer.Interval = 20;
            _spinTimer.Tick += (s, e) => {
                // Ten ticks of 36° make one full turn in about 200 ms; the angle then snaps to 0
                // and the timer stops, so the icon always rests upright.
                _rotationAngle += 36f;
                if (_rotationAngle >= 360f)
                {
                    _rotationAngle = 0f;
                    _spinTimer.Stop();
                }
                Invalidate();
            };

            MouseEnter += (s, e) => { _isHovered = true; Invalidate(); };
            // Pressed is cleared too, so leaving while the button is held does not keep the dark
            // pressed look.
            MouseLeave += (s, e) => { _isHovered = false; _isPressed = false; Invalidate(); };
            MouseDown += (s, e) => { _isPressed = true; Invalidate(); };
            MouseUp += (s, e) => { _isPressed = false; Invalidate(); };
        }

        public void TriggerSpin()
        {
            // A call during a spin restarts the turn from 0 instead of starting a second timer.
            _rotationAngle = 0f;
            if (!_spinTimer.Enabled) _spinTimer.Start();
        }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            Graphics g = pevent.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // One pixel smaller than the control so the right and bottom border edges fall inside
            // the clipped area.
            Rectangle btnRect = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath path = CreateRoundedRectangle(btnRect, 7))
            {
                Color bgColor = _isPressed ? Color.FromArgb(14, 20, 30) : (_isHovered ? Color.FromArgb(28, 40, 58) : Color.FromArgb(17, 23, 33));
                using (SolidBrush bgBrush = new SolidBrush(bgColor))
                {
                    g.FillPath(bgBrush, path);
                }

                Color borderColor = _isHovered ? Color.FromArgb(52, 211, 153) : Color.FromArgb(36, 48, 68);
                using (Pen borderPen = new Pen(borderColor, 1f))
                {
                    g.DrawPath(borderPen, path);
                }
            }

            int cx = Width / 2;
            int cy = Height / 2;
            int r = 7;
            
            // Translate and rotate spin the arc and arrowhead together about the centre; the state
            // is restored afterwards.
            GraphicsState state = g.Save();
            g.TranslateTransform(cx, cy);
            g.RotateTransform(_rotationAngle);

            Color iconColor = _isHovered ? Color.White : Color.FromArgb(165, 185, 210);
            using (Pen iconPen = new Pen(iconColor, 1.8f))
            {
                iconPen.StartCap = LineCap.Round;
                // A 275° sweep starting at 40° leaves the gap the arrowhead sits in.
                g.DrawArc(iconPen, -r, -r, r * 2, r * 2, 40, 275);

                PointF arrowBase = new PointF(r * 0.72f, -r * 0.72f);
                PointF[] arrowPts = {
                    new PointF(arrowBase.X - 1f, arrowBase.Y - 5f),
                    new PointF(arrowBase.X + 4f, arrowBase.Y - 1f),
                    new PointF(arrowBase.X - 3f, arrowBase.Y + 2f)
                };
                using (SolidBrush arrowBrush = new SolidBrush(iconColor))
                {
                    g.FillPolygon(arrowBrush, arrowPts);
                }
            }

            g.Restore(state);
        }

        private static GraphicsPath CreateRoundedRectangle(Rectangle rect, int radius)
        {
            GraphicsPath path = new GraphicsPath();
            int diameter = radius * 2;
            // Diameter is clamped to the rectangle so arcs never overlap; with radius 7 on a
            // 10-pixel-wide rect it becomes 10.
            if (diameter > rect.Width) diameter = rect.Width;
            if (diameter > rect.Height) diameter = rect.Height;
            // Keeps arc sizes positive on a degenerate rectangle.
            if (diameter <= 0) diameter = 1;
            path.AddArc(rect.X, rect.Y, diameter, diameter, 180f, 90f);
            path.AddArc(rect.Right - diameter, rect.Y, diameter, diameter, 270f, 90f);
            path.AddArc(rect.Right - diameter, rect.Bottom - diameter, diameter, diameter, 0f, 90f);
            path.AddArc(rect.X, rect.Bottom - diameter, diameter, diameter, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        protected override void Dispose(bool disposing)
        {
            // The null check lets Dispose run more than once.
            if (disposing && _spinTimer != null)
            {
                _spinTimer.Stop();
                _spinTimer.Dispose();
                _spinTimer = null;
            }
            base.Dispose(disposing);
        }
    }
}
