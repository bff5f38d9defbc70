/*
 * Builds the delivery van, conveyor belt and parcel bins as sprites through CrewArt.Make. Each
 * drawing uses art units with the ground at y = 0. The small helpers Poly, R, Line and Wheel fill
 * shapes and outline them in ParcelArt.Ink. Each sprite paints its parts back to front, so later
 * shapes cover earlier ones. Belt takes a phase that slides its marks. Bin draws the back rim and
 * the front face as two separate sprites, chosen by its front flag.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace CopyCourier
{
    /// <summary>
    /// Delivery van, conveyor belt and parcel bins, drawn in art units with the ground at y = 0.
    /// The belt's marks are the only part that animates, in <see cref="BeltPhases"/> steps a
    /// quarter of <see cref="MarkGap"/> apart.
    /// </summary>
    public static class TruckArt
    {
        /// <summary>
        /// Each phase moves the marks 12 / 4 = 3 units, so phases 0 to 3 give offsets 0, 3, 6 and
        /// 9.
        /// </summary>
        public const int BeltPhases = 4;

        /// <summary>
        /// The belt is 84 units long. The van sprite in Truck also starts its extent at BeltLeft.
        /// </summary>
        public const float BeltLeft = -62f;
        public const float BeltRight = 22f;

        /// <summary>
        /// BeltTop is the top of the rubber band. The band is 5 units tall, reaching down to -20,
        /// and the frame cap runs from -21 to -15.5.
        /// </summary>
        public const float BeltTop = -25f;
        public const float MarkGap = 12f;
        /// <summary>
        /// Bins are drawn centred on their own origin, 12.5 units to each side, and rise 15 units
        /// above the ground.
        /// </summary>
        public const float BinW = 25f;
        public const float BinH = 15f;

        /// <summary>
        /// The rear opening of the cargo box runs from DoorTop down to -21.
        /// </summary>
        internal const float DoorTop = -64f;
        internal const float HeaderLeft = -14f;   // 운전석 뒷면이자 화물칸 앞면
        /// <summary>
        /// HeaderRight is the free edge of the open rear door, which spans x 32 to 47.
        /// </summary>
        internal const float HeaderRight = 47f;

        // ---------------------------------------------------------------- 색

        private static readonly Color Body = Color.FromArgb(255, 238, 241, 244);
        private static readonly Color BodySide = Color.FromArgb(255, 204, 212, 220);
        private static readonly Color Door = Color.FromArgb(255, 222, 228, 234);
        private static readonly Color Interior = Color.FromArgb(255, 54, 58, 68);
        private static readonly Color BackWall = Color.FromArgb(255, 74, 79, 90);
        private static readonly Color Floor = Color.FromArgb(255, 150, 116, 80);
        private static readonly Color Dark = Color.FromArgb(255, 78, 83, 92);
        private static readonly Color Bumper = Color.FromArgb(255, 96, 102, 112);
        private static readonly Color StepC = Color.FromArgb(255, 168, 174, 184);
        private static readonly Color Tyre = Color.FromArgb(255, 78, 82, 92);
        private static readonly Color Hub = Color.FromArgb(255, 172, 174, 180);
        private static readonly Color TailRed = Color.FromArgb(255, 214, 66, 58);
        private static readonly Color TailAmber = Color.FromArgb(255, 245, 172, 52);
        private static readonly Color CabC = Color.FromArgb(255, 118, 168, 206);
        private static readonly Color Glass = Color.FromArgb(255, 196, 228, 246);
        private static readonly Color Handle = Color.FromArgb(255, 128, 134, 144);
        private static readonly Color Rubber = Color.FromArgb(255, 70, 72, 78);
        private static readonly Color Mark = Color.FromArgb(255, 150, 152, 160);
        private static readonly Color Frame = Color.FromArgb(255, 150, 160, 172);
        private static readonly Color Roller = Color.FromArgb(255, 205, 210, 218);

        /// <summary>Bin colours: sky blue, gold, violet.</summary>
        public static readonly Color[] BinColours =
        {
            Color.FromArgb(255, 86, 170, 222),   // sky
            Color.FromArgb(255, 236, 186, 60),   // gold
            Color.FromArgb(255, 156, 122, 212),  // violet
        };

        /// <summary>
        /// Ground lies under the rear door span, x 32 to 47, at ground level.
        /// </summary>
        public static readonly PointF Ground = new PointF(40f, 0f);

        /// <summary>
        /// Inside sits within the rear opening, which spans x -10 to 28 and y -64 to -21, just
        /// above its lower edge.
        /// </summary>
        public static readonly PointF Inside = new PointF(9f, -23f);

        /// <summary>
        /// The positions are 27 apart, which is 2 more than BinW. Bins centred on them leave 2-unit
        /// gaps, and all lie right of BeltRight.
        /// </summary>
        public static readonly float[] BinX = { 60f, 87f, 114f };

        // -------------------------------------------------------------- helpers

        internal static void Poly(Graphics g, Color c, float line, params PointF[] pts)
        {
            // The fill is painted before the outline so the outline stays on top. A line width of
            // 0 or less skips the outline entirely.
            using (var b = new SolidBrush(c)) g.FillPolygon(b, pts);
            if (line > 0)
                using (var p = new Pen(ParcelArt.Ink, line) { LineJoin = LineJoin.Round })
                    g.DrawPolygon(p, pts);
        }

        /// <summary>
        /// Corners run clockwise from top-left, so the rectangle can go through Poly and get
        /// round-joined outlines.
        /// </summary>
        private static PointF[] R(float l, float t, float r, float b)
        {
            return new[] { new PointF(l, t), new PointF(r, t), new PointF(r, b), new PointF(l, b) };
        }

        private static void Line(Graphics g, Color c, float w, float x0, float y0, float x1, float y1)
        {
            using (var p = new Pen(c, w) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLine(p, x0, y0, x1, y1);
        }

        /// <summary>
        /// Draws four layers: the tyre, a rim ring at 0.72 of the radius, a hub at 0.55, and last
        /// the outline over the tyre edge.
        /// </summary>
        private static void Wheel(Graphics g, float cx, float cy, float rx, float ry)
        {
            using (var tyre = new SolidBrush(Tyre)) g.FillEllipse(tyre, cx - rx, cy - ry, 2 * rx, 2 * ry);
            using (var rim = new Pen(Color.FromArgb(255, 154, 158, 168), 0.9f))
                g.DrawEllipse(rim, cx - rx * 0.72f, cy - ry * 0.72f, rx * 1.44f, ry * 1.44f);
            using (var hub = new SolidBrush(Hub))
                g.FillEllipse(hub, cx - rx * 0.55f, cy - ry * 0.55f, rx * 1.1f, ry * 1.1f);
            using (var o = new Pen(ParcelArt.Ink, 1f)) g.DrawEllipse(o, cx - rx, cy - ry, 2 * rx, 2 * ry);
        }

        // ----------------------------------------------------------------- 트럭

        public static Sprite Truck(float scale)
        {
            // The extent from x -62 to 50 and y -70 to 2 encloses every shape below. The rear
            // wheels reach down to exactly y 0.
            return CrewArt.Make(BeltLeft, -70f, 50f, 2f, scale, false, g =>
            {
                // 범퍼
                Poly(g, Dark, 0.8f, new[] { new PointF(-60, -17), new PointF(HeaderLeft, -17), new PointF(HeaderLeft, -11), new PointF(-60, -11) });

                // 운전석
                Poly(g, CabC, 1.3f, new[] { new PointF(-44, -46), new PointF(-53, -46), new PointF(-60, -36), new PointF(-60, -16), new PointF(-44, -16) });
                Poly(g, Glass, 0.8f, new[] { new PointF(-46, -43.5f), new PointF(-52, -43.5f), new PointF(-56.5f, -35.5f), new PointF(-46, -35.5f) });
                Line(g, Color.FromArgb(255, 0xE6, 0xE6, 0xEC), 1.6f, -60f, -22f, -54f, -22f);
                Wheel(g, -53f, -8.5f, 4.6f, 6f);

                // 측면 차체와 옆문
                Poly(g, BodySide, 1.3f, new[] { new PointF(HeaderLeft, -68), new PointF(-44, -63), new PointF(-44, -20), new PointF(HeaderLeft, -16) });
                Poly(g, Color.FromArgb(255, 0x2C, 0xA8, 0x92), 0, new[] { new PointF(HeaderLeft, -40), new PointF(-44, -39.5f), new PointF(-44, -35.5f), new PointF(HeaderLeft, -35.5f) });
                Poly(g, Door, 1.3f, new[] { new PointF(HeaderLeft, -68), new PointF(-25f, -66.2f), new PointF(-25f, -19.2f), new PointF(HeaderLeft, -16) });
                Line(g, Handle, 1.3f, -22f, -48f, -22f, -36f);
                Wheel(g, -35f, -8f, 5.2f, 6.5f);

                // 화물칸
                Poly(g, Body, 1.3f, R(HeaderLeft, -68f, 32f, -16f));
                Poly(g, Color.FromArgb(255, 0x2C, 0xA8, 0x92), 0, R(HeaderLeft, -68f, 32f, -65f));

                // 열린 꽁무니
                Poly(g, Interior, 0, R(-10f, DoorTop, 28f, -21f));
                Poly(g, BackWall, 0, R(-4, -57, 22, -29));
                using (var d = new Pen(Color.FromArgb(255, 0x28, 0x2B, 0x34), 0.8f))
                {
                    g.DrawLine(d, -10, -64, -4, -57); g.DrawLine(d, 28, -64, 22, -57);
                }
                Poly(g, Floor, 0, new[] { new PointF(-10, -21), new PointF(28, -21), new PointF(22, -29), new PointF(-4, -29) });
                Line(g, Color.FromArgb(255, 120, 90, 60), 0.7f, -7f, -25f, 25f, -25f);
                // This rectangle, 38 by 43 from (-10, -64), traces exactly the opening filled
                // above.
                using (var p = new Pen(ParcelArt.Ink, 1.3f)) g.DrawRectangle(p, -10, -64, 38, 43);
                Poly(g, TailRed, 0.8f, R(-13f, -30f, -10.5f, -22f));
                Poly(g, TailAmber, 0.8f, R(-13f, -33.5f, -10.5f, -30f));
                Poly(g, TailRed, 0.8f, R(28.5f, -30f, 31f, -22f));
                Poly(g, TailAmber, 0.8f, R(28.5f, -33.5f, 31f, -30f));

                // 뒷문
                Poly(g, Door, 1.3f, new[] { new PointF(32, -68), new PointF(HeaderRight, -63.5f), new PointF(HeaderRight, -20.5f), new PointF(32, -16) });
                Line(g, Color.FromArgb(255, 0xC8, 0xD0, 0xDA), 1f, 35f, -40f, 44f, -38f);
                Line(g, Handle, 1.3f, 43f, -49f, 43f, -36f);

                // 하부, 바퀴, 뒤 범퍼와 발판
                Poly(g, Dark, 0.8f, R(-12, -16, 30, -12.5f));
                Wheel(g, -7.5f, -6f, 4.6f, 6f);
                Wheel(g, 25.5f, -6f, 4.6f, 6f);
                Poly(g, Bumper, 1.3f, R(-16, -12.5f, 34, -8));
                Poly(g, StepC, 1.3f, R(3, -11.5f, 17, -7));
                Poly(g, Color.FromArgb(255, 0xF6, 0xF6, 0xF0), 0.8f, R(5.5f, -16.5f, 14.5f, -12.8f));
            });
        }

        // -------------------------------------------------------------- 벨트

        /// <summary>
        /// Conveyor: a frame on two legs, a row of rollers and a rubber belt whose marks shift by
        /// a quarter of <see cref="MarkGap"/> per phase.
        /// </summary>
        public static Sprite Belt(int phase, float scale)
        {
            // The extent reaches 3 units past each belt end, covering the rubber band, which
            // overhangs by 2.
            return CrewArt.Make(BeltLeft - 3f, -27f, BeltRight + 3f, 1f, scale, false, g =>
            {
                float left = BeltLeft, right = BeltRight, top = BeltTop;

                // 다리 둘과 받침
                foreach (float rx in new[] { left + 8, right - 8 })
                {
                    // Legs stand 8 units in from each end, from y -17 down to -1.2, each on a foot
                    // 8 units wide.
                    Poly(g, Frame, 0.9f, R(rx - 1.6f, top + 8, rx + 1.6f, -1.2f));
                    Poly(g, Frame, 0.9f, R(rx - 4f, -1.6f, rx + 4f, 0f));
                }

                // 프레임
                using (var capPath = CrewArt.Rounded(new RectangleF(left, top + 4f, right - left, 5.5f), 2.7f))
                using (var cap = new SolidBrush(Frame))
                using (var edge = new Pen(ParcelArt.Ink, 1.1f))
                {
                    g.FillPath(cap, capPath);
                    g.DrawPath(edge, capPath);
                }

                // 롤러
                for (float p = left + 6; p < right - 3; p += 9)
                {
                    using (var roller = new SolidBrush(Roller))
                    using (var pen = new Pen(Color.FromArgb(200, 0x5A, 0x60, 0x6C), 0.7f))
                    {
                        g.FillEllipse(roller, p - 1.8f, top + 4.9f, 3.6f, 3.6f);
                        g.DrawEllipse(pen, p - 1.8f, top + 4.9f, 3.6f, 3.6f);
                    }
                }

                // 고무 벨트와 움직이는 눈금
                using (var path = CrewArt.Rounded(new RectangleF(left - 2f, top, right - left + 4f, 5f), 2.5f))
                using (var rubber = new SolidBrush(Rubber))
                {
                    using (var pen = new Pen(ParcelArt.Ink, 1.1f))
                    {
                        g.FillPath(rubber, path);
                        // The clip is narrowed to the rubber path so marks near the rounded ends
                        // are cut to its shape. The old clip is restored before the outline so the
                        // outline is not clipped.
                        Region saved = g.Clip;
                        g.SetClip(path, CombineMode.Intersect);
                        // For example, phase 2 gives offset 6, so 3-unit marks start at x -58,
                        // -46, -34 and so on, every 12.
                        float offset = phase * MarkGap / BeltPhases;
                        for (float x = left - 2 + offset; x < right + 2; x += MarkGap)
                            Line(g, Mark, 1.2f, x, top + 1.2f, x + 3f, top + 1.2f);
                        g.Clip = saved;
                        saved.Dispose();
                        g.DrawPath(pen, path);
                    }
                }
            });
        }

        // --------------------------------------------------------------- 상자

        public static Sprite Bin(int colour, bool front, float scale)
        {
            // The double modulo maps any int, including negatives, onto the three colours. For
            // example, -1 gives 2 (violet) and 4 gives 1 (gold).
            Color c = BinColours[((colour % 3) + 3) % 3];
            float hw = BinW / 2f, h = BinH;

            return CrewArt.Make(-hw - 1, -h - 2, hw + 1, 1f, scale, false, g =>
            {
                // 뒤판: 윗변만 어둡게 보인다
                if (!front)
                {
                    Poly(g, Shade(c, 0.55f), 0.9f, new[] { new PointF(-hw + 1f, -h - 1.5f), new PointF(hw - 1f, -h - 1.5f),
                                                           new PointF(hw, -h + 2f), new PointF(-hw, -h + 2f) });
                    return;
                }

                // 앞판: 아래로 좁아지는 사다리꼴, 밝은 테두리, 가운데 줄
                PointF[] guard = { new PointF(-hw, -h + 1.5f), new PointF(hw, -h + 1.5f), new PointF(hw - 1.5f, 0), new PointF(-hw + 1.5f, 0) };
                Poly(g, c, 1.1f, guard);
                // A lighter band, 0.5 wider on each side than the face, caps the top edge. A
                // darker line crosses at y -6.75.
                Poly(g, Shade(c, 1.18f), 0.9f, R(-hw - 0.5f, -h, hw + 0.5f, -h + 2.6f));
                Line(g, Shade(c, 0.8f), 1, -hw + 4f, -h * 0.45f, hw - 4f, -h * 0.45f);
            });
        }

        /// <summary>
        /// For k at most 1, channels scale toward black. For k above 1, each channel moves toward
        /// white by (k - 1) × 2 of its remaining distance. For example, 86 at k 1.18 gives 86 + 169
        /// × 0.36 ≈ 147, and at k 0.55 gives 47. Results are clamped to 0 to 255.
        /// </summary>
        private static Color Shade(Color c, float k)
        {
            Func<int, int> f = v => Math.Max(0, Math.Min(255,
                (int)Math.Round(k <= 1f ? v * k : v + (255 - v) * (k - 1f) * 2f)));
            return Color.FromArgb(255, f(c.R), f(c.G), f(c.B));
        }
    }
}
