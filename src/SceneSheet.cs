/*
 * Builds PNG contact sheets of courier animations without a live screen. A fixed world
 * implementation supplies cursor, scale and work areas. A Courier is driven by scripted copy,
 * paste, clear and skit-key calls on a simulated clock, and a Scene fed through Update paints each
 * chosen moment into a grid cell. Render lays out the scripted shots, each replayed on a new
 * courier and drawn a set time after its setup ends. RenderSkits lays out strips of six timed
 * frames per key sequence. Both sheets draw every cell twice, with light backgrounds on the left
 * half and dark ones on the right.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace CopyCourier {
    // 화면 없이 Renderer+Scene으로 장면을 그려 한 장의 PNG로 모은다.
    static class SceneSheet {
        /// <summary>
        /// Cell size in pixels for the shot sheet; with four columns per half, the bitmap is
        /// 330*4*2 = 2640 px wide.
        /// </summary>
        const int CellW = 330, CellH = 250;
        /// <summary>
        /// Screen point every delivery is aimed at; Draw shifts it so it lands in the horizontal
        /// middle of a cell, 34 px above the cell's bottom.
        /// </summary>
        static readonly PointF Target = new PointF(1000, 700);

        /// <summary>
        /// World with constant geometry: 150% scale, a 2880x1800 monitor whose work area stops at
        /// 1752, and every pair of points reported as on the same monitor; only the cursor is
        /// movable by a shot.
        /// </summary>
        sealed class FakeScreen : ICourierWorld {
            /// <summary>
            /// Time the setup script reached; Draw starts its scene replay no earlier than this.
            /// </summary>
            public double Now;
            public PointF Cur = new PointF(860, 620);
            public PointF Cursor() { return Cur; }
            public PointF TrayPoint() { return new PointF(1700, 1000); }
            public float ScaleAt(PointF p) { return 1.5f; }
            public RectangleF WorkArea(PointF p) { return new RectangleF(0, 0, 2880, 1752); }
            public RectangleF MonitorAt(PointF p) { return new RectangleF(0, 0, 2880, 1800); }
            public bool SameMonitor(PointF a, PointF b) { return true; }
        }

        // 새 택배차. 통계가 없으면 빈 통계로 시작한다
        static Courier New(FakeScreen w, StatsData data) {
            // A null data starts from an empty StatsData; the clock delegate returns one constant
            // time, so the rendered stats do not depend on when the sheet is made.
            Stats stats = new Stats(data ?? new StatsData(), delegate { return new DateTime(2026, 11, 24, 10, 0, 0); });
            return new Courier(stats, w);
        }

        static Parcel P(ParcelKind k, bool big, bool cut, bool shot) {
            return new Parcel { Kind = k, Seq = 1, Big = big, Cut = cut, Shot = shot };
        }

        // 복사 → 대기 → 붙여넣기. 착지 시각을 돌려준다
        static double Deliver(Courier c, FakeScreen w, Parcel p) {
            // Copies at t=0 and advances the courier alone to t=1, then pastes and aims at Target
            // with the "gui" source at t=1.
            c.OnCopy(p, false, false, 0);
            // The scene is null here, so only the courier advances; Draw later replays the tail of
            // the timeline into a scene.
            Run(c, null, 0, 1);
            Delivery d = c.OnPaste(1, true, false);
            c.Aim(d, Target, "gui", false, false, 1);
            w.Now = 1;
            // Landing time is the paste time 1 plus the flight time, e.g. a 0.8 s flight gives
            // 1.8.
            return 1 + d.FlightTime;
        }

        /// <summary>
        /// Steps the courier, and the scene when one is given, at 60 Hz from `from` while below
        /// `to`.
        /// </summary>
        static void Run(Courier c, Scene s, double from, double to) {
            for (double t = from; t < to; t += 1.0 / 60.0) {
                c.Step(t);
                if (s != null) s.Update(c, t, true);
            }
            // A last step at exactly `to`, because adding 1/60 repeatedly rarely hits it, so the
            // final state always matches the requested time even if that time is stepped twice.
            c.Step(to);
            if (s != null) s.Update(c, to, true);
        }

        sealed class Shot {
            public string Name;
            /// <summary>
            /// Scripts the courier and world, and returns the end time that At is measured from.
            /// </summary>
            public Func<Courier, FakeScreen, double> Setup;
            public double At;    // setup 끝에서 이만큼 진행한 지점을 그린다
        }

        static List<Shot> Shots() {
            List<Shot> shots = new List<Shot>();
            // 상자 장면 — 착지 전후
            Func<ParcelKind, bool, bool, bool, Func<Courier, FakeScreen, double>> box = delegate(ParcelKind k, bool big, bool cut, bool sh) {
                // Each setup made by box performs one standard Deliver of a parcel with the given
                // kind and flags.
                return delegate(Courier c, FakeScreen w) { return Deliver(c, w, P(k, big, cut, sh)); };
            };
            shots.Add(new Shot { Name = "상자 착지 찌그러짐 +0.03", Setup = box(ParcelKind.Rich, false, false, false), At = 0.03 });
            shots.Add(new Shot { Name = "뚜껑 열림 +0.13", Setup = box(ParcelKind.Rich, false, false, false), At = 0.13 });
            shots.Add(new Shot { Name = "도장 쾅 +0.36", Setup = box(ParcelKind.Rich, false, false, false), At = 0.36 });
            shots.Add(new Shot { Name = "배달 완료 +0.6", Setup = box(ParcelKind.Image, false, false, false), At = 0.6 });
            // 종류별 장면
            shots.Add(new Shot { Name = "편지 +0.4", Setup = box(ParcelKind.Text, false, false, false), At = 0.4 });
            shots.Add(new Shot { Name = "화물 +0.4", Setup = box(ParcelKind.Files, false, false, false), At = 0.4 });
            shots.Add(new Shot { Name = "이사 +0.6", Setup = box(ParcelKind.Text, false, true, false), At = 0.6 });
            shots.Add(new Shot { Name = "등기 +0.5", Setup = box(ParcelKind.Sealed, false, false, false), At = 0.5 });
            shots.Add(new Shot { Name = "큰 상자 +0.3", Setup = box(ParcelKind.Rich, true, false, false), At = 0.3 });
            // 재배송 — 두 번째는 다른 자리에서 붙여넣는다
            shots.Add(new Shot { Name = "재배송 ×2 +0.3", Setup = delegate(Courier c, FakeScreen w) {
                // The first delivery lands at t1; the courier then runs alone 1.5 s past that
                // before the second paste.
                double t1 = Deliver(c, w, P(ParcelKind.Rich, false, false, false));
                Run(c, null, 1, t1 + 1.5);
                // The cursor moves before the second paste, so that paste starts from a different
                // spot than the first.
                w.Cur = new PointF(880, 600);
                Delivery d = c.OnPaste(t1 + 1.5, true, false);
                c.Aim(d, Target, "gui", false, false, t1 + 1.5);
                w.Now = t1 + 1.5;
                return t1 + 1.5 + d.FlightTime;
            }, At = 0.30 });
            shots.Add(new Shot { Name = "급행 +0.15", Setup = delegate(Courier c, FakeScreen w) {
                c.OnCopy(P(ParcelKind.Text, false, false, false), false, false, 0);
                Delivery d = null;
                // 1.3초 간격으로 네 번 붙여넣는다
                for (int i = 0; i < 4; i++) {
                    // Each window starts where the previous one ended: pastes fall at 1, 2.3, 3.6
                    // and 4.9, and the runs cover 0–1, 1–2.3, 2.3–3.6 and 3.6–4.9.
                    Run(c, null, i == 0 ? 0 : i * 1.3 - 0.3, 1 + i * 1.3);
                    d = c.OnPaste(1 + i * 1.3, true, false);
                    c.Aim(d, Target, "gui", false, false, 1 + i * 1.3);
                }
                w.Now = 4.9;
                // Returns the last paste time, not a landing time, so At 0.15 is measured from the
                // fourth paste.
                return 4.9;
            }, At = 0.15 });
            shots.Add(new Shot { Name = "오늘 10건 + 승진 +0.8", Setup = delegate(Courier c, FakeScreen w) {
                return Deliver(c, w, P(ParcelKind.Rich, false, false, false));
            }, At = 0.8 });
            shots.Add(new Shot { Name = "들고 가기 (기울기)", Setup = delegate(Courier c, FakeScreen w) {
                // A parcel with Shot set is carried for 0.6 s, then the cursor moves right and up
                // from (860,620), so the replayed frames follow that move.
                c.OnCopy(P(ParcelKind.Image, false, false, true), false, false, 0);
                Run(c, null, 0, 0.6);
                w.Cur = new PointF(1020, 600);
                w.Now = 0.6;
                return 0.6;
            }, At = 0.05 });
            shots.Add(new Shot { Name = "반송 +0.12", Setup = delegate(Courier c, FakeScreen w) {
                w.Cur = new PointF(900, 560);
                c.OnCopy(P(ParcelKind.Files, false, false, false), false, false, 0);
                Run(c, null, 0, 1.0);
                // A second copy at 1.0 replaces the held files parcel, with no paste in between.
                c.OnCopy(P(ParcelKind.Text, false, false, false), false, false, 1.0);
                w.Now = 1.0;
                return 1.0;
            }, At = 0.12 });
            shots.Add(new Shot { Name = "회수 연기 +0.08", Setup = delegate(Courier c, FakeScreen w) {
                w.Cur = new PointF(900, 560);
                c.OnCopy(P(ParcelKind.Rich, false, false, false), false, false, 0);
                Run(c, null, 0, 1.0);
                // OnClear comes at 1.0 while the copied parcel is still held.
                c.OnClear(1.0);
                w.Now = 1.0;
                return 1.0;
            }, At = 0.08 });
            shots.Add(new Shot { Name = "집하 테이프 찍 +0.17", Setup = delegate(Courier c, FakeScreen w) {
                c.OnCopy(P(ParcelKind.Rich, true, false, false), false, false, 0);
                // Ends at the copy itself; Now stays at its default 0, so Draw replays from 0 to
                // 0.17.
                return 0;
            }, At = 0.17 });
            shots.Add(new Shot { Name = "탐색기에 화물 +0.45", Setup = delegate(Courier c, FakeScreen w) {
                c.OnCopy(P(ParcelKind.Files, false, false, false), false, false, 0);
                Run(c, null, 0, 1.0);
                Delivery d = c.OnPaste(1.0, true, false);
                // Set between OnPaste and Aim so the aim sees it; the target is 70 px above Target
                // and the source is "mouse".
                d.IntoExplorer = true;
                c.Aim(d, new PointF(Target.X, Target.Y - 70), "mouse", false, false, 1.0);
                w.Now = 1.0;
                return 1.0 + d.FlightTime;
            }, At = 0.45 });
            return shots;
        }

        public static void Render(string path) {
            List<Shot> shots = Shots();
            // Rows round up: 17 shots over 4 columns give (17+3)/4 = 5 rows, and the last row
            // holds a single cell.
            int cols = 4, rows = (shots.Count + cols - 1) / cols;
            // 왼쪽은 밝은 바탕, 오른쪽은 어두운 바탕
            using (Bitmap bmp = new Bitmap(CellW * cols * 2, CellH * rows, PixelFormat.Format32bppArgb))
            using (Graphics g = Graphics.FromImage(bmp))
            using (Renderer r = new Renderer())
            using (Font f = new Font("Malgun Gothic", 12, GraphicsUnit.Pixel)) {
                for (int side = 0; side < 2; side++)
                for (int i = 0; i < shots.Count; i++) {
                    // Side 1 shifts by four columns, e.g. shot 5 on the dark half sits at x =
                    // (1*4+1)*330 = 1650, y = 250.
                    Rectangle cell = new Rectangle((side * cols + i % cols) * CellW, i / cols * CellH, CellW, CellH);
                    using (SolidBrush bg = new SolidBrush(side == 0 ? (i % 2 == 0 ? Color.White : Color.FromArgb(240, 240, 240)) : (i % 2 == 0 ? Color.FromArgb(30, 30, 32) : Color.FromArgb(44, 44, 48)))) g.FillRectangle(bg, cell);
                    // Only index 11, the twelfth shot in the list, gets seeded stats.
                    Draw(g, r, shots[i], cell, i == 11);
                    using (SolidBrush tx = new SolidBrush(side == 0 ? Color.FromArgb(90, 90, 90) : Color.FromArgb(170, 170, 170))) g.DrawString(shots[i].Name, f, tx, cell.X + 6, cell.Y + 4);
                }
                bmp.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Each call builds its own world, courier and scene, so shots cannot affect one another
        /// and both halves replay the same script.
        /// </summary>
        static void Draw(Graphics g, Renderer r, Shot shot, Rectangle cell, bool records) {
            FakeScreen w = new FakeScreen();
            // 통계는 해당 장면에만 넣는다
            StatsData data = records ? new StatsData { Day = "2026-11-24", Deliveries = 9, Total = 999, RankShown = 3 } : null;
            // With records set, the stats start at nine deliveries today, a total of 999 and rank
            // shown 3; otherwise New starts from empty stats.
            Courier c = New(w, data);
            using (Scene s = new Scene(new ArtCache())) {
                double end = shot.Setup(c, w);
                // Replays into the scene at most the last 0.6 s before end, never before w.Now,
                // e.g. end 1.8 with Now 1 runs from 1.2 to 1.8+At.
                Run(c, s, Math.Max(w.Now, end - 0.6), end + shot.At);
                // These offsets map Target to (cell.X+165, cell.Y+216).
                float ox = cell.X + CellW / 2f - Target.X, oy = cell.Y + CellH - 34 - Target.Y;
                // The clip keeps scene art inside the cell; the crosshair drawn after the reset is
                // not clipped.
                g.SetClip(cell);
                s.Draw(g, r, ox, oy);
                g.ResetClip();
                // 수신자가 잡는 지점 — 이 십자가 표적에 있으면 제대로 도착한 것이다
                using (Pen cr = new Pen(Color.FromArgb(160, 0, 150, 255), 1)) {
                    // Crosshair arms are 5 px each side of the shifted Target.
                    g.DrawLine(cr, Target.X + ox - 5, Target.Y + oy, Target.X + ox + 5, Target.Y + oy);
                    g.DrawLine(cr, Target.X + ox, Target.Y + oy - 5, Target.X + ox, Target.Y + oy + 5);
                }
            }
        }

        /// <summary>
        /// S leaves RightEdge false; the right-edge strip is built directly so it can set that
        /// flag.
        /// </summary>
        static Strip S(string name, float scale, ChordKind[] keys, double[] keyAt, double[] at, float anchorX) {
            return new Strip { Name = name, Scale = scale, Keys = keys, KeyAt = keyAt, At = at, AnchorX = anchorX };
        }

        // 조각 묶음 — 묶음마다 여섯 지점을 찍는다
        sealed class Strip {
            public string Name;
            public float Scale = 1;
            /// <summary>
            /// Skit keys pressed in order; KeyAt holds each key's press time and must be at least
            /// as long as Keys.
            /// </summary>
            public ChordKind[] Keys;
            public double[] KeyAt;
            /// <summary>
            /// Six draw times, one per column, each simulated from zero.
            /// </summary>
            public double[] At;
            /// <summary>
            /// Fraction of the cell width where the anchor is placed, e.g. 0.14 puts it 42 px from
            /// the left of a 300 px cell.
            /// </summary>
            public float AnchorX = 0.5f;
            public bool RightEdge;
        }

        /// <summary>
        /// Skit sheet is 6*2*300 = 3600 px wide and 180 px per strip high, 1440 for eight strips.
        /// </summary>
        const int SkitW = 300, SkitH = 180, SkitCols = 6;
        static readonly PointF SkitAnchor = new PointF(1000, 700);

        sealed class SkitScreen : ICourierWorld {
            public float Scale = 1;
            public RectangleF Work = new RectangleF(0, 0, 2560, 1400);
            /// <summary>
            /// The cursor stays fixed on the anchor.
            /// </summary>
            public PointF Cursor() { return SkitAnchor; }
            public PointF TrayPoint() { return new PointF(2400, 1380); }
            public float ScaleAt(PointF p) { return Scale; }
            public RectangleF WorkArea(PointF p) { return Work; }
            public RectangleF MonitorAt(PointF p) { return new RectangleF(0, 0, 2560, 1440); }
            public bool SameMonitor(PointF a, PointF b) { return true; }
        }

        static List<Strip> Strips() {
            // Single-letter aliases keep the strip table short.
            const ChordKind I = ChordKind.Sort, U = ChordKind.ClimbUp, D = ChordKind.ClimbDown, T = ChordKind.Throw;
            return new List<Strip> {
                S("상하차 분류", 1, new[] { I }, new double[1], new[] { 0.08, 0.5, 0.86, 0.98, 1.45, 1.85 }, 0.62f),
                S("트럭 ↑ 올라가기", 1, new[] { U }, new double[1], new[] { 0.06, 0.36, 0.56, 0.72, 0.95, 1.9 }, 0.5f),
                S("트럭 ↓ 내려가기", 1, new[] { D }, new double[1], new[] { 0.2, 0.3, 0.45, 0.6, 0.68, 1.2 }, 0.5f),
                S("트럭 ↑↑ 제자리 뛰기 · ↓ 대기열", 1, new[] { U, U, D }, new double[] { 0, 1.0, 1.1 }, new[] { 1.1, 1.2, 1.3, 1.55, 1.75, 1.9 }, 0.5f),
                S("택배 던지기", 1, new[] { T }, new double[1], new[] { 0.08, 0.3, 0.5, 0.72, 0.9, 1.2 }, 0.14f),
                S("던지기 ×3 연타", 1, new[] { T, T, T, T }, new double[] { 0, 0.1, 0.2, 0.3 }, new[] { 0.35, 0.55, 0.75, 0.95, 1.15, 1.5 }, 0.14f),
                S("150%", 1.5f, new[] { I, U, T }, new double[3], new[] { 0.95, 1.3, 0.45, 0.9, 0.5, 0.85 }, 0.5f),
                new Strip { Name = "오른쪽 끝: 던지기 반대로", Scale = 1, Keys = new[] { T }, KeyAt = new double[1], At = new[] { 0.3, 0.55, 0.85, 1.0, 1.1, 1.2 }, AnchorX = 0.86f, RightEdge = true },
            };
        }

        // 조각 묶음 — 모든 프레임을 앵커(1000,700) 기준으로 그린다
        public static void RenderSkits(string path) {
            List<Strip> strips = Strips();
            using (Bitmap bmp = new Bitmap(SkitCols * 2 * SkitW, SkitH * strips.Count, PixelFormat.Format32bppArgb))
            using (Graphics g = Graphics.FromImage(bmp))
            using (Renderer r = new Renderer())
            using (Font f = new Font("Malgun Gothic", 12, GraphicsUnit.Pixel)) {
                for (int side = 0; side < 2; side++)
                for (int gi = 0; gi < strips.Count; gi++)
                for (int ci = 0; ci < SkitCols; ci++) {
                    Strip st = strips[gi];
                    Rectangle cell = new Rectangle((side * SkitCols + ci) * SkitW, gi * SkitH, SkitW, SkitH);
                    bool lightRow = (gi + ci) % 2 == 0;
                    using (SolidBrush bg = new SolidBrush(side == 0 ? (lightRow ? Color.White : Color.FromArgb(240, 240, 240)) : (lightRow ? Color.FromArgb(30, 30, 32) : Color.FromArgb(44, 44, 48)))) g.FillRectangle(bg, cell);
                    {
                        // 150% 묶음은 두 칸마다 키 하나씩 따로 그린다
                        Strip one = st;
                        // For the three-key 150% strip, ci/2 gives 0,0,1,1,2,2, so columns 0–1
                        // show Sort, 2–3 ClimbUp and 4–5 Throw; Throw is anchored at 0.12 and the
                        // others at 0.55, while times still come from the outer strip's At.
                        if (st.Keys.Length == 3 && st.Scale > 1) one = new Strip { Name = st.Name, Scale = st.Scale, Keys = new[] { st.Keys[ci / 2] }, KeyAt = new double[1], AnchorX = ci / 2 == 2 ? 0.12f : 0.55f };
                        double t = st.At[ci];
                        DrawSkit(g, r, one, t, cell, side == 1);
                        // Only column 0's label carries the strip name; every label shows its
                        // time, e.g. "+0.95s".
                        using (SolidBrush tx = new SolidBrush(side == 0 ? Color.FromArgb(90, 90, 90) : Color.FromArgb(170, 170, 170))) g.DrawString((ci == 0 ? st.Name + "  " : "") + "+" + t.ToString("0.00") + "s", f, tx, cell.X + 6, cell.Y + 4);
                    }
                }
                bmp.Save(path, ImageFormat.Png);
            }
        }

        /// <summary>
        /// Replays the strip from t=0 on a new courier for every frame, so frames of one strip
        /// share no state.
        /// </summary>
        static void DrawSkit(Graphics g, Renderer r, Strip st, double t, Rectangle cell, bool dark) {
            SkitScreen w = new SkitScreen { Scale = st.Scale };
            // 오른쪽 끝 묶음은 앵커 오른쪽의 작업 영역을 잘라 둔다
            if (st.RightEdge) w.Work = new RectangleF(0, 0, SkitAnchor.X + 60, 1400);
            // Constant clock, as in New.
            Stats stats = new Stats(new StatsData(), delegate { return new DateTime(2026, 11, 25, 10, 0, 0); });
            Courier c = new Courier(stats, w);
            using (Scene s = new Scene(new ArtCache())) {
                int ki = 0;
                // now advances by 1/60 but is clamped to t, so the last iteration runs at exactly
                // t and then breaks.
                for (double now = 0; ; now = Math.Min(t, now + 1.0 / 60.0)) {
                    // The 1e-9 slack lets a key at e.g. 1.0 fire even when the accumulated now
                    // falls just short; several keys due in one frame all fire in order.
                    while (ki < st.Keys.Length && st.KeyAt[ki] <= now + 1e-9) {
                        int ticket;
                        // Only a Started result gets its ticket aimed at the anchor; other results
                        // are dropped, but the key still counts as used.
                        if (c.OnSkitKey(st.Keys[ki], now, true, false, out ticket) == SkitResult.Started) c.AimSkit(ticket, SkitAnchor, "gui", false, now);
                        ki++;
                    }
                    c.Step(now);
                    s.Update(c, now, true);
                    if (now >= t) break;
                }
                // 바닥
                float ox = cell.X + cell.Width * st.AnchorX - SkitAnchor.X, oy = cell.Bottom - 30 - SkitAnchor.Y;
                // Floor thickness scales with the strip: 16 px at 100%, 24 at 150%; the bar runs
                // from 8 px inside the cell's left edge to 2 px short of the anchor.
                float floorSpan = 16 * st.Scale;
                using (SolidBrush fl = new SolidBrush(dark ? Color.FromArgb(90, 90, 96) : Color.FromArgb(205, 205, 210))) g.FillRectangle(fl, cell.X + 8, SkitAnchor.Y + oy + floorSpan * 0.25f, SkitAnchor.X + ox - cell.X - 10, floorSpan * 0.55f);
                // 앵커 자리의 세로 기준선
                using (Pen rl = new Pen(Color.FromArgb(220, 0, 140, 255), 1.5f)) g.DrawLine(rl, SkitAnchor.X + ox, SkitAnchor.Y + oy, SkitAnchor.X + ox, SkitAnchor.Y + oy + floorSpan);
                // Only the scene is clipped; the floor and guide line above are drawn first and
                // unclipped.
                g.SetClip(cell);
                s.Draw(g, r, ox, oy);
                g.ResetClip();
            }
        }
    }
}
