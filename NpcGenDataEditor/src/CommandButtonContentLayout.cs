/*
 * Immutable result of laying out a command button: the face rectangle, the glyph and caption
 * rectangles, their combined group rectangle, the measured text size, the glyph size and the gap.
 * HasImage and HasText are true only for rectangles with positive width and height, so
 * PaintCommandFace skips a part whose rectangle is empty.
 */
using System.Drawing;
using System.Windows.Forms;

namespace NpcGenDataEditor
{
   /// <summary>
   /// Icon+caption content layout inside a compact command button face.
   /// </summary>
   public readonly struct CommandButtonContentLayout
   {
      public Rectangle Face { get; }
      public Rectangle ImageBounds { get; }
      public Rectangle TextBounds { get; }
      public Rectangle GroupBounds { get; }
      public Size TextSize { get; }
      public int GlyphSize { get; }
      public int Gap { get; }

      public CommandButtonContentLayout(Rectangle face, Rectangle imageBounds, Rectangle textBounds,
          Rectangle groupBounds, Size textSize, int glyphSize, int gap)
      {
         Face = face;
         ImageBounds = imageBounds;
         TextBounds = textBounds;
         GroupBounds = groupBounds;
         TextSize = textSize;
         GlyphSize = glyphSize;
         Gap = gap;
      }

      public bool HasImage { get { return ImageBounds.Width > 0 && ImageBounds.Height > 0; } }
      public bool HasText { get { return TextBounds.Width > 0 && TextBounds.Height > 0; } }
   }
}
