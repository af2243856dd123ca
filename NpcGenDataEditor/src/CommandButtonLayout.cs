using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NpcGenDataEditor
{
    /// <summary>
    /// DPI-aware, image-plus-text layout math for command buttons (Save/Export,
    /// Open/Delete footers), usable at different DPI settings without rendering a window.
    /// </summary>
    public static class CommandButtonLayout
    {
        /// <summary>Default gap (DPI-scaled) between the icon and the caption.</summary>
        public const int DefaultGap = 4;
        /// <summary>Default minimum horizontal chrome pad at 96 DPI (6 px).</summary>
        public const int ChromePad = 6;
        /// <summary>Default flat-border thickness at 96 DPI (1 px).</summary>
        public const int BorderThickness = 1;
        /// <summary>Default minimum button height at 96 DPI (28 px).</summary>
        public const int DefaultMinHeight = 28;

        /// <summary>
        /// Process-wide, so one test setting it changes layout for every caller until it is cleared
        /// with null.
        /// </summary>
        private static float? _dpiOverride;

        /// <summary>The DPI override used for layout tests, or null when none is set.</summary>
        public static float? DpiOverride => _dpiOverride;

        /// <summary>Overrides the effective DPI for layout tests. Pass null to clear.</summary>
        public static void SetDpiOverride(float? dpi)
        {
            // Bounds are inclusive, so 72 and 384 are accepted. A null value skips the check and
            // clears the override.
            if (dpi.HasValue && (dpi.Value < 72f || dpi.Value > 384f))
                throw new ArgumentOutOfRangeException(nameof(dpi), "DPI override must be in 72..384.");
            _dpiOverride = dpi;
        }

        /// <summary>
        /// Resolves effective DPI. Priority: test override → current window/control
        /// DPI (System.Windows.Forms DeviceDpi) → system DPI → measured screen.
        /// </summary>
        public static float GetEffectiveDpi(Control control = null, Font font = null)
        {
            // The override wins over every real DPI source, so tests get the same numbers on any
            // machine.
            if (_dpiOverride.HasValue)
                return _dpiOverride.Value;

            if (control != null)
            {
                // Any failure here, such as the entry point being absent from an older user32,
                // falls through to the system DPI.
                try
                {
                    // Reading Handle on a control without one would create the window, so the
                    // per-window query runs only once a handle already exists.
                    if (control.IsHandleCreated)
                    {
                        var uiDpi = GetDpiForWindow(control.Handle);
                        if (uiDpi > 0)
                            return uiDpi;
                    }

                    // DeviceDpi needs no handle, which makes it the fallback for controls that are
                    // not yet shown.
                    var deviceDpi = ReadDeviceDpi(control);
                    if (deviceDpi > 0)
                        return deviceDpi;
                }
                catch
                {
                }
            }

            try
            {
                var systemDpi = GetDpiForSystem();
                if (systemDpi > 0)
                    return systemDpi;
            }
            catch
            {
            }

            // This is the last resort: a 1x1 bitmap's graphics context reports a DPI, and 96 is
            // used if even that reads as zero.
            using var bmp = new Bitmap(1, 1);
            using var gfx = Graphics.FromImage(bmp);
            var measured = gfx.DpiX;
            return measured > 0 ? measured : 96f;
        }

        /// <summary>DPI-scales a 96-DPI design pixel value. See <see cref="GetEffectiveDpi"/> for caveats.</summary>
        public static int DpiScale(int designPx, Font font, Control control = null)
        {
            var dpi = GetEffectiveDpi(control, font);
            // The scale is relative to 96 DPI, so at 144 DPI a 6 px pad becomes Math.Round(6 *
            // 1.5) = 9.
            var scale = dpi / 96f;
            // The result is clamped to at least 1, so a zero or negative design value still gives
            // 1 px.
            return Math.Max(1, (int)Math.Round(designPx * scale));
        }

        /// <summary>
        /// Single-line, unpadded format flags used to measure and draw button captions.
        /// The prefix character is shown literally unless <paramref name="useMnemonic"/> is set.
        /// </summary>
        public static TextFormatFlags GetCaptionFormatFlags(bool useMnemonic)
        {
            var flags = TextFormatFlags.SingleLine | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.NoPadding;
            // Without NoPrefix, an '&' in the caption is consumed as a mnemonic marker and the
            // measured width shrinks.
            if (!useMnemonic) flags |= TextFormatFlags.NoPrefix;
            return flags;
        }

        /// <summary>
        /// Measures the caption on one line with no width limit. Throws when font is null.
        /// </summary>
        public static Size MeasureText(string text, Font font, bool useMnemonic = false)
        {
            if (font == null) throw new ArgumentNullException(nameof(font));
            // Empty or null text is measured as a single space, so the height stays one line tall
            // rather than zero.
            return TextRenderer.MeasureText(
                string.IsNullOrEmpty(text) ? " " : text,
                font,
                new Size(int.MaxValue, int.MaxValue),
                GetCaptionFormatFlags(useMnemonic));
        }

        /// <summary>
        /// Returns glyph + gap + caption width. The gap counts only when both an icon and text
        /// exist, and a non-positive glyphSize counts as no icon.
        /// </summary>
        public static int MeasureContentWidth(string text, Font font, int glyphSize, int gap = DefaultGap, bool useMnemonic = false)
        {
            var icon = glyphSize > 0 ? glyphSize : 0;
            var measure = MeasureText(text, font, useMnemonic);
            var hasText = !string.IsNullOrEmpty(text);
            var gapAdded = icon > 0 && hasText ? gap : 0;
            // With no text the placeholder space's width is dropped, so an icon-only button
            // measures exactly glyphSize.
            return icon + gapAdded + (hasText ? measure.Width : 0);
        }

        public static Size MeasureMinimumSize(string text, Font font, int glyphSize, int minHeight, int gap = DefaultGap, bool useMnemonic = false, Control control = null)
        {
            var pad = DpiScale(ChromePad, font, control);
            var contentW = MeasureContentWidth(text, font, glyphSize, gap, useMnemonic);
            var textSize = MeasureText(text, font, useMnemonic);
            var contentH = Math.Max(glyphSize > 0 ? glyphSize : 0, string.IsNullOrEmpty(text) ? 0 : textSize.Height);

            // Example at 96 DPI with a 16 px glyph and 40 px caption: 16+4+40 + 6*2 + 1*2 = 74.
            var minW = contentW + (pad * 2) + (BorderThickness * 2);
            // A minHeight of zero or less falls back to DefaultMinHeight. The content also gets 4
            // design px of vertical breathing room plus the border.
            var minH = Math.Max(minHeight > 0 ? minHeight : DefaultMinHeight, contentH + DpiScale(4, font, control) + (BorderThickness * 2));
            return new Size(minW, minH);
        }

        /// <summary>
        /// Computes the final client-coordinate image and text rectangles, centered
        /// as one glyph+gap+caption group between the DPI pads and vertically within
        /// the client height.
        /// </summary>
        public static CommandButtonContentLayout Compute(Size clientSize, Image image, string text, Font font, int glyphSize, int gap = DefaultGap, bool useMnemonic = false, Control control = null)
        {
            if (font == null) throw new ArgumentNullException(nameof(font));

            // Negative client sizes are clamped to zero, so a layout always comes back even for
            // collapsed buttons.
            var client = new Rectangle(0, 0, Math.Max(0, clientSize.Width), Math.Max(0, clientSize.Height));
            // A zero glyphSize hides the image even when one is supplied, and the same rule
            // decides whether a gap is added.
            var hasImage = image != null && glyphSize > 0;
            var hasText = !string.IsNullOrEmpty(text);

            var textSize = hasText ? MeasureText(text, font, useMnemonic) : Size.Empty;
            var imageW = hasImage ? glyphSize : 0;
            var imageH = hasImage ? glyphSize : 0;
            var gapPx = hasImage && hasText ? gap : 0;

            var groupW = imageW + gapPx + textSize.Width;
            var groupH = Math.Max(imageH, textSize.Height);

            // The group is centered horizontally between equal DPI-scaled chrome pads
            // and vertically inside the 1 px flat border.
            var padX = DpiScale(ChromePad, font, control);
            var padY = BorderThickness;
            // contentW is the right pad edge, never left of the left pad, so innerW becomes 0
            // instead of going negative on tiny buttons.
            var contentW = Math.Max(padX, client.Width - padX);
            var contentH = Math.Max(padY, client.Height - padY);
            var innerW = Math.Max(0, contentW - padX);
            var innerH = Math.Max(0, contentH - padY);
            // When the group is wider than the space between the pads, it is pinned to the left
            // pad rather than centered, and it overflows to the right.
            var groupX = padX + Math.Max(0, (innerW - groupW) / 2);
            var groupY = padY + Math.Max(0, (innerH - groupH) / 2);

            var groupBounds = new Rectangle(groupX, groupY, groupW, groupH);
            var imageBounds = Rectangle.Empty;
            if (hasImage)
            {
                // The image and text are each centered inside the group's height, so the shorter
                // of the two is vertically aligned with the taller one.
                var iy = groupY + Math.Max(0, (groupH - imageH) / 2);
                imageBounds = new Rectangle(groupX, iy, imageW, imageH);
            }

            var textBounds = Rectangle.Empty;
            if (hasText)
            {
                // The text starts right after the icon and gap. With no image, imageW and gapPx
                // are both 0.
                var tx = groupX + imageW + gapPx;
                var ty = groupY + Math.Max(0, (groupH - textSize.Height) / 2);
                textBounds = new Rectangle(tx, ty, textSize.Width, textSize.Height);
            }

            return new CommandButtonContentLayout(
                client,
                imageBounds,
                textBounds,
                groupBounds,
                textSize,
                glyphSize,
                gapPx);
        }

        /// <summary>
        /// True when, for non-empty text, the text rect has the caption's natural width,
        /// lies between the horizontal pads and inside the client height, the group fits
        /// between the pads and within the client height, and the image rect (if any)
        /// lies inside the client. Empty-text layouts always pass.
        /// </summary>
        public static bool TextFitsSingleLine(CommandButtonContentLayout layout, Size clientSize, Control control = null)
        {
            if (!layout.HasText) return true;
            // Passing a null font is fine here, because DPI resolution ignores the font.
            var padX = DpiScale(ChromePad, null, control);
            var innerW = Math.Max(0, clientSize.Width - (padX * 2));

            // A text rect narrower than the natural caption width means the caption would clip or
            // ellipsize.
            if (layout.TextBounds.Width != layout.TextSize.Width) return false;
            if (layout.TextBounds.Left < padX || layout.TextBounds.Right > clientSize.Width - padX) return false;
            if (layout.TextBounds.Top < 0 || layout.TextBounds.Bottom > clientSize.Height) return false;

            // Group width is checked against the space between both pads. Height is checked
            // against the full client, not the bordered inner box.
            if (layout.GroupBounds.Width > innerW || layout.GroupBounds.Height > clientSize.Height) return false;

            if (layout.HasImage)
            {
                if (layout.ImageBounds.Top < 0 || layout.ImageBounds.Bottom > clientSize.Height) return false;
                if (layout.ImageBounds.Left < 0 || layout.ImageBounds.Right > clientSize.Width) return false;
            }

            return true;
        }

        /// <summary>
        /// True when the group fits inside the padded content box and its center lies
        /// within <paramref name="tolerance"/> pixels of the content box center on both axes.
        /// </summary>
        public static bool GroupCentered(CommandButtonContentLayout layout, Size clientSize, int tolerance = 1, Control control = null)
        {
            var padX = DpiScale(ChromePad, null, control);
            var padY = BorderThickness;
            var contentW = Math.Max(padX, clientSize.Width - padX);
            var contentH = Math.Max(padY, clientSize.Height - padY);
            var innerW = Math.Max(0, contentW - padX);
            var innerH = Math.Max(0, contentH - padY);
            // This overflow check uses the border-inset inner box, which is stricter vertically
            // than TextFitsSingleLine.
            if (layout.GroupBounds.Width > innerW || layout.GroupBounds.Height > innerH) return false;

            // Example: width 100, pad 6 gives innerW 88, so the ideal center is 6 + 44 = 50.
            var idealGroupX = (float)padX + (innerW / 2f);
            var idealGroupY = (float)padY + (innerH / 2f);
            var actualGroupX = layout.GroupBounds.Left + (layout.GroupBounds.Width / 2f);
            var actualGroupY = layout.GroupBounds.Top + (layout.GroupBounds.Height / 2f);
            // Integer halving in Compute can shift the group by half a pixel, which is why a
            // tolerance of 1 is used.
            if (Math.Abs(actualGroupX - idealGroupX) > tolerance) return false;
            if (Math.Abs(actualGroupY - idealGroupY) > tolerance) return false;

            return true;
        }

        /// <summary>
        /// Trivially true unless both an image and text are present.
        /// </summary>
        public static bool ImageAndTextVerticallyCoCentered(CommandButtonContentLayout layout, int tolerance = 1)
        {
            if (!layout.HasImage || !layout.HasText) return true;
            var imageCenter = layout.ImageBounds.Top + (layout.ImageBounds.Height / 2f);
            var textCenter = layout.TextBounds.Top + (layout.TextBounds.Height / 2f);
            return Math.Abs(imageCenter - textCenter) <= tolerance;
        }

        /// <summary>
        /// Returns true when a child control's screen rectangle is fully contained
        /// inside every ancestor's client rectangle from its parent up to (but not
        /// including) <paramref name="stopAt"/>, or to the root control when
        /// <paramref name="stopAt"/> is null. Used by tests to prove a button lives
        /// inside its footer panel.
        /// </summary>
        public static bool IsFullyContainedInAncestors(Control child, Control stopAt = null, int tolerance = 1)
        {
            // A detached or handle-less child has no screen rectangle to compare, so it is treated
            // as contained.
            if (child == null || child.Parent == null) return true;
            if (!child.IsHandleCreated) return true;
            var childScreen = child.RectangleToScreen(new Rectangle(0, 0, child.Width, child.Height));
            for (Control p = child.Parent; p != null && !ReferenceEquals(p, stopAt); p = p.Parent)
            {
                // Ancestors without a handle are skipped rather than failing the check.
                if (!p.IsHandleCreated) continue;
                var parentScreen = p.RectangleToScreen(p.ClientRectangle);
                if (childScreen.Left < parentScreen.Left - tolerance) return false;
                if (childScreen.Top < parentScreen.Top - tolerance) return false;
                if (childScreen.Right > parentScreen.Right + tolerance) return false;
                if (childScreen.Bottom > parentScreen.Bottom + tolerance) return false;
            }
            return true;
        }

        /// <summary>
        /// Simulates the older Padding/TextAlign/ImageAlign layout on a real button,
        /// so tests can assert that a single-line, large-font caption would have clipped.
        /// Returns true when the caption's natural width exceeds the space left in the
        /// button's client area after its symmetric padding, the glyph and the gap.
        /// </summary>
        public static bool OldOpticalPaddingWouldSqueeze(string text, Font font, int buttonWidth, int glyphSize, int minPad = CommandButtonLayout.ChromePad)
        {
            if (font == null) throw new ArgumentNullException(nameof(font));
            var natural = TextRenderer.MeasureText(
                string.IsNullOrEmpty(text) ? " " : text,
                font,
                new Size(int.MaxValue, int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

            // The old layout used a 4 px gap when there was both a glyph and a text.
            var hasBoth = glyphSize > 0 && !string.IsNullOrEmpty(text);
            var gapOld = hasBoth ? 4 : 0;
            var imageWidth = glyphSize + gapOld + natural.Width;
            // The 4 here subtracts a fixed border allowance from the width; it does not scale with
            // DPI.
            var innerWidth = Math.Max(0, buttonWidth - 4);
            // The pad is never below minPad, and it equals minPad when the content is wider than
            // the inner width.
            var asymmetricPad = innerWidth <= 0 ? minPad : Math.Max(minPad, (innerWidth - imageWidth) / 2);

            using var button = new Button
            {
                Width = buttonWidth,
                Height = DefaultMinHeight,
                FlatStyle = FlatStyle.Flat,
                Font = font,
                Text = text,
                TextImageRelation = TextImageRelation.ImageBeforeText,
                TextAlign = ContentAlignment.MiddleLeft,
                ImageAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = false,
                UseVisualStyleBackColor = false,
                Padding = new Padding(asymmetricPad, 0, asymmetricPad, 0),
            };
            button.FlatAppearance.BorderSize = BorderThickness;
            if (glyphSize > 0)
            {
                var bmp = new Bitmap(glyphSize, glyphSize);
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Black);
                button.Image = bmp;
            }

            // Reading Handle forces the native button to be created so ClientSize reflects the
            // real control.
            _ = button.Handle;
            var oldContentW = Math.Max(0, button.ClientSize.Width - button.Padding.Horizontal);
            // The old layout's space left for text is the padded client width minus the glyph and
            // the fixed 4 px gap.
            var oldTextW = oldContentW - glyphSize - (hasBoth ? 4 : 0);
            var squeeze = oldTextW < natural.Width;
            // The bitmap is disposed here by hand because the button's own disposal is not relied
            // on to release it.
            button.Image?.Dispose();
            return squeeze;
        }

        // Its own method, so a runtime without Control.DeviceDpi fails inside GetEffectiveDpi's try.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static int ReadDeviceDpi(Control control) => control.DeviceDpi;

        [DllImport("user32.dll", EntryPoint = "GetDpiForWindow")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);

        [DllImport("user32.dll", EntryPoint = "GetDpiForSystem")]
        private static extern uint GetDpiForSystem();
    }
}
