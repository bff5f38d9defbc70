using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace CopyCourier
{
    /// <summary>
    /// Rubber stamps, paper tags, the rank-up banner and the lettering on them, drawn in art units
    /// and anchored at their centre.
    /// </summary>
    public static class StampArt
    {
        private static readonly Color Gold = Color.FromArgb(255, 196, 138, 18);
        private static readonly Color StampPaper = Color.FromArgb(225, 255, 251, 242);
        private static readonly Color GoldPaper = Color.FromArgb(225, 255, 246, 214);
        private static readonly Color GreyPaper = Color.FromArgb(255, 208, 208, 204);
        private static readonly Color Ribbon = Color.FromArgb(255, 52, 101, 190);
        private static readonly Color RibbonBack = Color.FromArgb(255, 34, 70, 140);
        private static readonly Color RibbonEdge = Color.FromArgb(255, 236, 186, 60);

        /// <summary>
        /// The first installed family of a short list: Hangul faces first, so Korean text shows
        /// its glyphs wherever the machine has one, then whatever sans serif is there.
        /// </summary>
        private static readonly FontFamily Face = Pick("Malgun Gothic", "NanumGothic", "Noto Sans CJK KR", "Gulim");

        private static FontFamily Pick(params string[] names)
        {
            foreach (string n in names)
                foreach (FontFamily f in FontFamily.Families)
                    if (string.Equals(f.Name, n, StringComparison.OrdinalIgnoreCase)) return f;
            return FontFamily.GenericSansSerif;
        }

        /// <summary>The text as a filled outline of px em size, bold where the face has bold.</summary>
        private static GraphicsPath Glyphs(string text, float px)
        {
            var path = new GraphicsPath();
            FontStyle style = Face.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : FontStyle.Regular;
            path.AddString(text, Face, (int)style, px, PointF.Empty, StringFormat.GenericTypographic);
            return path;
        }

        private static SizeF Measure(string text, float px)
        {
            using (var path = Glyphs(text, px)) return path.GetBounds().Size;
        }

        /// <summary>
        /// Text centred in the box at px em size, in the graphics' current units; it shrinks to the
        /// box width when it would not fit.
        /// </summary>
        public static void Text(Graphics g, string text, RectangleF box, Color c, float px)
        {
            using (var path = Glyphs(text, px))
            using (var m = new Matrix())
            using (var b = new SolidBrush(c))
            {
                RectangleF r = path.GetBounds();
                float k = r.Width > box.Width ? box.Width / r.Width : 1f;
                // Applied last to first: centre the glyphs on the origin, shrink, move to the box.
                m.Translate(box.X + box.Width / 2, box.Y + box.Height / 2);
                m.Scale(k, k);
                m.Translate(-(r.X + r.Width / 2), -(r.Y + r.Height / 2));
                path.Transform(m);
                g.FillPath(b, path);
            }
        }

        /// <summary>
        /// A rubber stamp: a thick rounded ring and a thin inner line round the text on faint paper,
        /// red, or gold for a milestone, with a few worn specks.
        /// </summary>
        public static Sprite Stamp(string text, bool gold, float scale)
        {
            Color ink = gold ? Gold : ParcelArt.Red;
            SizeF t = Measure(text, 13f);
            float w = t.Width + 22f, h = t.Height + 16f;
            return CrewArt.Make(-w / 2, -h / 2, w / 2, h / 2, scale, false, g =>
            {
                var outer = new RectangleF(-w / 2 + 1.5f, -h / 2 + 1.5f, w - 3f, h - 3f);
                using (var ring = CrewArt.Rounded(outer, 6f))
                using (var paper = new SolidBrush(gold ? GoldPaper : StampPaper))
                using (var pen = new Pen(ink, 2.4f))
                {
                    g.FillPath(paper, ring);
                    g.DrawPath(pen, ring);
                }
                var inner = RectangleF.Inflate(outer, -3.2f, -3.2f);
                using (var line = CrewArt.Rounded(inner, 3.5f))
                using (var pen = new Pen(ink, 0.8f))
                    g.DrawPath(pen, line);
                Text(g, text, inner, ink, 13f);
                // Worn rubber: specks of paper over the ink, the same for the same text.
                var rnd = new Random(text.Length * 7 + (gold ? 1 : 0));
                using (var speck = new SolidBrush(gold ? GoldPaper : StampPaper))
                    for (int i = 0; i < 14; i++)
                    {
                        float d = 0.5f + (float)rnd.NextDouble() * 0.8f;
                        g.FillEllipse(speck, (float)(rnd.NextDouble() - 0.5) * w, (float)(rnd.NextDouble() - 0.5) * h, d, d);
                    }
            });
        }

        /// <summary>A small paper tag with a punched hole at its pointed end; grey for a returned parcel.</summary>
        public static Sprite Label(string text, bool grey, float scale)
        {
            SizeF t = Measure(text, 10f);
            float w = t.Width + 19f, h = t.Height + 9f;
            float l = -w / 2 + 1, r = w / 2 - 1, top = -h / 2 + 1, bottom = h / 2 - 1;
            return CrewArt.Make(-w / 2, -h / 2, w / 2, h / 2, scale, false, g =>
            {
                PointF[] tag =
                {
                    new PointF(l, 0), new PointF(l + 5, top), new PointF(r, top), new PointF(r, bottom), new PointF(l + 5, bottom)
                };
                using (var b = new SolidBrush(grey ? GreyPaper : ParcelArt.Paper)) g.FillPolygon(b, tag);
                using (var p = new Pen(ParcelArt.Ink, 1f) { LineJoin = LineJoin.Round }) g.DrawPolygon(p, tag);
                // The hole shows what is behind the tag.
                g.CompositingMode = CompositingMode.SourceCopy;
                using (var b = new SolidBrush(Color.Transparent)) g.FillEllipse(b, l + 3.6f, -1.4f, 2.8f, 2.8f);
                g.CompositingMode = CompositingMode.SourceOver;
                using (var p = new Pen(ParcelArt.Ink, 0.7f)) g.DrawEllipse(p, l + 3.6f, -1.4f, 2.8f, 2.8f);
                Text(g, text, new RectangleF(l + 8, top, r - l - 10, bottom - top),
                    grey ? Color.FromArgb(255, 96, 96, 96) : Color.FromArgb(255, ParcelArt.Ink), 10f);
            });
        }

        /// <summary>
        /// The rank-up banner: a blue ribbon with gold edges and white lettering, its notched tails
        /// folded behind both ends.
        /// </summary>
        public static Sprite Banner(string text, float scale)
        {
            SizeF t = Measure(text, 14f);
            float w = t.Width + 24f, h = t.Height + 12f, tail = 10f, drop = 5f;
            // The band is raised by half the tails' drop, so the whole ribbon centres on the anchor.
            float l = -w / 2, r = w / 2, top = -h / 2 - drop / 2, bottom = h / 2 - drop / 2;
            return CrewArt.Make(l - tail - 1, top - 1, r + tail + 1, bottom + drop + 1, scale, false, g =>
            {
                foreach (int side in new[] { -1, 1 })
                {
                    float x0 = side < 0 ? l : r, s = side;
                    PointF[] end =
                    {
                        new PointF(x0 - s * 5, top + drop), new PointF(x0 + s * tail, top + drop),
                        new PointF(x0 + s * (tail - 4), (top + bottom) / 2 + drop), new PointF(x0 + s * tail, bottom + drop),
                        new PointF(x0 - s * 5, bottom + drop)
                    };
                    TruckArt.Poly(g, RibbonBack, 1f, end);
                    // The fold between the band and its tail.
                    TruckArt.Poly(g, Color.FromArgb(255, 22, 46, 96), 1f, new PointF(x0, bottom), new PointF(x0 - s * 5, bottom + drop), new PointF(x0 - s * 5, bottom));
                }
                TruckArt.Poly(g, Ribbon, 1f, new PointF(l, top), new PointF(r, top), new PointF(r, bottom), new PointF(l, bottom));
                using (var p = new Pen(RibbonEdge, 1.2f))
                {
                    g.DrawLine(p, l + 1.5f, top + 2f, r - 1.5f, top + 2f);
                    g.DrawLine(p, l + 1.5f, bottom - 2f, r - 1.5f, bottom - 2f);
                }
                var band = new RectangleF(l, top, w, h);
                band.Offset(0.6f, 0.8f);
                Text(g, text, band, RibbonBack, 14f);
                band.Offset(-0.6f, -0.8f);
                Text(g, text, band, Color.White, 14f);
            });
        }
    }
}
