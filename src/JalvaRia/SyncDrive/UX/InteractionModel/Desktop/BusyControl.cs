/*
 * A spinning busy indicator: Segments spokes drawn round the centre, the brightest one moving on
 * by one step on each timer tick so the others trail behind it. The timer runs only while the
 * control is visible, so a hidden indicator costs nothing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace JalvaRia.SyncDrive.UX.InteractionModel.Desktop
{
    /// <summary>
    /// Animated busy indicator shown while a background operation runs.
    /// </summary>
    public class BusyControl : Control
    {
        #region Data members

        /// <summary>
        /// Advances the highlighted spoke every 100 ms.
        /// </summary>
        private readonly Timer _timer;
        private int _segments = 12;
        /// <summary>
        /// Index of the brightest spoke, from 0 to Segments - 1.
        /// </summary>
        private int _current;

        #endregion

        /// <summary>
        /// Double-buffered and transparent, so the spinner draws over its parent's background.
        /// </summary>
        public BusyControl()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                     ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            _timer = new Timer();
            _timer.Interval = 100;
            _timer.Tick += new EventHandler(timer_Tick);
            _timer.Enabled = Visible;
        }

        /// <summary>
        /// Number of spokes; values below 2 are raised to 2.
        /// </summary>
        public int Segments
        {
            get { return _segments; }
            set
            {
                _segments = Math.Max(2, value);
                _current = 0;
                Invalidate();
            }
        }

        #region Overrides

        protected override void OnVisibleChanged(EventArgs e)
        {
            _timer.Enabled = Visible;
            base.OnVisibleChanged(e);
        }

        /// <summary>
        /// Spoke i is drawn from half the radius to the edge; its brightness falls with its
        /// distance behind the current spoke. With 12 segments and spoke 3 current, spoke 3 is
        /// opaque, spoke 2 a little fainter and spoke 4 the faintest.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            float cx = Width / 2f;
            float cy = Height / 2f;
            float outer = Math.Min(cx, cy) - 2;
            if (outer <= 2)
            {
                return;
            }
            float inner = outer / 2;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen pen = new Pen(ForeColor, Math.Max(1.5f, outer / 5)))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                for (int i = 0; i < _segments; i++)
                {
                    double angle = 2 * Math.PI * i / _segments;
                    int age = (_current - i + _segments) % _segments;
                    pen.Color = Color.FromArgb(255 - (200 * age / _segments), ForeColor);
                    float sin = (float)Math.Sin(angle);
                    float cos = (float)Math.Cos(angle);
                    e.Graphics.DrawLine(pen, cx + inner * sin, cy - inner * cos, cx + outer * sin, cy - outer * cos);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        private void timer_Tick(object sender, EventArgs e)
        {
            _current = (_current + 1) % _segments;
            Invalidate();
        }
    }
}
