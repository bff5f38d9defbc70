/*
 * Paints the parcel graphics with GDI+. Sprite and BitSprite render into transparent,
 * premultiplied-ARGB bitmaps, and Draw hands each shape to Envelope, Registered, Box or Crate,
 * which build it from small fill, outline and line helpers. All geometry is a fraction of the
 * target rectangle, so one routine serves thumbnails and large pictures; below 18 px of height the
 * finer detail is skipped. FrontTape and Flaps recompute the box geometry through BoxFaces in a
 * space centred on the parcel, so the animated tape and lid pieces follow the same proportions as
 * the painted box. The colours are shared static fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace CopyCourier
{
    /// <summary>The chunky look of letters, boxes and crates.</summary>
    public static class ParcelArt
    {
        /// <summary>
        /// Ink strokes every outline. Its alpha of 210 lets a little of the fill show through the
        /// edge.
        /// </summary>
        public static readonly Color Ink = Color.FromArgb(210, 59, 42, 26);
        private static readonly Color Kraft = Color.FromArgb(255, 200, 149, 90);
        private static readonly Color KraftTop = Color.FromArgb(255, 222, 180, 124);
        private static readonly Color KraftSide = Color.FromArgb(255, 168, 118, 63);
        private static readonly Color Inside = Color.FromArgb(255, 92, 59, 30);
        private static readonly Color Tape = Color.FromArgb(255, 226, 192, 141);
        private static readonly Color TapeTop = Color.FromArgb(255, 238, 213, 168);
        private static readonly Color Purple = Color.FromArgb(255, 142, 108, 200);
        private static readonly Color Cream = Color.FromArgb(255, 243, 230, 207);
        private static readonly Color CreamFlap = Color.FromArgb(255, 231, 213, 180);
        private static readonly Color CreamLine = Color.FromArgb(255, 150, 118, 78);
        public static readonly Color RegBody = Color.FromArgb(255, 214, 230, 247);
        public static readonly Color RegLine = Color.FromArgb(255, 59, 91, 133);
        private static readonly Color RegFlap = Color.FromArgb(255, 194, 214, 238);
        public static readonly Color Red = Color.FromArgb(255, 211, 47, 47);
        public static readonly Color Wax = Color.FromArgb(255, 198, 40, 40);
        private static readonly Color Wood = Color.FromArgb(255, 185, 130, 80);
        private static readonly Color WoodDark = Color.FromArgb(255, 122, 79, 39);
        private static readonly Color WoodFrame = Color.FromArgb(255, 156, 106, 58);
        private static readonly Color Pallet = Color.FromArgb(255, 139, 94, 52);
        internal static readonly Color Paper = Color.FromArgb(255, 255, 253, 247);

        /// <summary>What to paint on this kind's letter or box.</summary>
        public static Sticker StickerOf(ParcelKind k, bool shot)
        {
            // Text and Rich share the Lines sticker. For Image, shot picks the camera over the
            // mountain, and any kind not listed gets no sticker.
            switch (k)
            {
                case ParcelKind.Text:
                case ParcelKind.Rich: return Sticker.Lines;
                case ParcelKind.Image: return shot ? Sticker.Camera : Sticker.Mountain;
                case ParcelKind.Mystery: return Sticker.Question;
                case ParcelKind.Files: return Sticker.Folder;
                default: return Sticker.None;
            }
        }

        public static Sprite Sprite(Shape shape, Sticker sticker, bool striped, bool open, float scale)
        {
            SizeF s = Look.ShapeSize(shape);
            float w = s.Width * scale, h = s.Height * scale;
            // Margin around the parcel. Outline pens are centred on the edge, so half their width
            // falls outside the rectangle. At scale 2 this gives ceil(5) + 2 = 7 px, against a pen
            // width of 3.2.
            float m = (float)Math.Ceiling(2.5f * scale) + 2;
            // An open envelope's back flap peaks half a height above r.Top, so extra headroom is
            // reserved above the body. For h = 30 that is 15 px.
            float top = open && (shape == Shape.Envelope || shape == Shape.Registered)
                ? (float)Math.Ceiling(0.5f * h)
                : 0;
            int bw = (int)Math.Ceiling(w + m * 2);
            int bh = (int)Math.Ceiling(h + m * 2 + top);
            // The bitmap is premultiplied ARGB and is cleared to transparent, so only the painted
            // parcel is visible when the sprite is composited.
            var bmp = new Bitmap(bw, bh, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The body sits below the margin and the headroom. Anything drawn above r.Top,
                // such as the open flap, lands in that headroom.
                Draw(g, new RectangleF(m, m + top, w, h), shape, sticker, striped, open, scale);
            }
            // The anchor passed is the body's centre (m + w/2, m + top + h/2). When headroom was
            // added, this lies below the bitmap centre.
            return new Sprite(bmp, m + w / 2, m + top + h / 2);
        }

        /// <summary>Paint one parcel into the given rectangle — the one chunky look
        /// shared by the board and the open picker.</summary>
        public static void Draw(Graphics g, RectangleF r, Shape shape, Sticker sticker,
            bool striped, bool open, float lineScale)
        {
            // The line width scales with the picture but never drops below 1 px. For example,
            // scale 0.5 gives 0.8, which is raised to 1.
            float lw = Math.Max(1f, 1.6f * lineScale);
            // Parcels shorter than 18 px skip fold lines, stamps, stickers and wood grain, which
            // would only blur at that size.
            bool tiny = r.Height < 18;
            switch (shape)
            {
                case Shape.Envelope: Envelope(g, r, open, lw, tiny); break;
                case Shape.Registered: Registered(g, r, open, lw, tiny); break;
                case Shape.Crate: Crate(g, r, sticker, striped, open, lw, tiny); break;
                // Box and BigBox both land here, and so does any other shape value; the flag only
                // changes strap count and sizes.
                default: Box(g, r, shape == Shape.BigBox, sticker, striped, open, lw, tiny); break;
            }
        }

        // --- drawing primitives ---

        private static void Fill(Graphics g, Color c, params PointF[] pts)
        {
            // The brush is created and disposed per call, so callers pass only a colour.
            using (var b = new SolidBrush(c)) g.FillPolygon(b, pts);
        }
        private static void Outline(Graphics g, float lw, params PointF[] pts)
        {
            // Outlines always use Ink with round joins, so polygon corners don't spike at thick
            // widths.
            using (var p = new Pen(Ink, lw) { LineJoin = LineJoin.Round }) g.DrawPolygon(p, pts);
        }
        private static void Line(Graphics g, Color c, float lw, float x0, float y0, float x1, float y1)
        {
            using (var p = new Pen(c, lw) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLine(p, x0, y0, x1, y1);
        }

        /// <summary>
        /// Four corners in order from the top-left (top-left, top-right, bottom-right,
        /// bottom-left), ready for FillPolygon, DrawPolygon or clipping.
        /// </summary>
        private static PointF[] Rect(float x, float y, float w, float h)
        {
            return new[] { new PointF(x, y), new PointF(x + w, y), new PointF(x + w, y + h), new PointF(x, y + h) };
        }

        private static void Envelope(Graphics g, RectangleF r, bool open, float lw, bool tiny)
        {
            // Paint order matters: body, then details, then flap, then outline last, so the border
            // stays on top of everything.
            float cx = r.Left + r.Width / 2;
            Fill(g, Cream, Rect(r.X, r.Y, r.Width, r.Height));
            if (!tiny)
            {
                // the folds show through the glue line on the back
                Line(g, Color.FromArgb(120, CreamLine), lw * 0.6f, r.Left, r.Bottom, cx, r.Top + r.Height * 0.58f);
                Line(g, Color.FromArgb(120, CreamLine), lw * 0.6f, r.Right, r.Bottom, cx, r.Top + r.Height * 0.58f);
                // the little red/blue border stamp
                float sw = r.Width * 0.2f, sh = r.Height * 0.3f;
                // The stamp is 20% × 30% of the envelope, inset 7% from the right edge and 12%
                // from the bottom. It is built as three nested rectangles.
                float sx = r.Right - sw - r.Width * 0.07f, sy = r.Bottom - sh - r.Height * 0.12f;
                Fill(g, Color.FromArgb(255, 229, 115, 115), Rect(sx, sy, sw, sh));
                Fill(g, Paper, Rect(sx + sw * 0.22f, sy + sh * 0.2f, sw * 0.56f, sh * 0.6f));
                Fill(g, Color.FromArgb(255, 79, 143, 214), Rect(sx + sw * 0.32f, sy + sh * 0.34f, sw * 0.36f, sh * 0.32f));
            }
            if (open)
            {
                // When open, a darker triangle down to 42% shows the inside. The back flap then
                // rises to r.Top − 0.5·height, which is the headroom Sprite reserves.
                Fill(g, Color.FromArgb(255, 205, 182, 146),
                    new[] { r.Location, new PointF(cx, r.Top + r.Height * 0.42f), new PointF(r.Right, r.Top) });
                PointF[] back =
                {
                    r.Location, new PointF(cx, r.Top - r.Height * 0.5f), new PointF(r.Right, r.Top)
                };
                Fill(g, CreamFlap, back);
                Outline(g, lw, back);
            }
            else
            {
                // The closed flap's tip hangs to 55% of the height.
                PointF[] flap = { r.Location, new PointF(cx, r.Top + r.Height * 0.55f), new PointF(r.Right, r.Top) };
                Fill(g, CreamFlap, flap);
                // DrawLines strokes only the two slanted sides, leaving the top edge to the final
                // outline so it isn't drawn twice.
                using (var p = new Pen(CreamLine, lw * 0.8f) { LineJoin = LineJoin.Round }) g.DrawLines(p, flap);
            }
            // Drawn after the flap so the border also covers the flap's top edge.
            Outline(g, lw, Rect(r.X, r.Y, r.Width, r.Height));
        }

        private static void Registered(Graphics g, RectangleF r, bool open, float lw, bool tiny)
        {
            float cx = r.Left + r.Width / 2;
            // The flap tip and the wax seal share this centre point, so the seal covers where the
            // flap meets the body.
            float cy = r.Top + r.Height * 0.5f;
            Fill(g, RegBody, Rect(r.X, r.Y, r.Width, r.Height));
            PointF[] flap = { r.Location, new PointF(cx, cy), new PointF(r.Right, r.Top) };
            Fill(g, RegFlap, flap);
            using (var p = new Pen(RegLine, lw * 0.8f) { LineJoin = LineJoin.Round }) g.DrawLines(p, flap);
            // The seal is 30% of the shorter side, so it stays round on wide envelopes. For
            // example, 40×24 gives 7.2 px.
            float dia = Math.Min(r.Width, r.Height) * 0.3f;
            using (var b = new SolidBrush(Wax)) g.FillEllipse(b, cx - dia / 2, cy - dia / 2, dia, dia);
            if (!tiny)
            {
                using (var p = new Pen(Color.FromArgb(255, 140, 20, 20), Math.Max(1, lw * 0.6f)))
                    g.DrawEllipse(p, cx - dia / 2, cy - dia / 2, dia, dia);
                // A small translucent highlight in the seal's upper-left suggests shine.
                using (var b = new SolidBrush(Color.FromArgb(150, 255, 200, 200)))
                    g.FillEllipse(b, cx - dia * 0.25f, cy - dia * 0.3f, dia * 0.28f, dia * 0.22f);
            }
            // the label patch
            RectangleF label = new RectangleF(r.Left + r.Width * 0.05f, r.Top + r.Height * 0.6f,
                r.Width * 0.36f, r.Height * 0.32f);
            Fill(g, Color.White, Rect(label.X, label.Y, label.Width, label.Height));
            using (var p = new Pen(Wax, Math.Max(1, lw * 0.6f))) g.DrawRectangle(p, label.X, label.Y, label.Width, label.Height);
            // The label text needs at least 24 px of height, a stricter limit than the 18 px tiny
            // cut-off. The font size is 72% of the label's height.
            if (r.Height >= 24) StampArt.Text(g, "등기", label, Wax, label.Height * 0.72f);
            // The border here uses RegLine rather than Ink, giving registered mail its own outline
            // colour.
            using (var p = new Pen(RegLine, lw) { LineJoin = LineJoin.Round }) g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
        }

        /// <summary>
        /// The shared box proportions. d is how far the lid and side slant right, dh is the lid's
        /// height and fw is the front face width. For 60×40 this gives d = 10.2, dh = 8 and fw =
        /// 49.8. Box, FrontTape and Flaps all depend on these, so changing a factor moves all
        /// three.
        /// </summary>
        private static void BoxFaces(RectangleF r, out float d, out float dh, out float fw)
        {
            d = r.Width * 0.17f;   // depth receding right
            dh = r.Height * 0.2f;  // friendlier lid: keep it shallow
            fw = r.Width - d;
        }

        private static void Box(Graphics g, RectangleF r, bool big, Sticker sticker, bool striped, bool open,
            float lw, bool tiny)
        {
            BoxFaces(r, out float d, out float dh, out float fw);
            float left = r.Left, top = r.Top, right = r.Right, bottom = r.Bottom;
            // The front face lies below the lid strip. The lid is a parallelogram shifted right by
            // d, and the side face is a parallelogram on the right edge, raised by dh.
            PointF[] front = Rect(left, top + dh, fw, r.Height - dh);
            PointF[] lidTop =
            {
                new PointF(left, top + dh), new PointF(left + d, top), new PointF(right, top), new PointF(right - d, top + dh)
            };
            PointF[] side =
            {
                new PointF(right - d, top + dh), new PointF(right, top), new PointF(right, bottom - dh), new PointF(right - d, bottom)
            };
            Fill(g, Kraft, front);
            Fill(g, KraftSide, side);
            // An open box shows its dark inside in place of the light lid.
            Fill(g, open ? Inside : KraftTop, lidTop);

            // Question-sticker parcels get purple tape on both the lid cap and the front strap.
            Color band = sticker == Sticker.Question ? Purple : Tape;
            // The strap is 13% of the front width (10% on big boxes), at least 1.5 px. For fw =
            // 49.8 that is about 6.5 px.
            float strap = Math.Max(1.5f, fw * (big ? 0.1f : 0.13f));
            // Below 24 px of height, striped tape widens to at least 30% of fw, so at least one
            // red stripe stays visible.
            if (striped && r.Height < 24) strap = Math.Max(strap, fw * 0.3f); // thumbnails keep the stripes readable
            // Big boxes get two straps at 30% and 70% across the front; other boxes get one
            // centred strap.
            float[] offsets = big ? new[] { 0.3f, 0.7f } : new[] { 0.5f };
            foreach (float off in offsets)
            {
                float sx = left + fw * off;
                // Each front strap runs down 40% of the front face's height from the lid edge.
                PointF[] s = Rect(sx - strap / 2, top + dh, strap, (r.Height - dh) * 0.4f);
                if (!open)
                {
                    // The cap continues the strap over the lid, slanting right by d like the lid.
                    // It is left out when the box is open.
                    PointF[] cap =
                    {
                        new PointF(sx - strap/2, top + dh), new PointF(sx - strap/2 + d, top),
                        new PointF(sx + strap/2 + d, top), new PointF(sx + strap/2, top + dh)
                    };
                    TapeStrip(g, cap, striped, sticker == Sticker.Question ? Purple : TapeTop, strap);
                }
                TapeStrip(g, s, striped, band, strap);
            }

            // The sticker is 46% of the front width (38% on big boxes so it fits between the
            // straps) and 42% of the front height. It sits 8% of the front height above the
            // bottom.
            if (!tiny && sticker != Sticker.None)
            {
                float w = fw * (big ? 0.38f : 0.46f), h = (r.Height - dh) * 0.42f;
                RectangleF box = new RectangleF(left + fw * 0.5f - w / 2, bottom - (r.Height - dh) * 0.08f - h, w, h);
                DrawSticker(g, box, sticker, lw);
            }
            // Thinner inner creases separate lid from front and front from side; the thick
            // silhouette outline comes after.
            using (var p = new Pen(Ink, lw * 0.7f))
            {
                g.DrawLine(p, left, top + dh, right - d, top + dh);
                g.DrawLine(p, right - d, top + dh, right - d, bottom);
            }
            // The outer silhouette is a hexagon that traces lid, side and front together, so no
            // inner edge gets the heavy line.
            Outline(g, lw, new[] { new PointF(left, top + dh), new PointF(left + d, top), new PointF(right, top), new PointF(right, bottom - dh), new PointF(right - d, bottom), new PointF(left, bottom) });
        }

        private static void TapeStrip(Graphics g, PointF[] poly, bool striped, Color c, float tw)
        {
            // Unstriped tape is a flat fill. Striped tape is white with red diagonals, clipped to
            // the polygon.
            if (!striped) { Fill(g, c, poly); return; }
            Fill(g, Color.White, poly);
            using (var path = new GraphicsPath())
            using (var pen = new Pen(Red, Math.Max(1, tw * 0.45f)))
            {
                path.AddPolygon(poly);
                RectangleF b = path.GetBounds();
                // The current clip is saved so it can be restored after the stripes, and disposed
                // once restored. Otherwise later drawing on g would stay clipped to the tape.
                Region prev = g.Clip;
                g.SetClip(path, CombineMode.Intersect);
                // The stripe spacing is 0.9 × the tape width, at least 2.5 px, and the pen is 45%
                // of the tape width. For tw = 6.5 that gives spacing 5.85 and pen 2.9.
                float step = Math.Max(2.5f, tw * 0.9f);
                // Each stripe rises at 45° across the bounds' height. Starting one height before
                // the left edge and ending one after the right covers the corners too.
                for (float x = b.Left - b.Height; x < b.Right + b.Height; x += step)
                    g.DrawLine(pen, x, b.Bottom, x + b.Height, b.Top);
                g.Clip = prev;
                prev.Dispose();
            }
        }

        /// <summary>Tape strips on the visible front face of a box, for the ride animation.</summary>
        public static List<PointF[]> FrontTape(Shape shape, float scale, float part)
        {
            var result = new List<PointF[]>();
            // Only Box and BigBox have front tape. For other shapes, or when part is zero or less,
            // the list comes back empty.
            if ((shape != Shape.Box && shape != Shape.BigBox) || part <= 0) return result;
            SizeF s = Look.ShapeSize(shape);
            // The rectangle is centred on the origin, matching the parcel-local space of the
            // sprite's centre anchor.
            RectangleF r = new RectangleF(-s.Width * scale / 2, -s.Height * scale / 2, s.Width * scale, s.Height * scale);
            BoxFaces(r, out float d, out float dh, out float fw);
            bool big = shape == Shape.BigBox;
            // Same strap width as Box, without the thumbnail widening for striped tape.
            float strap = Math.Max(1.5f, fw * (big ? 0.1f : 0.13f));
            // part grows the strap length and is clamped at 1. For example, part 0.5 gives half of
            // the full 40% front-height strap.
            float h = (r.Height - dh) * 0.4f * Math.Min(1, part);
            float[] offsets = big ? new[] { 0.3f, 0.7f } : new[] { 0.5f };
            foreach (float off in offsets)
                result.Add(Rect(r.Left + fw * off - strap / 2, r.Top + dh, strap, h));
            return result;
        }

        /// <summary>Lid flaps in parcel-local space with their hinge points, for the unwrap animation.</summary>
        public static void Flaps(Shape shape, float scale, out PointF[] left, out PointF leftHinge,
            out PointF[] right, out PointF rightHinge)
        {
            SizeF s = Look.ShapeSize(shape);
            RectangleF r = new RectangleF(-s.Width * scale / 2, -s.Height * scale / 2, s.Width * scale, s.Height * scale);
            if (shape == Shape.Crate)
            {
                float top = r.Top, fh = r.Height * 0.12f, fw = r.Width * 0.46f;
                leftHinge = new PointF(r.Left + r.Width * 0.04f, top + fh / 2);
                rightHinge = new PointF(r.Right - r.Width * 0.04f, top + fh / 2);
                left = Around(leftHinge, Rect(leftHinge.X, top, fw, fh));
                right = Around(rightHinge, Rect(rightHinge.X - fw, top, fw, fh));
                return;
            }
            // Boxes, and every shape other than Crate, use box geometry. The lid is split along
            // the line from the front's midpoint mid to its slanted counterpart far.
            BoxFaces(r, out float d, out float dh, out float fw2);
            float left0 = r.Left, top0 = r.Top, right0 = r.Right;
            PointF mid = new PointF(left0 + fw2 / 2, top0 + dh), far = new PointF(left0 + fw2 / 2 + d, top0);
            // The hinges are the midpoints of the lid's slanted left and right ends.
            leftHinge = new PointF(left0 + d / 2, top0 + dh / 2);
            rightHinge = new PointF(right0 - d / 2, top0 + dh / 2);
            // Points are made relative to their hinge, so rotating a flap about the origin swings
            // it around its hinge.
            left = Around(leftHinge, new[] { new PointF(left0, top0 + dh), new PointF(left0 + d, top0), far, mid });
            right = Around(rightHinge, new[] { mid, far, new PointF(right0, top0), new PointF(right0 - d, top0 + dh) });
        }

        private static PointF[] Around(PointF hinge, PointF[] pts)
        {
            var result = new PointF[pts.Length];
            // Subtracts the hinge from every point, giving a new array and leaving the input
            // unchanged.
            for (int i = 0; i < pts.Length; i++)
                result[i] = new PointF(pts[i].X - hinge.X, pts[i].Y - hinge.Y);
            return result;
        }

        /// <summary>Colour of the open lid (the raised face towards up‑right).</summary>
        public static Color FlapColor(Shape shape)
        {
            // This matches the colours painted on the closed lids: Wood on crates and KraftTop on
            // boxes.
            return shape == Shape.Crate ? Wood : KraftTop;
        }

        private static void Crate(Graphics g, RectangleF r, Sticker sticker, bool striped, bool open,
            float lw, bool tiny)
        {
            // The bottom 20% is the pallet, and the crate body fills the rest. The body is inset
            // 4% on each side, so it is 92% wide.
            float feet = r.Height * 0.2f;
            float left = r.Left + r.Width * 0.04f;
            float w = r.Width * 0.92f, h = r.Height - feet;
            // The pallet board is 42% of the feet height, at the top of the feet band. The blocks
            // fill the remaining 58% below it.
            Fill(g, Pallet, Rect(r.Left, r.Bottom - feet, r.Width, feet * 0.42f)); // pallet base
            float blockW = r.Width * 0.16f;
            foreach (float gf in new[] { 0.0f, 0.5f, 1.0f })
            {
                // The blocks go at fractions 0, 0.5 and 1 of the free width, so the outer blocks
                // sit flush with the edges. With width 50, each block is 8 px, at x offsets 0, 21
                // and 42.
                float gx = r.Left + (r.Width - blockW) * gf;
                PointF[] feetPc = Rect(gx, r.Bottom - feet * 0.58f, blockW, feet * 0.58f);
                Fill(g, Pallet, feetPc);
                Outline(g, lw * 0.8f, feetPc);
            }
            Outline(g, lw * 0.8f, Rect(r.Left, r.Bottom - feet, r.Width, feet * 0.42f));

            PointF[] body = Rect(left, r.Top, w, h);
            Fill(g, Wood, body);
            if (!tiny)
            {
                // Two plank seams at one and two thirds of the body height.
                for (int i = 1; i < 3; i++)
                    Line(g, WoodDark, lw * 0.6f, left, r.Top + h * i / 3f, left + w, r.Top + h * i / 3f);
                // side frames and a diagonal brace
                float b = w * 0.1f;
                Fill(g, WoodFrame, Rect(left, r.Top, b, h));
                Fill(g, WoodFrame, Rect(left + w - b, r.Top, b, h));
                Line(g, WoodFrame, h * 0.14f, left + b, r.Top + h - h * 0.07f, left + w - b, r.Top + h * 0.07f);
                Line(g, WoodDark, lw * 0.6f, left + b, r.Top, left + b, r.Top + h);
                Line(g, WoodDark, lw * 0.6f, left + w - b, r.Top, left + w - b, r.Top + h);
            }
            if (striped)
            {
                float sh = h * 0.2f;
                // A striped band across the middle, 20% of the body height at 40% down. Its height
                // is passed as the tape width, so the stripe spacing follows the band height.
                TapeStrip(g, Rect(left, r.Top + h * 0.4f, w, sh), true, Tape, sh);
            }
            // The top 12% of the body is the lid strip. Open crates show the dark inside there;
            // closed ones show a frame board with a centre seam.
            if (open)
            {
                Fill(g, Inside, Rect(left, r.Top, w, h * 0.12f));
            }
            else
            {
                Fill(g, WoodFrame, Rect(left, r.Top, w, h * 0.12f));
                if (!tiny) Line(g, WoodDark, lw * 0.6f, left + w / 2, r.Top, left + w / 2, r.Top + h * 0.12f);
            }
            if (!tiny && sticker != Sticker.None)
            {
                float sw = w * 0.36f, sh2 = h * 0.38f;
                // The sticker is 36% × 38% of the body, centred horizontally, with its centre at
                // 54% of the body height.
                DrawSticker(g, new RectangleF(left + w / 2 - sw / 2, r.Top + h * 0.48f - sh2 / 2 + h * 0.06f,
                    sw, sh2), sticker, lw);
            }
            // Only the body gets the heavy outline; the pallet parts were outlined thinner above.
            Outline(g, lw, body);
        }

        // --- the little pictures stuck on letters ---

        private static void DrawSticker(Graphics g, RectangleF s, Sticker k, float lw)
        {
            // Every sticker starts as a paper card with a thin grey-brown border. Pictures are
            // placed by fractions of the card.
            Fill(g, Paper, Rect(s.X, s.Y, s.Width, s.Height));
            using (var p = new Pen(Color.FromArgb(200, 120, 110, 95), Math.Max(0.8f, lw * 0.5f)))
                g.DrawRectangle(p, s.X, s.Y, s.Width, s.Height);
            // u, the card's shorter side, sizes line widths and circles, so round shapes stay
            // round on non-square cards.
            float u = Math.Min(s.Width, s.Height);
            float cx = s.X + s.Width / 2;
            switch (k)
            {
                case Sticker.Lines:
                    for (int i = 0; i < 3; i++)
                    {
                        // Three text lines at 28%, 50% and 72% down; the last one is shorter,
                        // ending at 60% of the width.
                        float ly = s.Y + s.Height * (0.28f + 0.22f * i);
                        Line(g, Color.FromArgb(255, 120, 120, 120), Math.Max(0.8f, u * 0.09f),
                            s.X + s.Width * 0.18f, ly, s.X + s.Width * (i == 2 ? 0.6f : 0.82f), ly);
                    }
                    break;
                case Sticker.Mountain:
                    Fill(g, Color.FromArgb(255, 67, 160, 71),
                        new PointF(s.X + s.Width*0.1f, s.Bottom - s.Height*0.15f),
                        new PointF(s.X + s.Width*0.42f, s.Y + s.Height*0.3f),
                        new PointF(s.X + s.Width*0.9f, s.Bottom - s.Height*0.15f));
                    using (var b = new SolidBrush(Color.FromArgb(255, 255, 179, 0)))
                        g.FillEllipse(b, s.X + s.Width*0.62f, s.Y + s.Height*0.16f, u*0.26f, u*0.26f);
                    break;
                case Sticker.Camera:
                    using (var b = new SolidBrush(Color.FromArgb(255, 55, 71, 79)))
                    {
                        g.FillRectangle(b, s.X + s.Width*0.14f, s.Y + s.Height*0.32f,
                            s.Width*0.72f, s.Height*0.5f);
                        g.FillRectangle(b, s.X + s.Width*0.36f, s.Y + s.Height*0.2f,
                            s.Width*0.24f, s.Height*0.14f);
                    }
                    using (var b = new SolidBrush(Color.FromArgb(255, 144, 202, 249)))
                        g.FillEllipse(b, cx - u*0.17f, s.Y + s.Height*0.57f - u*0.17f, u*0.34f, u*0.34f);
                    break;
                case Sticker.Question:
                    // The question mark's text size is 90% of the card height.
                    Text(g, "?", s, Color.FromArgb(255, 106, 75, 168), s.Height * 0.9f);
                    break;
                case Sticker.Folder:
                    Color fy = Color.FromArgb(255, 246, 195, 67);
                    Fill(g, fy,
                        new PointF(s.X + s.Width*0.14f, s.Y + s.Height*0.24f),
                        new PointF(s.X + s.Width*0.42f, s.Y + s.Height*0.24f),
                        new PointF(s.X + s.Width*0.5f, s.Y + s.Height*0.34f),
                        new PointF(s.X + s.Width*0.86f, s.Y + s.Height*0.34f),
                        new PointF(s.X + s.Width*0.86f, s.Y + s.Height*0.8f),
                        new PointF(s.X + s.Width*0.14f, s.Y + s.Height*0.8f));
                    Line(g, Color.FromArgb(255, 196, 140, 20), Math.Max(0.8f, u * 0.07f),
                        s.X + s.Width*0.14f, s.Y + s.Height*0.42f, s.X + s.Width*0.86f, s.Y + s.Height*0.42f);
                    break;
            }
        }

        private static void Text(Graphics g, string t, RectangleF box, Color c, float px)
        {
            // Routes sticker text through the same StampArt text drawing that Registered uses for
            // its label.
            StampArt.Text(g, t, box, c, px);
        }

        // --- small ride bits ---

        public static Sprite BitSprite(BitKind k, float scale)
        {
            // Each bit kind has a base size in unscaled units. Any kind not listed, the peanut, is
            // 8×5.
            float w, h;
            switch (k)
            {
                case BitKind.Slip: w = 8; h = 10; break;
                case BitKind.Frame: w = 10; h = 9; break;
                case BitKind.Folder: w = 11; h = 9; break;
                case BitKind.Star: w = 10; h = 10; break;
                case BitKind.Shred: w = 4; h = 11; break;
                default: w = 8; h = 5; break;
            }
            w *= scale; h *= scale;
            // The padding is a fixed 2 px, unlike Sprite's scaled margin, so line widths stay
            // small relative to it.
            const float pad = 2f;
            var bmp = new Bitmap((int)Math.Ceiling(w + pad * 2), (int)Math.Ceiling(h + pad * 2),
                PixelFormat.Format32bppPArgb);
            // The line width for bits scales at 0.9 per unit of scale, with a floor of 0.8.
            float lw = Math.Max(0.8f, 0.9f * scale);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                RectangleF r = new RectangleF(pad, pad, w, h);
                switch (k)
                {
                    case BitKind.Slip:
                        Fill(g, Paper, Rect(r.X, r.Y, w, h));
                        // Three slip lines, each ending slightly higher than it starts (from 0.3
                        // to 0.27 and so on), giving a hand-written tilt.
                        for (int i = 0; i < 3; i++)
                            Line(g, Color.FromArgb(255, 150, 150, 150), lw * 0.8f, r.X + w*0.2f,
                                r.Y + h*(0.3f + 0.2f * i), r.X + w*0.8f, r.Y + h*(0.27f + 0.2f * i));
                        Outline(g, lw * 0.8f, Rect(r.X, r.Y, w, h));
                        break;
                    case BitKind.Frame:
                        Fill(g, Color.FromArgb(255, 141, 98, 60), Rect(r.X, r.Y, w, h));
                        Fill(g, Color.FromArgb(255, 144, 202, 249), Rect(r.X + w*0.18f, r.Y + h*0.2f, w*0.64f, h*0.6f));
                        Fill(g, Color.FromArgb(255, 67, 160, 71),
                            new PointF(r.X + w*0.18f, r.Y + h*0.8f), new PointF(r.X + w*0.45f, r.Y + h*0.42f),
                            new PointF(r.X + w*0.82f, r.Y + h*0.8f));
                        Outline(g, lw * 0.8f, Rect(r.X, r.Y, w, h));
                        break;
                    case BitKind.Folder:
                        PointF[] tab =
                        {
                            new PointF(r.X, r.Y + h*0.1f), new PointF(r.X + w*0.4f, r.Y + h*0.1f),
                            new PointF(r.X + w*0.5f, r.Y + h*0.25f), new PointF(r.Right, r.Y + h*0.25f),
                            new PointF(r.Right, r.Bottom), new PointF(r.X, r.Bottom)
                        };
                        Fill(g, Color.FromArgb(255, 246, 195, 67), tab);
                        Outline(g, lw * 0.8f, tab);
                        break;
                    case BitKind.Star:
                        // Ten points alternate between an outer radius of 0.5·u and an inner
                        // radius of 0.22·u. They start straight up (−π/2) and step 36°, giving a
                        // five-pointed star.
                        float u = Math.Min(w, h);
                        var pts = new PointF[10];
                        for (int i = 0; i < 10; i++)
                        {
                            double a = -Math.PI / 2 + i * Math.PI / 5;
                            double rr = (i % 2 == 0 ? 0.5 : 0.22) * u;
                            pts[i] = new PointF((float)(r.X + w / 2 + rr * Math.Cos(a)),
                                (float)(r.Y + h / 2 + rr * Math.Sin(a)));
                        }
                        Fill(g, Color.FromArgb(255, 255, 202, 40), pts);
                        using (var p = new Pen(Color.FromArgb(220, 150, 100, 0), lw * 0.7f)) g.DrawPolygon(p, pts);
                        break;
                    case BitKind.Shred:
                        // The shred is passed its own width as the tape width, so stripes come
                        // 0.9·w apart (at least 2.5 px) with a pen of 0.45·w.
                        TapeStrip(g, Rect(r.X, r.Y, w, h), true, Tape, w);
                        Outline(g, lw * 0.6f, Rect(r.X, r.Y, w, h));
                        break;
                    default: // Peanut
                        using (var path = new GraphicsPath())
                        using (var b = new SolidBrush(Color.FromArgb(255, 247, 238, 214)))
                        using (var p = new Pen(Color.FromArgb(220, 170, 148, 100), lw * 0.7f))
                        {
                            // A left half-circle of diameter h runs from the bottom round to the
                            // top. A Bezier then dips 25% of h along the top to pinch the waist, a
                            // right half-circle follows, and a matching Bezier returns along the
                            // bottom. This assumes w ≥ h, as with the 8×5 base size.
                            path.AddArc(r.X, r.Y, h, h, 90, 180);
                            path.AddBezier(r.X + h/2, r.Y, r.X + w*0.45f, r.Y + h*0.25f, r.X + w*0.55f, r.Y + h*0.25f, r.Right - h/2, r.Y);
                            path.AddArc(r.Right - h, r.Y, h, h, 270, 180);
                            path.AddBezier(r.Right - h/2, r.Bottom, r.X + w*0.55f, r.Bottom - h*0.25f, r.X + w*0.45f, r.Bottom - h*0.25f, r.X + h/2, r.Bottom);
                            path.CloseFigure();
                            g.FillPath(b, path);
                            g.DrawPath(p, path);
                        }
                        break;
                }
            }
            // Bits are built with the one-argument Sprite constructor, with no anchor passed.
            return new Sprite(bmp);
        }
    }
}
