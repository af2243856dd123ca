/*
 * A Button subclass that, once EnableCenteredCommandLayout or ApplyTo switches it on, paints its
 * own flat face: the fill, the border, a glyph fitted into a square, the caption and a focus
 * rectangle, all positioned by CommandButtonLayout.Compute. Until then, OnPaint falls back to
 * stock Button painting. Mouse, focus, enabled and default-button events update the hover, pressed
 * and default flags and repaint. Text, font and DPI changes recompute the side padding and
 * MinimumSize. The scaled glyph is cached per source image and size, and is disposed when it is
 * rebuilt or the control is disposed; PaintCommandFace is static and accepts any Button.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace NpcGenDataEditor
{
   /// <summary>
   /// Compact command button: measured icon+caption group inside one padded face.
   /// Painting is custom, so Windows Forms cannot draw a separate outer ring.
   /// </summary>
   public class CenteredCommandButton : Button
   {
      /// <summary>
      /// Set only by EnableCenteredCommandLayout; while it is false, OnPaint and the text, font,
      /// DPI and size handlers leave everything to the base Button.
      /// </summary>
      private bool _centeredLayout;
      private bool _hover;
      private bool _pressed;
      /// <summary>
      /// The scaled copy built from _fittedGlyphSource; it stays valid only while that source is
      /// still the current Image and the copy's width and height equal _glyphSize.
      /// </summary>
      private Image _fittedGlyph;
      private Image _fittedGlyphSource;
      private int _glyphSize = 16;

      /// <summary>
      /// Sets up user painting, double buffering and flat, centered, non-ellipsis properties, but
      /// the custom face is drawn only after the centered layout is enabled.
      /// </summary>
      public CenteredCommandButton()
      {
         // Custom paint with double buffering.
         SetStyle(ControlStyles.UserPaint
                  | ControlStyles.ResizeRedraw
                  | ControlStyles.AllPaintingInWmPaint
                  | ControlStyles.OptimizedDoubleBuffer,
                  true);
         UpdateStyles();

         FlatStyle = FlatStyle.Flat;
         UseVisualStyleBackColor = false;
         UseCompatibleTextRendering = false;
         AutoEllipsis = false;
         TextImageRelation = TextImageRelation.Overlay;
         ImageAlign = ContentAlignment.MiddleCenter;
         TextAlign = ContentAlignment.MiddleCenter;
      }

      public int GlyphSize
      {
         get { return _glyphSize; }
         set
         {
            // Negative sizes are stored as 0, which makes GetFittedGlyph return null so that no
            // glyph is drawn.
            if (_glyphSize == value) return;
            _glyphSize = Math.Max(0, value);
            InvalidateFittedGlyph();
            UpdateMinimumFromContent();
            Invalidate();
         }
      }

      public bool CenteredCommandLayout
      {
         get { return _centeredLayout; }
      }

      /// <summary>
      /// Safe to call repeatedly. Each call re-applies the properties, rescales the side padding
      /// for the current font and DPI, drops the cached glyph and refreshes the minimum size.
      /// </summary>
      public void EnableCenteredCommandLayout(int glyphSize = 16)
      {
         _centeredLayout = true;
         _glyphSize = Math.Max(0, glyphSize);

         FlatStyle = FlatStyle.Flat;
         UseVisualStyleBackColor = false;
         UseCompatibleTextRendering = false;
         AutoEllipsis = false;
         TextImageRelation = TextImageRelation.Overlay;
         ImageAlign = ContentAlignment.MiddleCenter;
         TextAlign = ContentAlignment.MiddleCenter;

         // The left and right padding is 6 scaled by CommandButtonLayout.DpiScale; there is no
         // vertical padding.
         int sidePadding = CommandButtonLayout.DpiScale(6, Font ?? SystemFonts.DefaultFont, this);
         Padding = new Padding(sidePadding, 0, sidePadding, 0);

         InvalidateFittedGlyph();
         UpdateMinimumFromContent();
         Invalidate();
      }

      /// <summary>
      /// Apply centered compact face to any Button (custom or stock).
      /// </summary>
      public static void ApplyTo(Button btn, int glyphSize = 16)
      {
         if (btn == null) return;
         // Only CenteredCommandButton instances get the custom face; any other Button keeps OS
         // painting and only has AutoEllipsis turned off.
         if (btn is CenteredCommandButton centered)
         {
            centered.EnableCenteredCommandLayout(glyphSize);
            return;
         }
         // Stock buttons stay on OS paint; still prevent ellipsis where supported.
         btn.AutoEllipsis = false;
      }

      /// <summary>
      /// Uses the same inputs and the same gap of 4 as PaintCommandFace, so callers get the
      /// rectangles that will actually be painted.
      /// </summary>
      public CommandButtonContentLayout GetContentLayout()
      {
         Image glyph = GetFittedGlyph();
         return CommandButtonLayout.Compute(
             ClientSize,
             glyph,
             Text,
             Font ?? SystemFonts.DefaultFont,
             _glyphSize,
             4,
             UseMnemonic,
             this);
      }

      /// <summary>
      /// Sets the hover and pressed flags directly and repaints, so a state can be shown without
      /// real mouse input; the next mouse event overwrites them.
      /// </summary>
      public void SetEvidenceVisualState(bool hover, bool pressed)
      {
         _hover = hover;
         _pressed = pressed;
         Invalidate();
      }

      public bool EvidenceHover
      {
         get { return _hover; }
      }

      public bool EvidencePressed
      {
         get { return _pressed; }
      }

      private bool _isDefault;

      public bool IsDefaultAppearance
      {
         get { return _isDefault; }
      }

      /// <summary>
      /// The base call always runs, but a repaint happens only when the default state changes; the
      /// flag selects the highlight color and the thicker border.
      /// </summary>
      public override void NotifyDefault(bool value)
      {
         base.NotifyDefault(value);
         if (_isDefault == value) return;
         _isDefault = value;
         Invalidate();
      }

      protected override void OnTextChanged(EventArgs e)
      {
         base.OnTextChanged(e);
         if (_centeredLayout)
         {
            UpdateMinimumFromContent();
            Invalidate();
         }
      }

      protected override void OnFontChanged(EventArgs e)
      {
         base.OnFontChanged(e);
         if (_centeredLayout)
         {
            RefreshDpiDependentChrome();
            Invalidate();
         }
      }

      protected override void OnDpiChangedAfterParent(EventArgs e)
      {
         base.OnDpiChangedAfterParent(e);
         if (_centeredLayout)
            RefreshDpiDependentChrome();
      }

      protected override void OnEnabledChanged(EventArgs e)
      {
         base.OnEnabledChanged(e);
         Invalidate();
      }

      protected override void OnSizeChanged(EventArgs e)
      {
         base.OnSizeChanged(e);
         if (_centeredLayout)
            Invalidate();
      }

      protected override void OnMouseEnter(EventArgs e)
      {
         base.OnMouseEnter(e);
         _hover = true;
         Invalidate();
      }

      protected override void OnMouseLeave(EventArgs e)
      {
         // Leaving the control clears pressed as well as hover, so moving out while the button is
         // held shows the unpressed face.
         base.OnMouseLeave(e);
         _hover = false;
         _pressed = false;
         Invalidate();
      }

      protected override void OnMouseDown(MouseEventArgs mevent)
      {
         base.OnMouseDown(mevent);
         if (mevent.Button == MouseButtons.Left)
         {
            _pressed = true;
            Invalidate();
         }
      }

      protected override void OnMouseUp(MouseEventArgs mevent)
      {
         base.OnMouseUp(mevent);
         // Clears pressed for any mouse button, although only the left button sets it.
         _pressed = false;
         Invalidate();
      }

      protected override void OnGotFocus(EventArgs e)
      {
         base.OnGotFocus(e);
         Invalidate();
      }

      protected override void OnLostFocus(EventArgs e)
      {
         base.OnLostFocus(e);
         Invalidate();
      }

      protected override void OnPaint(PaintEventArgs e)
      {
         if (!_centeredLayout)
         {
            base.OnPaint(e);
            return;
         }

         // Passes the cached fitted glyph rather than Image, so the glyph is drawn at exactly
         // _glyphSize square.
         PaintCommandFace(this, e.Graphics, GetFittedGlyph(), _glyphSize, _hover, _pressed, _isDefault);
      }

      protected override void Dispose(bool disposing)
      {
         if (disposing)
         {
            // The cached copy is disposed only when it is a separate bitmap, neither the control's
            // Image nor the recorded source; InvalidateFittedGlyph uses the same check.
            if (_fittedGlyph != null && !ReferenceEquals(_fittedGlyph, Image) && !ReferenceEquals(_fittedGlyph, _fittedGlyphSource))
               _fittedGlyph.Dispose();
            _fittedGlyph = null;
            _fittedGlyphSource = null;
         }
         base.Dispose(disposing);
      }

      /// <summary>
      /// For font and DPI changes: the glyph is rebuilt on the next paint, and the padding and
      /// minimum size are recomputed against the new scale.
      /// </summary>
      private void RefreshDpiDependentChrome()
      {
         if (!_centeredLayout) return;
         InvalidateFittedGlyph();
         int sidePadding = CommandButtonLayout.DpiScale(6, Font ?? SystemFonts.DefaultFont, this);
         Padding = new Padding(sidePadding, 0, sidePadding, 0);
         UpdateMinimumFromContent();
         Invalidate();
      }

      /// <summary>
      /// The minimum size comes from the caption, font, glyph size, the value 28 and the gap of 4;
      /// it is assigned only when it differs from the current MinimumSize.
      /// </summary>
      private void UpdateMinimumFromContent()
      {
         if (!_centeredLayout || Font == null) return;
         Size minimum = CommandButtonLayout.MeasureMinimumSize(
             Text,
             Font,
             _glyphSize,
             28,
             4,
             UseMnemonic,
             this);
         if (MinimumSize != minimum) MinimumSize = minimum;
      }

      private void InvalidateFittedGlyph()
      {
         if (_fittedGlyph != null && !ReferenceEquals(_fittedGlyph, Image) && !ReferenceEquals(_fittedGlyph, _fittedGlyphSource))
            _fittedGlyph.Dispose();
         _fittedGlyph = null;
         _fittedGlyphSource = null;
      }

      /// <summary>
      /// Returns the cached copy when it came from the current Image at the current size. Otherwise
      /// it disposes the old copy, records the new source and builds a fresh one. It returns null
      /// when there is no Image or the size is 0 or less.
      /// </summary>
      private Image GetFittedGlyph()
      {
         if (Image == null || _glyphSize <= 0) return null;
         if (_fittedGlyph != null
             && ReferenceEquals(_fittedGlyphSource, Image)
             && _fittedGlyph.Width == _glyphSize
             && _fittedGlyph.Height == _glyphSize)
            return _fittedGlyph;

         InvalidateFittedGlyph();
         _fittedGlyphSource = Image;
         _fittedGlyph = FitGlyphSquare(Image, _glyphSize);
         return _fittedGlyph;
      }

      /// <summary>
      /// Trims transparent margins, falling back to the original image if trimming yields null. The
      /// result is scaled uniformly to fit a transparent size-by-size 32-bit ARGB canvas and
      /// centered on it; the caller owns the returned bitmap.
      /// </summary>
      internal static Image FitGlyphSquare(Image src, int size)
      {
         if (src == null || size <= 0) return null;

         using (Bitmap trimmed = ThemeManager.TrimTransparentMargins(src))
         {
            Image source = trimmed ?? src;
            Bitmap canvas = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(canvas))
            {
               g.Clear(Color.Transparent);
               g.InterpolationMode = InterpolationMode.HighQualityBicubic;
               g.PixelOffsetMode = PixelOffsetMode.HighQuality;

               // For example, a 32 by 20 trimmed image at size 16 gives scale min(0.5, 0.8) = 0.5
               // and a 16 by 10 draw at x 0, y 3.
               float scale = Math.Min((float)size / source.Width, (float)size / source.Height);
               int drawW = Math.Max(1, (int)Math.Round(source.Width * scale));
               int drawH = Math.Max(1, (int)Math.Round(source.Height * scale));
               int x = (size - drawW) / 2;
               int y = (size - drawH) / 2;
               g.DrawImage(source, x, y, drawW, drawH);
            }
            return canvas;
         }
      }

      internal static void PaintCommandFace(Button btn, Graphics g, Image glyph, int glyphSize, bool hover, bool pressed, bool isDefault = false)
      {
         CommandButtonContentLayout layout = CommandButtonLayout.Compute(
             btn.ClientSize,
             glyph,
             btn.Text,
             btn.Font ?? SystemFonts.DefaultFont,
             glyphSize,
             4,
             btn.UseMnemonic,
             btn);

         Color backColor = ResolveBackColor(btn, hover, pressed);
         Color borderColor = ResolveBorderColor(btn, isDefault);
         Color foreColor = ResolveForeColor(btn);

         using (SolidBrush face = new SolidBrush(backColor))
            g.FillRectangle(face, layout.Face);

         // The border width is FlatAppearance.BorderSize with a floor of 1. A default button draws
         // it one thicker and at least 2, so BorderSize 1 gives 2 and BorderSize 3 gives 4.
         int borderWidth = Math.Max(1, btn.FlatAppearance?.BorderSize ?? 1);
         int effectiveBorderWidth = isDefault ? Math.Max(2, borderWidth + 1) : borderWidth;
         using (Pen border = new Pen(borderColor, effectiveBorderWidth))
         {
            // The inset keeps a thick pen inside the client area: width 2 gives inset 0 and width
            // 4 gives inset 1. The extra 1 subtracted from width and height allows for
            // DrawRectangle covering one pixel past its size.
            int inset = Math.Max(0, (effectiveBorderWidth - 1) / 2);
            Rectangle rect = new Rectangle(
                inset,
                inset,
                Math.Max(0, btn.ClientSize.Width - 1 - inset * 2),
                Math.Max(0, btn.ClientSize.Height - 1 - inset * 2));
            g.DrawRectangle(border, rect);
         }

         // Disabled buttons draw the glyph through a gray, half-transparent color matrix instead
         // of directly.
         if (layout.HasImage && glyph != null)
         {
            if (btn.Enabled)
               g.DrawImage(glyph, layout.ImageBounds);
            else
               DrawDisabledImage(g, glyph, layout.ImageBounds);
         }

         if (layout.HasText)
         {
            TextFormatFlags flags = CommandButtonLayout.GetCaptionFormatFlags(btn.UseMnemonic);
            TextRenderer.DrawText(g, btn.Text, btn.Font, layout.TextBounds, foreColor, flags);
         }

         // The focus rectangle sits 3 inside the face. It appears only when the control is focused
         // and, for a CenteredCommandButton, when ShowFocusCues allows it; any other Button shows
         // it whenever it is focused.
         if (btn.Focused && ShouldShowFocusCues(btn))
         {
            Rectangle focusRect = Rectangle.Inflate(layout.Face, -3, -3);
            ControlPaint.DrawFocusRectangle(g, focusRect);
         }
      }

      private static bool ShouldShowFocusCues(Button btn)
      {
         CenteredCommandButton owner = btn as CenteredCommandButton;
         return owner == null || owner.ShowFocusCues;
      }

      /// <summary>
      /// High contrast overrides everything with system colors. Otherwise, disabled uses a
      /// lightened BackColor, pressed uses MouseDownBackColor or a darkened BackColor, hover uses
      /// MouseOverBackColor or a lightened BackColor, and plain BackColor is the fallback.
      /// </summary>
      private static Color ResolveBackColor(Button btn, bool hover, bool pressed)
      {
         if (SystemInformation.HighContrast)
         {
            if (!btn.Enabled) return SystemColors.ControlDark;
            return SystemColors.Control;
         }

         if (!btn.Enabled)
            return ControlPaint.Light(btn.BackColor);

         // Also counts as pressed while the button holds mouse capture and focus with no mouse
         // button down.
         bool isPressed = pressed || (btn.Capture && btn.Focused && Control.MouseButtons == MouseButtons.None);
         if (isPressed)
         {
            if (!btn.FlatAppearance.MouseDownBackColor.IsEmpty)
               return btn.FlatAppearance.MouseDownBackColor;
            return ControlPaint.Dark(btn.BackColor);
         }

         if (hover)
         {
            if (!btn.FlatAppearance.MouseOverBackColor.IsEmpty)
               return btn.FlatAppearance.MouseOverBackColor;
            return ControlPaint.Light(btn.BackColor);
         }

         return btn.BackColor;
      }

      private static Color ResolveForeColor(Button btn)
      {
         if (SystemInformation.HighContrast)
         {
            if (!btn.Enabled) return SystemColors.GrayText;
            return SystemColors.ControlText;
         }
         // Disabled text is GrayText both with and without high contrast.
         if (!btn.Enabled) return SystemColors.GrayText;
         return btn.ForeColor;
      }

      private static Color ResolveBorderColor(Button btn, bool isDefault = false)
      {
         // Precedence is high contrast, then the highlight color for the default button, then
         // FlatAppearance.BorderColor if it is set, then ActiveBorder.
         if (SystemInformation.HighContrast)
            return SystemColors.ControlText;
         if (isDefault)
            return SystemColors.Highlight;
         if (!btn.FlatAppearance.BorderColor.IsEmpty)
            return btn.FlatAppearance.BorderColor;
         return SystemColors.ActiveBorder;
      }

      private static void DrawDisabledImage(Graphics g, Image image, Rectangle bounds)
      {
         using (ImageAttributes attrs = new ImageAttributes())
         {
            // Each output color channel becomes 0.3 times the sum of red, green and blue, which
            // turns the glyph gray; alpha is multiplied by 0.5.
            ColorMatrix matrix = new ColorMatrix
            {
               Matrix00 = 0.30f, Matrix01 = 0.30f, Matrix02 = 0.30f,
               Matrix10 = 0.30f, Matrix11 = 0.30f, Matrix12 = 0.30f,
               Matrix20 = 0.30f, Matrix21 = 0.30f, Matrix22 = 0.30f,
               Matrix33 = 0.5f
            };
            attrs.SetColorMatrix(matrix);
            g.DrawImage(image, bounds, 0, 0, image.Width, image.Height,
                GraphicsUnit.Pixel, attrs);
         }
      }
   }
}
