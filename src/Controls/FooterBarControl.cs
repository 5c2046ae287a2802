/*
 * Builds a footer panel from two stacked rows. The animation row holds frame buttons, a frame
 * slider and a frame counter; the page row holds a page counter and a page slider. Callers push
 * state in through SetPageState, SetAnimationState, SetAnimationVisible and SetFullscreenLayout.
 * User actions come back out through the five events, raised only from button clicks and the
 * sliders' ValueChangedByUser. LayoutChildren positions everything from the current width and
 * flags, and in fullscreen a clipping Region also cuts away the left part of the page row.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Miruka.Controls
{
    /// <summary>
    /// Combined footer bar: an optional animation controls row (top) plus
    /// the page seek row (bottom). Both rows are hidden/shown independently.
    /// </summary>
    public sealed class FooterBarControl : Panel
    {
        private const int PageRowHeight = 42;
        private const int AnimRowHeight = 34;

        private readonly Panel _animRow;
        private readonly Button _prevFrameButton;
        private readonly Button _playPauseButton;
        private readonly Button _nextFrameButton;
        private readonly SeekSliderControl _animSlider;
        private readonly TextBox _frameCountTextBox;

        private readonly Panel _pageRow;
        private readonly TextBox _pageCountTextBox;
        private readonly SeekSliderControl _pageSlider;

        /// <summary>
        /// Set only by SetFullscreenLayout and read by LayoutChildren and UpdateFullscreenRegion;
        /// the spacer starts at 110 and is never set below 96 afterwards.
        /// </summary>
        private bool _isFullscreenLayout;
        /// <summary>
        /// Mirrors _animRow.Visible; the animation row's height counts in PreferredTotalHeight only
        /// while this is true.
        /// </summary>
        private bool _isAnimationVisible;
        private int _fullscreenLeftSpacerWidth;

        public event EventHandler<int> PageSeekRequested;
        public event EventHandler<int> AnimationSeekRequested;
        public event EventHandler PlayPauseToggled;
        public event EventHandler PrevFrameRequested;
        public event EventHandler NextFrameRequested;

        public FooterBarControl()
        {
            BackColor = Color.FromArgb(36, 36, 36);
            _fullscreenLeftSpacerWidth = 110;

            // Animation row (top)
            _animRow = new Panel();
            _animRow.BackColor = Color.FromArgb(44, 44, 44);
            _animRow.Height = AnimRowHeight;
            _animRow.Visible = false;

            _prevFrameButton = CreateIconButton("←");
            _playPauseButton = CreateIconButton("⏸");
            _nextFrameButton = CreateIconButton("→");
            // Each handler copies the event to a local before the null check, so an unsubscribe
            // between the check and the call cannot invoke a null delegate.
            _prevFrameButton.Click += delegate { var h = PrevFrameRequested; if (h != null) h(this, EventArgs.Empty); };
            _playPauseButton.Click += delegate { var h = PlayPauseToggled; if (h != null) h(this, EventArgs.Empty); };
            _nextFrameButton.Click += delegate { var h = NextFrameRequested; if (h != null) h(this, EventArgs.Empty); };

            _animSlider = new SeekSliderControl();
            _animSlider.BackColor = Color.FromArgb(44, 44, 44);
            _animSlider.AccentColor = Color.FromArgb(129, 199, 132);
            _animSlider.ValueChangedByUser += delegate(object s, int frameIndex)
            {
                var h = AnimationSeekRequested; if (h != null) h(this, frameIndex);
            };

            _frameCountTextBox = CreateReadOnlyInfoBox("0 / 0", 88);

            _animRow.Controls.Add(_prevFrameButton);
            _animRow.Controls.Add(_playPauseButton);
            _animRow.Controls.Add(_nextFrameButton);
            _animRow.Controls.Add(_animSlider);
            _animRow.Controls.Add(_frameCountTextBox);

            // Page row (bottom)
            _pageRow = new Panel();
            _pageRow.BackColor = Color.FromArgb(36, 36, 36);
            _pageRow.Height = PageRowHeight;

            _pageCountTextBox = CreateReadOnlyInfoBox("0 / 0", 116);
            _pageCountTextBox.Font = new Font("Yu Gothic UI", 12.0f, FontStyle.Bold);

            _pageSlider = new SeekSliderControl();
            _pageSlider.BackColor = Color.FromArgb(36, 36, 36);
            _pageSlider.ValueChangedByUser += delegate(object s, int pageIndex)
            {
                var h = PageSeekRequested; if (h != null) h(this, pageIndex);
            };

            _pageRow.Controls.Add(_pageCountTextBox);
            _pageRow.Controls.Add(_pageSlider);

            // Neither row is docked; their bounds come only from LayoutChildren, so any new child
            // needs bounds there too.
            Controls.Add(_animRow);
            Controls.Add(_pageRow);

            // LayoutChildren returns early while the client width is zero or less, so layout is
            // redone in OnResize once the control gets a real size.
            UpdateHeight();
            LayoutChildren();
        }

        /// <summary>
        /// Minimum height of this control given current visibility state.
        /// </summary>
        public int PreferredTotalHeight
        {
            get { return PageRowHeight + (_isAnimationVisible ? AnimRowHeight : 0); }
        }

        /// <summary>
        /// The reserved width is clamped to at least 96, e.g. 50 becomes 96 and 150 stays 150. The
        /// page counter is hidden in fullscreen because the page slider then starts past that
        /// reserved width.
        /// </summary>
        public void SetFullscreenLayout(bool isFullscreen, int leftOverlayReservedWidth)
        {
            _isFullscreenLayout = isFullscreen;
            _fullscreenLeftSpacerWidth = leftOverlayReservedWidth < 96 ? 96 : leftOverlayReservedWidth;

            _pageCountTextBox.Visible = !isFullscreen;
            // The fullscreen color has alpha 220, and the page row copies BackColor so both rows
            // match.
            BackColor = isFullscreen ? Color.FromArgb(220, 28, 28, 28) : Color.FromArgb(36, 36, 36);
            _pageRow.BackColor = BackColor;
            LayoutChildren();
            // Layout runs first; both steps read the flag and spacer width just stored.
            UpdateFullscreenRegion();
        }

        public void SetPageState(int currentIndex, int totalCount)
        {
            // With no pages the slider is disabled and collapsed to 0..0. With one page it shows
            // "1 / 1" but stays disabled. The index is shown one-based, e.g. index 4 of 10 reads
            // "5 / 10" and the slider runs 0..9.
            if (totalCount <= 0)
            {
                _pageCountTextBox.Text = "0 / 0";
                _pageSlider.Enabled = false;
                _pageSlider.Minimum = 0;
                _pageSlider.Maximum = 0;
                _pageSlider.Value = 0;
                return;
            }
            _pageCountTextBox.Text = string.Format("{0} / {1}", currentIndex + 1, totalCount);
            _pageSlider.Enabled = totalCount > 1;
            _pageSlider.Minimum = 0;
            _pageSlider.Maximum = totalCount - 1;
            _pageSlider.Value = currentIndex;
        }

        public void SetAnimationVisible(bool visible)
        {
            // Only a real change resizes and relays out; the height change raises OnResize, which
            // also rebuilds the fullscreen region.
            if (_isAnimationVisible != visible)
            {
                _isAnimationVisible = visible;
                _animRow.Visible = visible;
                UpdateHeight();
                LayoutChildren();
            }
        }

        public void SetAnimationState(int currentFrame, int totalFrames, bool isPlaying)
        {
            // The button text is set before the early return, so play/pause state still shows when
            // there is at most one frame; that case gets "0 / 0" and a disabled 0..0 slider.
            _playPauseButton.Text = isPlaying ? "⏸" : "▶";

            if (totalFrames <= 1)
            {
                _frameCountTextBox.Text = "0 / 0";
                _animSlider.Enabled = false;
                _animSlider.Minimum = 0;
                _animSlider.Maximum = 0;
                _animSlider.Value = 0;
                return;
            }
            _frameCountTextBox.Text = string.Format("{0} / {1}", currentFrame + 1, totalFrames);
            _animSlider.Enabled = true;
            _animSlider.Minimum = 0;
            _animSlider.Maximum = totalFrames - 1;
            _animSlider.Value = currentFrame;
        }

        /// <summary>
        /// Every size change, including the height change from SetAnimationVisible, repositions
        /// children and rebuilds the clip region.
        /// </summary>
        protected override void OnResize(EventArgs eventargs)
        {
            base.OnResize(eventargs);
            LayoutChildren();
            UpdateFullscreenRegion();
        }

        private void UpdateFullscreenRegion()
        {
            // The old Region is kept so it can be disposed after being replaced; outside
            // fullscreen or at zero size the clip is removed entirely.
            var oldRegion = Region;
            if (!_isFullscreenLayout || ClientSize.Width <= 0 || ClientSize.Height <= 0)
            {
                if (oldRegion != null)
                {
                    Region = null;
                    oldRegion.Dispose();
                }
                return;
            }

            // Example: width 800, spacer 110, animation visible. That gives leftSpacer 122 and a
            // page strip from x 122 to 800 at y 34, height 42, joined with the full-width
            // animation row at y 0..34; the left 122 pixels of the page row are cut away.
            int width = ClientSize.Width;
            int y = _isAnimationVisible ? AnimRowHeight : 0;
            int leftSpacer = _fullscreenLeftSpacerWidth + 12;
            // On very narrow bars this keeps the strip width non-negative, e.g. width 100 with
            // spacer 122 gives an empty page strip.
            if (leftSpacer > width) leftSpacer = width;

            var newRegion = new Region(new Rectangle(leftSpacer, y, Math.Max(0, width - leftSpacer), PageRowHeight));
            if (_isAnimationVisible)
                newRegion.Union(new Rectangle(0, 0, width, AnimRowHeight));

            Region = newRegion;
            if (oldRegion != null) oldRegion.Dispose();
        }

        private void UpdateHeight()
        {
            Height = PreferredTotalHeight;
        }

        private void LayoutChildren()
        {
            int w = ClientSize.Width;
            if (w <= 0) return;

            int top = 0;

            // Animation row
            if (_isAnimationVisible)
            {
                _animRow.SetBounds(0, top, w, AnimRowHeight);
                int iconButtonSize = 30;
                int iconButtonHeight = 26;
                // Buttons are 30×26, centered vertically at (34 − 26) / 2 = 4. Each of the first
                // two advances left by 34 and the last by 38, so the slider starts at 8 + 34 + 34
                // + 38 = 114.
                int iconTop = (AnimRowHeight - iconButtonHeight) / 2;
                int left = 8;

                _prevFrameButton.SetBounds(left, iconTop, iconButtonSize, iconButtonHeight);
                left += iconButtonSize + 4;
                _playPauseButton.SetBounds(left, iconTop, iconButtonSize, iconButtonHeight);
                left += iconButtonSize + 4;
                _nextFrameButton.SetBounds(left, iconTop, iconButtonSize, iconButtonHeight);
                left += iconButtonSize + 8;

                int frameInfoWidth = 88;
                // The frame counter sits 10 pixels from the right edge, but Math.Max keeps it at
                // least 10 pixels past the slider start. Example: width 800 puts the counter at
                // 702 and gives a slider width of 702 − 114 − 8 = 580.
                int sliderRight = Math.Max(left + 10, w - frameInfoWidth - 10);
                _frameCountTextBox.SetBounds(sliderRight, 7, frameInfoWidth, 20);

                int sliderWidth = Math.Max(20, sliderRight - left - 8);
                _animSlider.SetBounds(left, 5, sliderWidth, AnimRowHeight - 10);

                top += AnimRowHeight;
            }

            // The page row sits under the animation row when that is visible and at the top
            // otherwise.
            _pageRow.SetBounds(0, top, w, PageRowHeight);

            // In windowed mode the slider starts at 132, just right of the 116-wide counter at x
            // 10, e.g. width 800 gives slider width 656. In fullscreen it starts at spacer + 20,
            // which is 8 pixels inside the visible strip that UpdateFullscreenRegion begins at
            // spacer + 12.
            int x = _isFullscreenLayout ? _fullscreenLeftSpacerWidth + 20 : 132;
            if (!_isFullscreenLayout)
                _pageCountTextBox.SetBounds(10, 9, 116, 24);

            int sliderWidthForPageRow = Math.Max(20, w - x - 12);
            // The slider is 42 − 18 = 24 high at y 9, which centers it vertically in the row.
            _pageSlider.SetBounds(x, 9, sliderWidthForPageRow, PageRowHeight - 18);
        }

        /// <summary>
        /// Shared styling for the three frame buttons; TabStop is off so Tab never moves focus onto
        /// them.
        /// </summary>
        private static Button CreateIconButton(string text)
        {
            return new Button
            {
                Text = text,
                FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 1, BorderColor = Color.FromArgb(75, 75, 75) },
                BackColor = Color.FromArgb(56, 56, 56),
                ForeColor = Color.White,
                Font = new Font("Yu Gothic UI", 9.0f, FontStyle.Bold),
                TabStop = false,
                Cursor = Cursors.Hand
            };
        }

        /// <summary>
        /// Builds a read-only, borderless, centered TextBox that serves as a counter label, with
        /// its back color matching the page row; the page counter later swaps its font for a 12pt
        /// bold one.
        /// </summary>
        private static TextBox CreateReadOnlyInfoBox(string initialText, int width)
        {
            var box = new TextBox();
            box.Text = initialText;
            box.ReadOnly = true;
            box.BorderStyle = BorderStyle.None;
            box.BackColor = Color.FromArgb(36, 36, 36);
            box.ForeColor = Color.Gainsboro;
            box.Font = new Font("Yu Gothic UI", 9.5f, FontStyle.Regular);
            box.TextAlign = HorizontalAlignment.Center;
            box.Width = width;
            box.TabStop = false;
            return box;
        }
    }
}
