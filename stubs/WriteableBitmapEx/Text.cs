// Stand-in for WriteableBitmapEx text drawing (PortableFontDesc, GlyphFont, LetterGlyphTool, DrawString) written for this project; glyphs come from WPF text rendering.
using System.Globalization;

namespace System.Windows.Media.Imaging
{
    public class PortableFontDesc
    {
        public PortableFontDesc(string name = "Arial", int emsize = 12, bool isbold = false, bool isitalic = false, bool cleartype = false)
        {
            // The cleartype argument is dropped and no IsClearType property is kept.
            // WriteableBitmapEx's PortableFontDesc stores it as IsClearType.
            FontName = name;
            EmSize = emsize;
            IsBold = isbold;
            IsItalic = isitalic;
        }

        public string FontName { get; }
        public int EmSize { get; }
        public bool IsBold { get; }
        public bool IsItalic { get; }
    }

    public class GlyphFont
    {
        internal GlyphFont(PortableFontDesc desc)
        {
            Desc = desc;
            Typeface = new Typeface(new FontFamily(desc.FontName), desc.IsItalic ? FontStyles.Italic : FontStyles.Normal,
                desc.IsBold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        }

        internal PortableFontDesc Desc { get; }
        internal Typeface Typeface { get; }

        internal FormattedText Format(string text, Color color)
            => new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, Typeface, Desc.EmSize, new SolidColorBrush(color), 1.0);

        /// <summary>Width of the text in pixels.</summary>
        public int GetTextWidth(string text) => (int)Math.Ceiling(Format(text, Colors.Black).WidthIncludingTrailingWhitespace);
    }

    public static class LetterGlyphTool
    {
        public static GlyphFont GetFont(PortableFontDesc desc) => new GlyphFont(desc);
    }

    public static partial class WriteableBitmapExtensions
    {
        /// <summary>Draws the text with its top-left corner at (x0, y0), over a filled background when bgColor is given.</summary>
        public static unsafe void DrawString(this WriteableBitmap bmp, int x0, int y0, Color fontColor, Color? bgColor, GlyphFont font, string text)
        {
            if (string.IsNullOrEmpty(text))
                return;
            var formatted = font.Format(text, fontColor);
            int tw = (int)Math.Ceiling(formatted.WidthIncludingTrailingWhitespace), th = (int)Math.Ceiling(formatted.Height);
            if (tw <= 0 || th <= 0)
                return;
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                if (bgColor.HasValue)
                    dc.DrawRectangle(new SolidColorBrush(bgColor.Value), null, new Rect(0, 0, tw, th));
                dc.DrawText(formatted, new Point(0, 0));
            }
            var rendered = new RenderTargetBitmap(tw, th, 96, 96, PixelFormats.Pbgra32);
            rendered.Render(visual);
            int[] src = ReadPixels(rendered);
            int pw = bmp.PixelWidth;
            edit(bmp, (p, w, h) =>
            {
                int* px = (int*)p;
                for (int y = Math.Max(0, y0); y < Math.Min(h, y0 + th); y++)
                    for (int x = Math.Max(0, x0); x < Math.Min(pw, x0 + tw); x++)
                        px[y * w + x] = Blend(src[(y - y0) * tw + (x - x0)], px[y * w + x]);
            });
        }
    }
}
