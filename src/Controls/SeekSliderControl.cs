/*
 * Draws a horizontal track with a filled progress part and a round thumb, and turns mouse clicks
 * and drags into an integer value between Minimum and Maximum. A left press starts a drag and
 * captures the mouse, moves keep updating while dragging, and a left release ends it; each update
 * maps the pointer X to a value and raises ValueChangedByUser. Painting and the mouse mapping use
 * the same 8-pixel side inset, so the thumb lands under the pointer. Setting Value from code
 * clamps and repaints but never raises the event.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Miruka.Controls
{
    /// <summary>
    /// Control slider estilo seek-bar.
    /// </summary>
    public sealed class SeekSliderControl : Control
    {
        /// <summary>
        /// The setters keep _minimum &lt;= _value &lt;= _maximum at all times.
        /// </summary>
        private int _minimum;
        private int _maximum;
        private int _value;
        /// <summary>
        /// True from a left press until the left release; while true the thumb is drawn with radius
        /// 7 instead of 6.
        /// </summary>
        private bool _isDragging;
        private Color _accentColor;
        private Color _trackColor;

        /// <summary>
        /// Se dispara cuando el usuario ha cambiado el valor manualmente (arrastrando o clicando).
        /// </summary>
        public event EventHandler<int> ValueChangedByUser;

        public SeekSliderControl()
        {
            // OnPaint clears and draws the whole control itself, double buffered, and ResizeRedraw
            // repaints on resize so the track width follows the control width.
            SetStyle(ControlStyles.UserPaint |
                     ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer, true);

            _minimum = 0;
            // Both bounds start at 0, so the range is 0: no progress or thumb is painted and every
            // click yields 0 until Maximum is raised.
            _maximum = 0;
            _value = 0;
            _accentColor = Color.FromArgb(66, 165, 245);
            _trackColor = Color.FromArgb(85, 85, 85);
            BackColor = Color.FromArgb(40, 40, 40);
            Cursor = Cursors.Hand;
            Height = 24;
        }

        public int Minimum
        {
            get { return _minimum; }
            set
            {
                // Raising Minimum drags Maximum and Value up with it, so the ordering invariant
                // survives.
                _minimum = value;
                if (_maximum < _minimum)
                {
                    _maximum = _minimum;
                }
                if (_value < _minimum)
                {
                    _value = _minimum;
                }
                Invalidate();
            }
        }

        public int Maximum
        {
            get { return _maximum; }
            set
            {
                // A Maximum below Minimum is stored as Minimum, e.g. with Minimum 10, setting 5
                // gives Maximum 10 and pulls Value down to 10.
                _maximum = value < _minimum ? _minimum : value;
                if (_value > _maximum)
                {
                    _value = _maximum;
                }
                Invalidate();
            }
        }

        public int Value
        {
            get { return _value; }
            set
            {
                // Repaints only on a real change and raises no event, so ValueChangedByUser
                // handlers see only mouse input.
                int clamped = Clamp(value, _minimum, _maximum);
                if (_value != clamped)
                {
                    _value = clamped;
                    Invalidate();
                }
            }
        }

        public Color AccentColor
        {
            get { return _accentColor; }
            set
            {
                _accentColor = value;
                Invalidate();
            }
        }

        public Color TrackColor
        {
            get { return _trackColor; }
            set
            {
                _trackColor = value;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button == MouseButtons.Left && Enabled)
            {
                _isDragging = true;
                // Capture keeps moves and the release coming here after the pointer leaves the
                // control, so dragging past either end pins the value to Minimum or Maximum.
                Capture = true;
                UpdateValueFromX(e.X, true);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_isDragging && Enabled)
            {
                UpdateValueFromX(e.X, true);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (_isDragging && e.Button == MouseButtons.Left)
            {
                _isDragging = false;
                Capture = false;
                // The thumb is drawn larger while dragging.
                Invalidate();
            }
        }

        /// <summary>
        /// Example: width 216 gives trackWidth 200; x = 108 gives relative (108 - 8) / 200 = 0.5,
        /// and with range 0 to 100 the value is 50. Any x at or below 8 gives Minimum.
        /// </summary>
        private void UpdateValueFromX(int x, bool raiseEvent)
        {
            int paddingX = 8;
            // Math.Max keeps the divisor at least 1 when the control is 16 pixels wide or
            // narrower.
            int trackWidth = Math.Max(1, ClientSize.Width - paddingX * 2);
            float relative = (float)(x - paddingX) / trackWidth;
            if (relative < 0f)
            {
                relative = 0f;
            }
            else if (relative > 1f)
            {
                relative = 1f;
            }

            int range = _maximum - _minimum;
            int newValue = _minimum + (int)Math.Round(range * relative);
            newValue = Clamp(newValue, _minimum, _maximum);

            // With raiseEvent true this always passes, so the event fires on every drag move even
            // when the value is unchanged.
            if (newValue != _value || raiseEvent)
            {
                _value = newValue;
                Invalidate();
                if (raiseEvent)
                {
                    EventHandler<int> handler = ValueChangedByUser;
                    if (handler != null)
                    {
                        handler(this, _value);
                    }
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);

            int paddingX = 8;
            int trackWidth = Math.Max(1, ClientSize.Width - paddingX * 2);
            int centerY = ClientSize.Height / 2;
            int trackThickness = 4;
            int range = _maximum - _minimum;
            // Progress is the same fraction as the mouse mapping, run backwards, and is 0 when the
            // range is 0 so nothing divides by zero.
            float progress = range > 0 ? (float)(_value - _minimum) / range : 0f;

            using (SolidBrush baseBrush = new SolidBrush(_trackColor))
            {
                g.FillRectangle(baseBrush, paddingX, centerY - trackThickness / 2, trackWidth, trackThickness);
            }

            // When disabled or the range is empty, only the grey base track is drawn.
            if (Enabled && range > 0)
            {
                int thumbX = paddingX + (int)Math.Round(trackWidth * progress);

                using (SolidBrush accentBrush = new SolidBrush(_accentColor))
                {
                    g.FillRectangle(accentBrush, paddingX, centerY - trackThickness / 2,
                        Math.Max(0, thumbX - paddingX), trackThickness);
                }

                int thumbRadius = _isDragging ? 7 : 6;
                using (SolidBrush thumbBrush = new SolidBrush(Color.White))
                using (Pen borderPen = new Pen(_accentColor, 2f))
                {
                    // The 2-pixel border is drawn over the ellipse edge, so the thumb appears
                    // slightly wider than its radius.
                    Rectangle thumbBounds = new Rectangle(thumbX - thumbRadius, centerY - thumbRadius,
                        thumbRadius * 2, thumbRadius * 2);
                    g.FillEllipse(thumbBrush, thumbBounds);
                    g.DrawEllipse(borderPen, thumbBounds);
                }
            }
        }

        /// <summary>
        /// Relies on min &lt;= max; otherwise a value below min returns min before max is checked.
        /// </summary>
        private static int Clamp(int value, int min, int max)
        {
            if (value < min)
            {
                return min;
            }
            if (value > max)
            {
                return max;
            }
            return value;
        }
    }
}
