using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace CopyCourier
{
    /// <summary>
    /// Everything the courier draws on screen, as ONE pile per depth: Under is painted behind
    /// the trolley, Over in front of it.  The scene builds its own piles; the caller only paints them.
    ///
    /// Update() must be called every tick even when nothing is on screen, because it is the only
    /// thing that knows which show has already played.  While hidden it retires those shows
    /// without drawing them, so a return does not re-play them.
    /// </summary>
    public sealed class Scene : IDisposable
    {
        public const double TapeAt = 0.1;
        public const double TapeRun = 0.1;
        const float EdgeMargin = 4f;
        /// <summary>
        /// Seconds after landing: the box opens at 0.07, its flaps come off at 0.19, the count
        /// label appears at 0.32 and the banner at 0.45.
        /// </summary>
        public const double OpenAt = 0.07;
        public const double FlapsOffAt = 0.19;
        public const double SlamTime = 0.13;
        public const double LabelAt = 0.32;
        public const double BannerAt = 0.45;
        /// <summary>
        /// The final fade of a show takes this long.
        /// </summary>
        public const double OutTime = 0.2;
        const float StampTilt = -0.21f;
        public const float SortParcel = 0.5f;
        public const float ThrowBox = 0.55f;
        const float SortCatchX = 9f;
        public const float SortCrewX = 36f;

        static readonly PointF SortHands = new PointF(16.5f, -11.5f);

        readonly ArtCache art;
        public readonly World World = new World();
        readonly List<Placed> under = new List<Placed>();
        readonly List<Placed> over = new List<Placed>();
        readonly Dictionary<int, ShowState> shows = new Dictionary<int, ShowState>();
        /// <summary>The last time each skit was seen.  Missing means "first frame seen", so the
        /// frame a skit is caught in is judged against itself — see SkipSkits.</summary>
        readonly Dictionary<int, double> skitSeen = new Dictionary<int, double>();
        readonly Random rnd = new Random(5); // particle scatter; pinned so two frames match
        readonly HashSet<Effect> seenEffects = new HashSet<Effect>();
        /// <summary>
        /// Id of the parcel whose pickup bits have already been spawned, so they fire once per
        /// parcel rather than every arriving frame.
        /// </summary>
        int carryId;
        /// <summary>
        /// NaN marks "no frame yet", so the first Update steps the world by 0.
        /// </summary>
        double last = double.NaN;

        public Scene(ArtCache art) { this.art = art; }

        public ArtCache Art { get { return art; } }
        /// <summary>Far depth.</summary>
        public List<Placed> Under { get { return under; } }
        /// <summary>Near depth.</summary>
        public List<Placed> Over { get { return over; } }

        /// <summary>A particle is still playing, or the world is frozen or shaking.</summary>
        public bool Busy { get { return !World.Empty || World.Frozen || World.Shaking; } }

        /// <summary>Something would be drawn.</summary>
        public bool HasContent { get { return under.Count > 0 || over.Count > 0 || !World.Empty; } }

        public void Update(Courier c, double now, bool visible)
        {
            // The step is kept within [0, 0.05]. After a 0.3 s stall the world advances only 0.05,
            // and a clock that runs backwards gives 0.
            var dt = double.IsNaN(last) ? 0 : Math.Max(0, Math.Min(0.05, now - last));
            last = now;
            under.Clear();
            over.Clear();
            // Every sprite request this frame falls between NewFrame and EndFrame, including the
            // hidden path that requests none.
            art.NewFrame();

            if (!visible)
            {
                // Whatever is mid-air must not be alive when the trolley comes back.
                World.Clear();
                SkipMoments(c, now);
                SkipSkits(c, now);
            }
            else
            {
                World.Step(dt);
                CarryFrame(c, now);
                foreach (var d in c.Deliveries) DeliveryFrame(c, d, now);
                foreach (var e in c.Effects) EffectFrame(c, e, now);
                SkitFrames(c, now);
                // Prune must run after every StateOf call this frame. Shows not marked Seen by
                // then are dropped, and a dropped show starts again with its one-shot flags
                // cleared.
                Prune(c);
            }

            art.EndFrame();
        }

        /// <summary>While hidden, every show is retired silently and every momentary effect is
        /// absorbed WITHOUT playing, so the first visible frame shows the finished result rather
        /// than replaying a reaction that landed while no one was looking.</summary>
        void SkipMoments(Courier c, double now)
        {
            // Marking the carried parcel as handled means that if it was arriving while hidden,
            // the pickup bits do not burst out on the first visible frame.
            if (c.Carry != null && c.Carry.Parcel != null) carryId = c.Carry.Parcel.Id;
            // Effects first met while hidden are recorded as seen, so EffectFrame's fresh test is
            // false later and the recall puffs never spawn for them.
            foreach (var e in c.Effects) seenEffects.Add(e);
            foreach (var d in c.Deliveries)
                Skip(StateOf(d), d, now);
            Prune(c);
        }

        /// <summary>Forget anything the courier no longer holds.  Runs after the pass that
        /// consumed this frame's events, so nothing is forgotten too early.</summary>
        void Prune(Courier c)
        {
            // Keeps the set to the effects the courier still lists; the scan is skipped when the
            // set is empty.
            if (seenEffects.Count > 0) seenEffects.RemoveWhere(e => !c.Effects.Contains(e));
            PruneShows(c);
            PruneSkits(c);
        }

        // ---------------- parcels & particles ----------------

        float ScaleOf(Courier c, PointF p)
        {
            return c.ScaleAt(p) * c.SizeFactor;
        }

        Sprite ParcelSprite(Shape shape, ParcelKind kind, bool shot, bool cut, bool open, float scale)
        {
            // Envelopes and registered parcels never carry a sticker, and a registered parcel is
            // never drawn cut.
            Sticker s = (shape == Shape.Envelope || shape == Shape.Registered) ? Sticker.None
                      : ParcelArt.StickerOf(kind, shot);
            return art.Parcel(shape, s, cut && shape != Shape.Registered, open, scale);
        }

        void CarryFrame(Courier c, double now)
        {
            var k = c.Carry;
            if (k == null || k.State == CarryState.Parked) return;
            var p = k.Parcel;
            var scale = ScaleOf(c, k.Pos);
            var shape = Look.ShapeOf(p.Kind, p.Big, p.Cut);
            var sp = ParcelSprite(shape, p.Kind, p.Shot, p.Cut, false, scale);

            float pop = 1f, tilt = 0f;
            if (k.State == CarryState.PickUp)
            {
                // u is normalised over the 0.35 s arrival. pop is 0.2 + 0.8·ease, so when the
                // ease reaches 1 pop is 0.2 + 0.8 = 1.0. The 0.05 floor keeps the sprite from
                // scaling to zero.
                double u = (now - k.Since) / Courier.PickupTime;
                pop = (float)Math.Max(0.05, 0.2 + 0.8 * Ease.OutBack(u * 1.4));
                // Runs on the first arriving frame only, because carryId is set to this parcel
                // just below.
                if (p.Id != carryId) PickupBits(p, k.Pos, scale, shape);
            }
            else if (k.State == CarryState.Parking) pop = (float)(1.0 - 0.65 * Ease.InQuad((now - k.Since) / Courier.ParkTime));
            else tilt = k.Spring.Tilt;               // the elastic follow
            carryId = p.Id;

            under.Add(Placed.Of(sp, k.Pos.X, k.Pos.Y, tilt, pop));
            // The tape is added after the parcel into the same pile, with the same pop, so it
            // stays on the parcel's front as it grows.
            if (k.State == CarryState.PickUp) FreshTape(shape, k.Pos, scale, pop, now - k.Since);
        }

        /// <summary>A light tape strip across the front of the parcel, fading out again.</summary>
        void FreshTape(Shape shape, PointF at, float s, float pop, double u)
        {
            // Timeline in seconds since arrival: the tape grows from 0.1 to 0.2, then its alpha
            // falls from 235 to 0 between 0.2 and 0.35, the end of the arrival. At u = 0.275,
            // alpha is 235 × 0.5 ≈ 117.
            if (u < TapeAt) return;
            float h = (float)Ease.OutCubic((u - TapeAt) / TapeRun);
            int a = (int)(235 * (1 - Ease.Clamp01((u - TapeAt - TapeRun) / (Courier.PickupTime - TapeAt - TapeRun))));
            // Strips fainter than alpha 10 are not worth a polygon.
            if (a < 10) return;
            foreach (var poly in ParcelArt.FrontTape(shape, ArtCache.Snap(s), h)) under.Add(new Placed
            {
                Poly = poly, Fill = Color.FromArgb(a, 255, 248, 230), NoEdge = true,
                X = at.X, Y = at.Y, Sx = pop, Sy = pop,
            });
        }

        /// <summary>The shred/ring/puff shown when a parcel is picked up.</summary>
        void PickupBits(Parcel p, PointF at, float s, Shape shape)
        {
            var size = Look.ShapeSize(shape);
            float h = size.Height * s;
            // A cut parcel throws four shreds, two left and two right. A shot parcel shows a ring
            // instead. Every parcel gets the two puffs at its bottom corners.
            if (p.Cut)
            {
                var bit = art.Bit(BitKind.Shred, s);
                for (int i = 0; i < 4; i++)
                {
                    var q = Bit(bit, at.X + (float)(rnd.NextDouble() - 0.5) * size.Width * s * 0.5f, at.Y - h * 0.3f);
                    q.Vx = (i < 2 ? -1 : 1) * (80 + rnd.NextDouble() * 140) * s;
                    q.Vy = -(160 + rnd.NextDouble() * 200) * s;
                    q.Gravity = 1300 * s;
                    q.Life = 0.45 + rnd.NextDouble() * 0.2;
                    World.Add(q);
                }
            }
            else if (p.Shot)
            {
                World.Add(new Particle { Kind = PKind.Ring, X = at.X, Y = at.Y, Size = 6 * s, Size2 = 34 * s, Width = 3 * s, Color = Color.FromArgb(230, 120, 170, 230), Life = 0.3 });
            }
            for (int i = 0; i < 2; i++) World.Add(Puff(at.X + (i == 0 ? -1 : 1) * size.Width * s * 0.35f, at.Y + h * 0.45f, 2 * s, 6 * s, 0.25, 110));
        }

        void EffectFrame(Courier c, Effect e, double now)
        {
            // A start time in the future is treated as 0 elapsed.
            double u = Math.Max(0, now - e.Started);
            // True only the first time this effect is met, so the burst below plays once even
            // though EffectFrame runs every frame.
            bool fresh = seenEffects.Add(e);
            var shape = Look.ShapeOf(e.Parcel, e.Big, e.Cut);
            if (e.Kind == EffectKind.Recall)
            {
                // A ring of grey puffs where the parcel was taken from, and a dim copy of the
                // parcel fading out there.
                if (fresh) for (int i = 0; i < 5; i++)
                {
                    var a = i * Math.PI * 2 / 5 + rnd.NextDouble() * 0.5;
                    var q = Puff(e.From.X + (float)(Math.Cos(a) * 9 * e.Scale), e.From.Y + (float)(Math.Sin(a) * 6 * e.Scale), 4 * e.Scale, 13 * e.Scale, 0.3, 150);
                    q.Vx = Math.Cos(a) * 30 * e.Scale;
                    q.Vy = Math.Sin(a) * 20 * e.Scale - 25 * e.Scale;
                    World.Add(q);
                }
                // The dim copy fades out over 0.15 s.
                float fade = (float)(1.0 - Ease.Clamp01(u / 0.15));
                if (fade > 0.03f)
                    under.Add(Placed.Of(ParcelSprite(shape, e.Parcel, e.Shot, e.Cut, false, e.Scale).Dim, e.From.X, e.From.Y, 0, fade));
                return;
            }
            // Shot down: fly, tumble, fade.  The label is drawn over the trolley.
            float a2 = (float)(1.0 - Ease.InQuad(u / 0.5));
            var at = e.At(now);
            var sp = ParcelSprite(shape, e.Parcel, e.Shot, e.Cut, false, e.Scale);
            if (a2 > 0.03f)
                under.Add(Placed.Of(a2 < 0.6f ? sp.Dim : sp, at.X, at.Y, (float)(-6 * u), a2));
            // The label stays 0.4 s and switches to its dim sprite after 0.3 s.
            if (u < 0.4)
            {
                var lab = art.Label("반송", true, e.Scale);
                float pop = (float)Ease.OutBack(u / 0.1);
                var size = Look.ShapeSize(shape);
                over.Add(Placed.Of(u > 0.3 ? lab.Dim : lab, e.From.X, e.From.Y - size.Height * e.Scale * 0.5f - 12 * e.Scale, 0, pop));
            }
        }

        Particle Bit(Sprite s, float x, float y)
        {
            return new Particle { Kind = PKind.Bit, Sprite = s, X = x, Y = y, Angle = rnd.NextDouble() * 6.28, Spin = (rnd.NextDouble() - 0.5) * 16 };
        }

        Particle Puff(float x, float y, float r0, float r1, double life, int grey)
        {
            return new Particle { Kind = PKind.Puff, X = x, Y = y, Size = r0, Size2 = r1, Life = life, Color = Color.FromArgb(150, grey, grey, grey + 6) };
        }

        /// <summary>Everything the scene can put on screen, screen coordinates: the piles and
        /// every particle, grown by the worst the shake could push any of it.  Empty when there
        /// is nothing up.</summary>
        public RectangleF Bounds()
        {
            // Each pile item counts as a square of side 2·Reach around its centre.
            var b = World.Reach();
            foreach (var q in under) b = Grow(b, q);
            foreach (var q in over) b = Grow(b, q);
            // An empty result stays empty, with no shake margin, so "nothing up" stays detectable.
            if (b.IsEmpty) return b;
            float m = World.ShakeMargin;
            return RectangleF.FromLTRB(b.Left - m, b.Top - m, b.Right + m, b.Bottom + m);
        }

        static RectangleF Grow(RectangleF b, Placed p)
        {
            float r = p.Reach, x = p.X - r, y = p.Y - r;
            var q = new RectangleF(x, y, 2 * r, 2 * r);
            // The first item seeds the box. Union with an empty rectangle would stretch it to
            // include the origin.
            return b.IsEmpty ? q : RectangleF.Union(b, q);
        }

        /// <summary>
        /// A change signature for the drawn state: equal keys mean the same frame. Sprites and
        /// polygons are identified by reference hash. Positions are rounded to whole pixels, and
        /// angles and scales to thousandths.
        /// </summary>
        public long Key()
        {
            long h = 17;
            foreach (var x in under) h = Mix(h, x);
            foreach (var x in over) h = Mix(h, x);
            // The world clock is mixed in only while particles or shake are active, so an idle
            // scene keeps one key from frame to frame.
            if (!World.Empty || World.Shaking)
            {
                h = h * 31 + (long)(World.Clock * 1000);
            }
            // The arithmetic wraps silently in the default unchecked context. A result of 0 is
            // mapped to 1, so Key never returns 0.
            return h == 0 ? 1 : h;
        }

        static long Mix(long h, Placed p)
        {
            h = h * 31 + (p.Sprite != null ? System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(p.Sprite)
                        : p.Poly != null ? System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(p.Poly) : 0);
            h = h * 31 + (int)Math.Round(p.X);
            h = h * 31 + (int)Math.Round(p.Y);
            h = h * 31 + (int)Math.Round(p.Angle * 1000);
            h = h * 31 + (int)Math.Round(p.Sx * 1000);
            h = h * 31 + (int)Math.Round(p.Sy * 1000);
            return h;
        }

        public void Draw(Graphics g, Renderer r, float ox, float oy)
        {
            var s = World.ShakeOffset();
            // Both piles and the particles share one shake offset, so they move together.
            r.Draw(g, under, World, over, ox + s.X, oy + s.Y);
        }

        public void Dispose() { art.Dispose(); }

        // ---------------- geometry ----------------

        /// <summary>How far a rotated rectangle reaches sideways from its own centre.</summary>
        public static float Across(Sprite sp, float angle, float scale)
        {
            double a = Math.Abs(Math.Cos(angle)), b = Math.Abs(Math.Sin(angle));
            return (float)(Math.Abs(scale) * (sp.Width / 2.0 * a + sp.Height / 2.0 * b));
        }

        // ---------------- placement on the monitor ----------------

        /// <summary>A monitor is usable only when its rectangle is not empty; otherwise only the
        /// floor applies.</summary>
        static bool Known(RectangleF mon) { return mon.Width > 0 && mon.Height > 0; }

        /// <summary>
        /// Example: lo = 10, hi = 4 gives 7.
        /// </summary>
        static float Clamp(float v, float lo, float hi)
        {
            // A zone narrower than the item has no valid interval; centre it.
            return hi < lo ? (lo + hi) / 2 : Math.Max(lo, Math.Min(hi, v));
        }

        /// <summary>Shift a centre so the whole box stays inside the monitor with the edge
        /// margin, and above the floor.  With an unknown monitor only the floor applies.</summary>
        static PointF Inside(PointF c, float halfW, float up, RectangleF mon, float floor)
        {
            if (Known(mon))
            {
                c.X = Clamp(c.X, mon.Left + EdgeMargin + halfW, mon.Right - EdgeMargin - halfW);
                c.Y = Math.Max(c.Y, mon.Top + EdgeMargin + up);
            }
            // The floor is applied last, so it wins over the top margin when both cannot hold.
            c.Y = Math.Min(c.Y, floor - up);
            return c;
        }

        /// <summary>Move the stamp onto the monitor, dropping it to the side of the parcel when
        /// it would cross the top.  Returns the shrink needed when the stamp cannot fit between
        /// the top and the floor.</summary>
        static float FitStamp(ref PointF sc, Sprite stamp, PointF land, float w, float s, RectangleF mon, float floor, out int side)
        {
            side = 0;                                       // 0 above, -1 left of the parcel, +1 right
            // With an unknown monitor the stamp is left where it is, at full size.
            if (!Known(mon)) return 1;
            float up = Below(stamp, StampTilt, 1), half = Across(stamp, StampTilt, 1);
            float top = mon.Top + EdgeMargin, room = floor - top;
            // The shrink keeps a stamp of reach "up" either side of its centre between the top and
            // the floor, but never below 0.4. With room 30 and up 25, shrink = 30 / 50 = 0.6.
            float shrink = room >= 2 * up ? 1f : Math.Max(0.4f, room / (2 * up));
            up *= shrink; half *= shrink;
            if (sc.Y - up < top)
            {
                var L = land.X - w / 2 - 4 * s - half;
                // L is the stamp centre left of the parcel, so L − half is its left edge. The left
                // side is taken only if that edge clears the monitor margin; otherwise the stamp
                // goes right.
                side = L - half >= mon.Left + EdgeMargin ? -1 : 1;
                sc.X = side < 0 ? L : land.X + w / 2 + 4 * s + half;
                // Pinned just under the top, but the floor wins if both cannot hold.
                sc.Y = Math.Min(top + up, floor - up);
            }
            // A final horizontal clamp in every case, including the side placements.
            sc.X = Clamp(sc.X, mon.Left + EdgeMargin + half, mon.Right - EdgeMargin - half);
            return shrink;
        }

        /// <summary>The count label, on the side the stamp did NOT take, falling back to the left
        /// when the right side is off-monitor.</summary>
        static PointF PlaceLabel(Sprite label, float k, float targetX, float w, float y, float s, int stampSide, RectangleF mon, float floor)
        {
            float halfW = label.Width / 2f * k, halfH = label.Height / 2f * k;
            // r and l use the unscaled label width; only the clamp in Inside uses the scaled
            // half-size.
            float r = targetX + w / 2 + 8 * s + label.Width / 2f;
            float l = targetX - w / 2 - 8 * s - label.Width / 2f;
            // The label takes the side opposite the stamp. With the stamp above (0) it goes right,
            // unless a known monitor's right margin would cut it.
            bool right = stampSide <= 0;
            if (right && stampSide == 0 && Known(mon) && r + halfW > mon.Right - EdgeMargin) right = false;
            return Inside(new PointF(right ? r : l, y), halfW, halfH, mon, floor);
        }

        /// <summary>The rank-up banner: straight above the stamp when it fits, and beside the
        /// stamp when it would hit the top — never off the monitor.</summary>
        static PointF PlaceBanner(Sprite banner, float k, PointF sc, float stampUp, float stampHalfW, float s, RectangleF mon, float floor)
        {
            float halfW = banner.Width / 2f * k, halfH = banner.Height / 2f * k;
            var c = new PointF(sc.X, sc.Y - stampUp - banner.Height / 2f - 4 * s);
            // When the banner above the stamp would cross the top margin, it sits level with the
            // top: right of the stamp if it fits, otherwise left.
            if (Known(mon) && c.Y - halfH < mon.Top + EdgeMargin)
            {
                float r = sc.X + stampHalfW + 4 * s + halfW;
                c.X = r + halfW <= mon.Right - EdgeMargin ? r : sc.X - stampHalfW - 4 * s - halfW;
                c.Y = mon.Top + EdgeMargin + halfH;
            }
            return Inside(c, halfW, halfH, mon, floor);
        }

        // ---------------- shows ----------------

        ShowState StateOf(Delivery d)
        {
            ShowState s;
            // Every frame a delivery is handled must come through here, because the Seen mark is
            // what keeps its show alive through PruneShows.
            if (!shows.TryGetValue(d.Id, out s)) { s = new ShowState(); shows[d.Id] = s; }
            s.Seen = true;
            return s;
        }

        void PruneShows(Courier c)
        {
            if (shows.Count == 0)
                return;
            List<int> gone = null;
            foreach (var kv in shows)
            {
                // Mark-and-sweep: a show seen since the last prune is reset for the next round,
                // and one not seen is removed.
                if (kv.Value.Seen) kv.Value.Seen = false;
                else { if (gone == null) gone = new List<int>(); gone.Add(kv.Key); }
            }
            // Removal happens after the loop, because a Dictionary cannot be changed while it is
            // being enumerated.
            if (gone != null) foreach (var id in gone) shows.Remove(id);
        }

        /// <summary>Set the show's one-shot flags from the delivery's own timeline, as if it had
        /// been watched from the start, so nothing that already passed is replayed.  A delivery
        /// that is not yet showing sets nothing.</summary>
        static void Skip(ShowState s, Delivery d, double now)
        {
            // Flags are set purely from elapsed time since landing. Aiming and flying deliveries
            // are untouched, so their shows start fresh on landing.
            if (d.Phase != DeliveryPhase.Show) return;
            var u = now - d.Landed;
            if (u >= OpenAt) s.Opened = true;
            if (u >= FlapsOffAt) s.FlapsOff = true;
            if (u >= StampAt(d) + (d.Style == DeliveryStyle.Full ? SlamTime : 0.1)) s.Hit = true;
            if (u >= BannerAt) s.Bannered = true;
        }

        /// <summary>
        /// A full delivery waits Courier.FullStampAt (0.2 s) after landing before the stamp comes
        /// down; the others are stamped at once.
        /// </summary>
        static double StampAt(Delivery d) { return d.Style == DeliveryStyle.Full ? Courier.FullStampAt : 0; }

        static Shape ShapeOf(Delivery d)
        {
            if (d.Sealed) return Shape.Registered;
            if (d.Style != DeliveryStyle.Full) return Shape.Envelope;                 // compact card
            return Look.ShapeOf(d.Kind, d.Big, d.Cut);
        }

        /// <summary>
        /// Compact and express cards are drawn at 0.6 of full size.
        /// </summary>
        static float Small(Delivery d) { return d.Style == DeliveryStyle.Full ? 1f : 0.6f; }

        /// <summary>Where the parcel rests: lifted by half its own height so it sits on the
        /// target instead of on its middle.</summary>
        static PointF LandAt(Delivery d, Shape shape, float s)
        {
            // Example: an item 40 tall at s = 1, full style, with Lift 0 rests with its centre 20
            // above the target.
            float h = Look.ShapeSize(shape).Height * s * Small(d);
            return new PointF(d.Target.X, d.Target.Y - d.Lift * s - h / 2f);
        }

        /// <summary>The lowest line anything drawn for a delivery may reach.</summary>
        static float Floor(Delivery d, float s) { return d.Target.Y - d.Lift * s - 1f; }

        /// <summary>Where a rotated rectangle reaches below its own centre.</summary>
        public static float Below(Sprite sp, float angle, float scale)
        {
            double a = Math.Abs(Math.Cos(angle)), b = Math.Abs(Math.Sin(angle));
            return (float)(Math.Abs(scale) * (sp.Width / 2.0 * b + sp.Height / 2.0 * a));
        }

        static float Above(float y, Sprite sp, float angle, float scale, float floor)
        {
            // Raises y just enough that the rotated sprite's lower reach stays on or above the
            // floor.
            return Math.Min(y, floor - Below(sp, angle, scale));
        }

        void DeliveryFrame(Courier c, Delivery d, double now)
        {
            var st = StateOf(d);
            // Scale is floored at 0.25 so tiny or zero scales still draw something.
            float s = Math.Max(0.25f, d.Scale);
            var shape = ShapeOf(d);

            if (d.Phase == DeliveryPhase.Aiming || d.Phase == DeliveryPhase.Flying)
            {
                FlightFrame(d, st, shape, s, now);
                return;
            }
            if (d.Phase != DeliveryPhase.Show) return;

            double u = now - d.Landed;
            if (d.Style == DeliveryStyle.Express) { ExpressFrame(c, d, st, s, u); return; }

            // The fade starts at Duration − OutTime − 0.1 and lasts OutTime. With Duration 2 it
            // runs from 1.7 to 1.9 s, and nothing is drawn once vis ≤ 0.03.
            float vis = (float)(1.0 - Ease.Clamp01((u - (d.Duration - OutTime - 0.1)) / OutTime));
            if (vis <= 0.03f) return;

            var land = LandAt(d, shape, s);
            var size = Look.ShapeSize(shape);
            float w = size.Width * s * Small(d), h = size.Height * s * Small(d);
            bool full = d.Style == DeliveryStyle.Full;

            // Landing: impact squash for 0.05 s, then spring back over 0.15.
            float sx = 1f, sy = 1f;
            if (u < 0.05)           { sx = 1.25f; sy = 0.75f; }
            else if (u < 0.2)       { float k = (float)Ease.OutBack((u - 0.05) / 0.15); sx = 1.25f - 0.25f * k; sy = 0.75f + 0.25f * k; }

            // Only full, non-registered parcels burst open. A registered one only puffs, and
            // compact envelopes do nothing on open.
            bool seal = full && shape != Shape.Registered;
            bool open = seal && u >= OpenAt;
            var sp = ParcelSprite(shape, d.Kind, d.Shot, d.Cut, open, s * Small(d));

            // Keep the squashed and fading sprite resting on `land`.
            var p = Placed.Of(vis < 0.6f ? sp.Dim : sp, land.X, land.Y + h / 2f * (1 - sy) + h / 2f * (1 - vis), 0, 1f);
            p.Sx = sx * vis;
            p.Sy = sy * vis;
            under.Add(p);

            // One-shot landing events.
            if (u >= OpenAt && !st.Opened)
            {
                st.Opened = true;
                if (seal) Burst(d, shape, land, w, h, s);
                else if (shape == Shape.Registered)
                    for (int i = 0; i < 5; i++) World.Add(Puff(land.X + (float)(rnd.NextDouble() - 0.5) * w, land.Y + (float)(rnd.NextDouble() - 0.3) * h, 3 * s, 10 * s, 0.35, 160));
            }
            // Only box-like shapes have flaps.
            if (seal && (shape == Shape.Box || shape == Shape.BigBox || shape == Shape.Crate)) Flaps(st, shape, land, s, u);

            double kt = u - StampAt(d);
            var stamp = d.Gold ? art.Stamp("오늘 " + d.Milestone + "건!", true, s) : art.Stamp(d.StampText, false, s * (full ? 1f : 0.75f));
            float floor = Floor(d, s);
            var mon = c.MonitorAt(d.Target);
            // The stamp starts over the right quarter of the parcel, then is lifted off the floor
            // and fitted to the monitor before any slam scale is applied.
            var sc = new PointF(d.Target.X + w * 0.25f, land.Y - h / 2f + (full ? 6 : 0) * s - stamp.Height * (full ? 0.42f : 0.5f));
            sc.Y = Above(sc.Y, stamp, StampTilt, 1, floor);
            int side;
            float shrink = FitStamp(ref sc, stamp, land, w, s, mon, floor, out side);
            if (kt >= 0)
            {
                // Slam scale: 2.6 at kt = 0, falling to 1.0 where the ease reaches 1 over
                // SlamTime. Compact cards go from 1.8 to 1.0 over 0.1 s.
                float ss = (float)(full ? 2.6 + -1.6 * Ease.OutBack(kt / SlamTime) : 1.8 + -0.8 * Ease.OutBack(kt / 0.1));
                float y = Above(sc.Y, stamp, StampTilt, ss * vis * shrink, floor);
                over.Add(Placed.Of(vis < 0.6f ? stamp.Dim : stamp, sc.X, y, StampTilt, ss * vis * shrink));
                // Impact fires once, when the slam ends. Skip uses the same threshold after StampAt
                // for the same flag while hidden.
                if (kt >= (full ? SlamTime : 0.1) && !st.Hit) { st.Hit = true; Impact(d, sc, stamp, s, full); }
            }

            if (full && u >= LabelAt && d.Today > 0)
            {
                var lab = art.Label("오늘 " + d.Today + "번째", false, s);
                float pop = (float)Ease.OutBack((u - LabelAt) / 0.12);
                // While pop is still below 1 it is placed as if at full size, so it lands where it
                // will finally sit.
                var lp = PlaceLabel(lab, Math.Max(1, pop) * vis, d.Target.X, w, land.Y + h * 0.1f, s, side, mon, floor);
                over.Add(Placed.Of(vis < 0.6f ? lab.Dim : lab, lp.X, lp.Y, 0, pop * vis));
            }

            Banner(d, st, sc, stamp.Height / 2f * shrink, Across(stamp, StampTilt, shrink), s, u, vis, mon, floor);
        }

        /// <summary>The rank-up line: pops in above the stamp, with confetti, a short freeze and
        /// a shake the first time it appears.</summary>
        void Banner(Delivery d, ShowState st, PointF sc, float stampUp, float stampHalfW, float s, double u, float fade, RectangleF mon, float floor)
        {
            // A RankUp outside the name table shows no banner at all.
            if (d.RankUp < 0 || d.RankUp >= Stats.RankNames.Length || u < BannerAt) return;
            var banner = art.Banner("승진! " + Stats.RankNames[d.RankUp], s);
            float pop = (float)Ease.OutBack((u - BannerAt) / 0.15);
            var at = PlaceBanner(banner, Math.Max(1, pop) * fade, sc, stampUp, stampHalfW, s, mon, floor);
            over.Add(Placed.Of(fade < 0.6f ? banner.Dim : banner, at.X, at.Y, 0, pop * fade));
            // Confetti, freeze and shake happen once per show; Skip sets this flag while hidden.
            if (!st.Bannered)
            {
                st.Bannered = true;
                Confetti(at.X, at.Y, banner.Width, s);
                World.Freeze(0.08);
                World.Shake(6 * s, 0.35);
            }
        }

        void FlightFrame(Delivery d, ShowState st, Shape shape, float s, double now)
        {
            // Express deliveries draw no flight or pending parcel at all.
            if (d.Style == DeliveryStyle.Express) return;      // nothing travels by itself
            // The cut look is shown only for full deliveries in flight.
            var sp = ParcelSprite(shape, d.Kind, d.Shot, d.Cut && d.Style == DeliveryStyle.Full, false, s * Small(d));

            if (d.Phase == DeliveryPhase.Aiming) { under.Add(Placed.Of(sp, d.Pos.X, d.Pos.Y, 0, 1f)); return; }

            double since = now - d.AimedAt;
            double landAt = d.AimedAt + d.FlightTime;
            // f is the fraction of the flight done, from Started to AimedAt + FlightTime. An empty
            // or negative window counts as already landed (f = 1).
            double f = landAt - d.Started <= 0 ? 1 : Ease.Clamp01((now - d.Started) / (landAt - d.Started));
            var land = LandAt(d, shape, s);
            // Moving y from Pos.Y by f times the lift-and-half-height offset makes the parcel
            // arrive at its resting height rather than on the target line.
            float x = d.Pos.X, y = d.Pos.Y + (float)f * (land.Y - d.Target.Y);
            double vx = d.V0.X, vy = d.V0.Y + d.G * since;
            // Adding 120·s to |vx| flattens the nose-down angle. The angle is then capped to
            // ±0.314 rad and mirrored by the direction of travel.
            double angle = Math.Atan2(vy, Math.Abs(vx) + 120 * s) * (vx >= 0 ? 1 : -1);
            angle = Math.Max(-0.314, Math.Min(0.314, angle));
            if (d.LongDistance) angle += f * Math.PI * 2;              // long throws roll over once
            under.Add(Placed.Of(sp, x, y, (float)angle, 1f));

            // Trail: one smoke puff per 0.045s of flight time, whatever the frame rate.
            if (now - st.LastTrail >= 0.045)
            {
                st.LastTrail = now;
                var trail = Puff(x, y + Look.ShapeSize(shape).Height * s * Small(d) * 0.3f, 2 * s, 5 * s, 0.14, 200);
                trail.Opacity = 0.7;
                World.Add(trail);
            }
        }

        void ExpressFrame(Courier c, Delivery d, ShowState st, float s, double u)
        {
            // Only the reward remains: stamp, and banner if any.
            float vis = (float)(1.0 - Ease.Clamp01((u - (d.Duration - 0.15)) / 0.15));
            if (vis <= 0.03f) return;

            var stamp = d.Gold ? art.Stamp("오늘 " + d.Milestone + "건!", true, s * 0.6f) : art.Stamp(d.StampText, false, s * 0.6f);
            var sc = new PointF(d.Target.X + 30 * s, d.Target.Y - 20 * s);
            float pop = (float)Ease.OutBack(u / 0.1);
            float k = Math.Max(1, pop);
            var floor = Floor(d, s);
            var mon = c.MonitorAt(d.Target);
            // The stamp is fitted with its largest size so far, max(1, pop), so the overshoot is
            // kept on screen.
            sc = Inside(sc, Across(stamp, StampTilt, k), Below(stamp, StampTilt, k), mon, floor);
            over.Add(Placed.Of(vis < 0.6f ? stamp.Dim : stamp, sc.X, sc.Y, StampTilt, pop * vis));
            // Ink fires once, 0.1 s in, when the pop-in ends.
            if (u >= 0.1 && !st.Hit) { st.Hit = true; Ink(sc, stamp, s, 3); }

            Banner(d, st, sc, stamp.Height / 2f, Across(stamp, StampTilt, 1), s, u, vis, mon, floor);
        }

        /// <summary>The flaps hinge open, then come off as pieces in the flap colour.</summary>
        void Flaps(ShowState st, Shape shape, PointF land, float s, double u)
        {
            if (u < OpenAt || st.FlapsOff) return;
            ParcelArt.Flaps(shape, ArtCache.Snap(s), out var l, out var lo, out var r, out var ro);
            // The flaps open over 0.12 s to 2 rad. Since 0.07 + 0.12 = 0.19 = FlapsOffAt, they are
            // fully open exactly when they come off.
            double t = Ease.OutCubic((u - OpenAt) / 0.12);
            float ang = (float)(2 * t);
            var fill = ParcelArt.FlapColor(shape);
            if (u < FlapsOffAt) { under.Add(Poly(l, fill, land.X + lo.X, land.Y + lo.Y, -ang)); under.Add(Poly(r, fill, land.X + ro.X, land.Y + ro.Y, ang)); return; }
            // From here the hinged flaps are replaced by free chunks, once per show.
            st.FlapsOff = true;
            for (int side = -1; side <= 1; side += 2)
            {
                World.Add(new Particle
                {
                    Kind = PKind.Chunk, Poly = side < 0 ? l : r,
                    X = land.X + (side < 0 ? lo : ro).X, Y = land.Y + (side < 0 ? lo : ro).Y,
                    Angle = side * 2, Spin = side * (5 + rnd.NextDouble() * 4),
                    Vx = side * (90 + rnd.NextDouble() * 80) * s, Vy = -(180 + rnd.NextDouble() * 120) * s,
                    Gravity = 1500 * s, Life = 0.55, Color = fill, Size = PolyReach(side < 0 ? l : r),
                });
            }
        }

        static double PolyReach(PointF[] pts)
        {
            // Never below 1, so a degenerate polygon still has a nonzero size.
            double m = 1;
            foreach (var q in pts) m = Math.Max(m, Math.Sqrt(q.X * q.X + q.Y * q.Y));
            return m;
        }

        static Placed Poly(PointF[] pts, Color fill, float x, float y, float angle) { return new Placed { Poly = pts, Fill = fill, X = x, Y = y, Angle = angle, Sx = 1, Sy = 1 }; }

        void Burst(Delivery d, Shape shape, PointF land, float w, float h, float s)
        {
            int n = shape == Shape.Crate ? 22 : shape == Shape.BigBox ? 16 : shape == Shape.Envelope ? 8 : 12;
            var bits = art.Bit(d.Kind == ParcelKind.Image ? BitKind.Frame
                             : d.Kind == ParcelKind.Files ? BitKind.Folder
                             : d.Kind == ParcelKind.Mystery ? BitKind.Peanut : BitKind.Slip, s);
            var peanut = art.Bit(BitKind.Peanut, s);
            bool env = shape == Shape.Envelope, crate = shape == Shape.Crate;
            // A crate that went into Explorer pours with the same count and bit sprite instead of
            // scattering.
            if (crate && d.IntoExplorer) { Pour(bits, land, w, h, s, n); return; }
            for (int i = 0; i < n; i++)
            {
                // About 30% of the bits are packing peanuts, except in envelopes. Envelope bits
                // fall slower and drift with drag.
                var q = Bit(rnd.NextDouble() < 0.3 && !env ? peanut : bits, land.X + (float)(rnd.NextDouble() - 0.5) * w * 0.6f, land.Y - h * 0.4f);
                double side = rnd.NextDouble() * 2 - 1;
                q.Vx = side * (crate ? 320 : 220) * s;
                q.Vy = -(crate ? 180 + rnd.NextDouble() * 220 : 360 + rnd.NextDouble() * 360) * s;
                q.Gravity = (env ? 700 : 1500) * s;
                q.Drag = env ? 1.6 : 0;
                q.Life = 0.5 + rnd.NextDouble() * 0.3;
                World.Add(q);
            }
        }

        /// <summary>When the crate went into Explorer, its contents pour down instead of
        /// scattering.</summary>
        void Pour(Sprite folder, PointF land, float w, float h, float s, int n)
        {
            for (int i = 0; i < n; i++)
            {
                double side = rnd.NextDouble() * 2 - 1;
                var q = Bit(folder, land.X + (float)side * w * 0.35f, land.Y + h * 0.2f);
                q.Spin *= 0.5;
                q.Vx = side * (50 + rnd.NextDouble() * 110) * s;
                q.Vy = (20 + rnd.NextDouble() * 140) * s;
                q.Gravity = 1300 * s;
                // Lives are staggered by 0.008 per bit, so with 22 bits the last one lives up to
                // 0.176 s longer.
                q.Life = 0.45 + rnd.NextDouble() * 0.3 + i * 0.008;
                World.Add(q);
            }
        }
        void Impact(Delivery d, PointF sc, Sprite stamp, float s, bool full)
        {
            // Only full deliveries freeze and shake. The shake is stronger for files or
            // long-distance parcels.
            if (full)
            {
                World.Freeze(0.06);
                World.Shake((d.Kind == ParcelKind.Files || d.LongDistance ? 5 : 3) * s, 0.25);
            }
            Ink(sc, stamp, s, full ? 8 : 4);
            if (d.Gold)
            {
                var star = art.Bit(BitKind.Star, s);
                for (int i = 0; i < 8; i++)
                {
                    var a = i * Math.PI / 4 + rnd.NextDouble() * 0.3;
                    var q = Bit(star, sc.X, sc.Y);
                    q.Vx = Math.Cos(a) * (180 + rnd.NextDouble() * 80) * s;
                    q.Vy = Math.Sin(a) * (140 + rnd.NextDouble() * 60) * s;
                    q.Drag = 3;
                    q.Life = 0.6;
                    World.Add(q);
                }
            }
        }

        void Ink(PointF sc, Sprite stamp, float s, int n)
        {
            for (int i = 0; i < n; i++)
            {
                var a = rnd.NextDouble() * Math.PI * 2;
                // Dots start on an ellipse just outside the stamp and fly outward, slowed by
                // strong drag.
                var q = new Particle { Kind = PKind.Dot, X = sc.X + Math.Cos(a) * stamp.Width * 0.55, Y = sc.Y + Math.Sin(a) * stamp.Height * 0.6, Vx = Math.Cos(a) * 60 * s, Vy = Math.Sin(a) * 60 * s, Drag = 8, Color = Color.FromArgb(220, 211, 47, 47), Life = 0.5 };
                q.Size = q.Size2 = (1 + rnd.NextDouble() * 1.4) * s;
                World.Add(q);
            }
        }

        /// <summary>Party colours for the confetti.</summary>
        static readonly Color[] ConfettiColors = new[]
        {
            Color.FromArgb(255, 0xef, 0x53, 0x50), Color.FromArgb(255, 0xff, 0xca, 0x28),
            Color.FromArgb(255, 0x66, 0xbb, 0x6a), Color.FromArgb(255, 0x42, 0xa5, 0xf5),
            Color.FromArgb(255, 0xab, 0x47, 0xbc), Color.FromArgb(255, 0xf7, 0xee, 0xd6),
        };

        void Confetti(float x, float y, float width, float s)
        {
            for (int i = 0; i < 40; i++)
            {
                var q = new Particle { Kind = PKind.Chunk };
                // A little paper panel.
                float pw = (3 + (float)rnd.NextDouble() * 2) * s, pl = (6 + (float)rnd.NextDouble() * 4) * s;
                q.Poly = new[] { new PointF(-pw / 2, -pl / 2), new PointF(pw / 2, -pl / 2),
                                 new PointF(pw / 2, pl / 2), new PointF(-pw / 2, pl / 2) };
                q.Size = pl;                        // cleanup cutoff
                q.NoEdge = true;
                // Colours cycle by index, so each of the six appears at least six times among the
                // 40.
                q.Color = ConfettiColors[i % ConfettiColors.Length];
                q.X = x + (rnd.NextDouble() - 0.5) * width;
                q.Y = y;
                q.Vx = (rnd.NextDouble() - 0.5) * 360 * s;
                q.Vy = -(220 + rnd.NextDouble() * 300) * s;
                q.Gravity = 900 * s;
                q.Drag = 1.2;
                q.Spin = (rnd.NextDouble() - 0.5) * 18;
                q.Life = 0.9 + rnd.NextDouble() * 0.3;
                World.Add(q);
            }
        }

        // ---------------- skits ----------------

        /// <summary>Every figure on a stage, sprite and particle, behind or over the trolley.
        /// Several skits can be on screen at once, so this walks the list.</summary>
        void SkitFrames(Courier c, double now)
        {
            foreach (var k in c.Skits)
            {
                // Aiming skits are neither drawn nor timed; SkipSkits does the same.
                if (k.Aiming) continue;
                var rel = k.Rel(now);
                double prev;
                // On the first sighting prev equals rel, so Passed is false and no landing dust
                // fires for events already behind.
                if (!skitSeen.TryGetValue(k.Tag, out prev)) prev = rel;
                // Updated before the pop check, so frames that are too faded to draw still advance
                // the time.
                skitSeen[k.Tag] = rel;
                var st = new Stage { Origin = k.Place.Origin, Scale = ArtCache.Snap(k.Scale), Pop = SkitTimes.Pop(k, rel), Mirror = k.Place.Mirror };
                if (st.Pop <= 0.03f) continue;                   // gone or not yet in
                switch (k.Kind)
                {
                    case SkitKind.Sort: SortFrame(k, st, rel, prev); break;
                    case SkitKind.Truck: TruckFrame(k, st, rel, prev); break;
                    default: ThrowFrame(k, st, rel, prev); break;
                }
            }
        }

        /// <summary>Keep the last-seen times current while nothing is drawn, so the first frame
        /// that IS drawn does not play events the trolley never saw.</summary>
        void SkipSkits(Courier c, double now)
        {
            foreach (var k in c.Skits) if (!k.Aiming) skitSeen[k.Tag] = k.Rel(now);
        }

        void PruneSkits(Courier c)
        {
            if (skitSeen.Count == 0) return;
            List<int> gone = null;
            foreach (var id in skitSeen.Keys)
                if (c.SkitByTag(id) == null) { if (gone == null) gone = new List<int>(); gone.Add(id); }
            if (gone != null) foreach (var id in gone) skitSeen.Remove(id);
        }

        /// <summary>The pop-in every skit shares.</summary>
        public static float Pop(double rel, double end) { return SkitTimes.Pop(rel, end); }

        public static CrewPose Waving(double rel)
        {
            return (int)Math.Floor(rel / 0.12) % 2 == 0 ? CrewPose.Wave : CrewPose.WaveB;
        }

        struct Stage
        {
            public PointF Origin;
            public float Scale;
            public float Pop;
            public bool Mirror;
            /// <summary>
            /// Local coordinates are mirrored in x and scaled by both stage scale and pop, so a
            /// popping stage grows out of its origin.
            /// </summary>
            public float X(float lx) { return Origin.X + (Mirror ? -lx : lx) * Scale * Pop; }
            public float Y(float ly) { return Origin.Y + ly * Scale * Pop; }
        }

        sealed class ShowState
        {
            public bool Opened;
            public bool FlapsOff;
            public bool Hit;
            public bool Bannered;
            public bool Seen;
            public double LastTrail = double.NegativeInfinity;
        }

        void Put(Sprite sp, Stage st, float lx, float ly, float angle, float sx, float sy)
        {
            Put(sp, st, lx, ly, angle, sx, sy, false);
        }

        void Put(Sprite sp, Stage st, float lx, float ly, float angle, float sx, float sy, bool top)
        {
            // The dim sprite is used below pop 0.6, and angles flip with the mirror.
            var p = Placed.Of(st.Pop < 0.6f ? sp.Dim : sp, st.X(lx), st.Y(ly), st.Mirror ? -angle : angle, st.Pop);
            p.Sx = sx * st.Pop;
            p.Sy = sy * st.Pop;
            (top ? over : under).Add(p);
        }

        /// <summary>One figure: feet on the ground, mirrored with its stage.</summary>
        void Crew(Stage st, CrewPose pose, bool faceLeft, float lx, float ly, float sx, float sy)
        {
            // The facing is flipped when the stage is mirrored.
            Put(art.Crew(pose, faceLeft != st.Mirror, st.Scale), st, lx, ly, 0, sx, sy);
        }

        void Dust(Stage st, float lx, float ly, int n, float size)
        {
            for (int i = 0; i < n; i++)
            {
                // Puffs are spread from t = −1 to 1. A single puff sits at 0, which also avoids
                // dividing by n − 1 = 0.
                float t = n == 1 ? 0 : i * 2f / (n - 1) - 1;
                var q = Puff(st.X(lx + t * size * 1.4f), st.Y(ly - 1), 1.5f * st.Scale, size * st.Scale, 0.32 + rnd.NextDouble() * 0.1, 175);
                q.Vx = (st.Mirror ? -t : t) * 40f * st.Scale;
                q.Vy = -(10 + rnd.NextDouble() * 18f) * st.Scale;
                q.Drag = 3;
                World.Add(q);
            }
        }

        /// <summary>Dust on both sides of something that just landed, kept clear of it.</summary>
        void DustBeside(Stage st, float lx, float half, float size)
        {
            for (int i = 0; i < 4; i++)
            {
                float side = i % 2 == 0 ? -1 : 1;
                // The inner pair starts 1.1 sizes past the half-width and the outer pair 2.6, so
                // the dust clears the landed box.
                float x = half + size * (i < 2 ? 1.1f : 2.6f);
                var q = Puff(st.X(lx + side * x), st.Y(-size * 0.7f), 1.2f * st.Scale, size * (i < 2 ? 1f : 0.8f) * st.Scale, 0.34 + rnd.NextDouble() * 0.08, 175);
                q.Vx = (st.Mirror ? -side : side) * (30 + 12 * (i / 2)) * st.Scale;
                q.Vy = -(4 + rnd.NextDouble() * 6) * st.Scale;
                q.Drag = 3;
                World.Add(q);
            }
        }

        /// <summary>
        /// Half-open window (prev, rel]. An event at time `at` fires on exactly one frame while
        /// time moves forward, and never when prev equals rel.
        /// </summary>
        static bool Passed(double prev, double rel, double at) { return prev < at && at <= rel; }

        // ---------------- Sort rendering ----------------

        public static Shape SortShape(int i) { return i % 3 == 1 ? Shape.Envelope : Shape.Box; }

        static Sticker SortSticker(int i)
        {
            if (i % 3 == 0) return Sticker.Lines;
            if (i % 3 == 2) return Sticker.Mountain;
            return Sticker.None;
        }

        /// <summary>
        /// Items cycle by index mod 3: 0 is a box with lines for bin 0, 1 is an envelope for bin 2,
        /// and 2 is a box with a mountain for bin 1.
        /// </summary>
        public static int SortBin(int i) { return i % 3 == 0 ? 0 : i % 3 == 1 ? 2 : 1; }

        void SortFrame(Skit k, Stage st, double rel, double prev)
        {
            float s = st.Scale;
            float ps = s * SortParcel;
            int n = k.Items.Count;
            // Over the 0.62 s on the belt a parcel moves 95.16129 × 0.62 ≈ 59, from −50 to 9,
            // which is SortCatchX where the grab starts.
            float speed = 95.16129f;
            Put(art.Belt((int)Math.Floor(rel * speed / 3), s), st, 0, 0, 0, 1, 1);

            var have = new int[3];
            for (int i = 0; i < n; i++)
                if (SkitTimes.Landing(SkitKind.Sort, k.Items[i]) <= rel) have[SortBin(i)]++;

            var seen = new int[3];
            var flying = new List<int>();
            for (int i = 0; i < n; i++)
            {
                double age = rel - k.Items[i];
                if (age < 0 || age >= 0.62)
                {
                    if (age >= 0.62 && rel < SkitTimes.Landing(SkitKind.Sort, k.Items[i])) flying.Add(i);
                    continue;
                }
                var sh = SortShape(i);
                float floorY = Look.ShapeSize(sh).Height * 0.5f;
                float x = -50 + speed * (float)age;
                float pop = (float)Math.Min(1, Ease.OutBack(age / 0.1));
                SortParcelAt(i, st, ps, x, TruckArt.BeltTop - floorY / 2 * pop, 0, pop, pop);
            }
            for (int b = 0; b < 3; b++) Put(art.Bin(b, false, s), st, TruckArt.BinX[b], 0, 0, 1, 1);
            for (int i = 0; i < n; i++)
            {
                double land = SkitTimes.Landing(SkitKind.Sort, k.Items[i]);
                if (land > rel) continue;
                int b = SortBin(i);
                int idx = seen[b]++;
                // Only the newest three per bin are drawn. With 5 landed, slots 0 and 1 are
                // skipped and 2–4 are drawn.
                if (have[b] - idx > 3) continue;
                var sh = SortShape(i);
                float floorY = Look.ShapeSize(sh).Height * 0.5f;
                // The bin bounce lasts 0.12 s: a crush for the first 35%, then a 3-pixel sine hop.
                double u = (rel - land) / 0.12;
                bool crush = u < 0.35;
                float y = u < 1 && !crush ? (float)(3 * Math.Sin(Math.PI * ((u - 0.35) / 0.65))) : 0;
                float sy = crush ? 1.15f : 1, sx = crush ? 0.86f : 1;
                float x = TruckArt.BinX[b] + (idx % 2 == 0 ? -2.5f : 2.5f);
                float floor = BinRest(idx) - y + floorY / 2 * (1 - sx);
                SortParcelAt(i, st, ps, x, floor, 0, sy, sx);
                if (Passed(prev, rel, land)) Dust(st, TruckArt.BinX[b], -15, 2, 3.5f);
            }

            // Draw order gives depth: back of the bins, landed parcels, falling parcels (v >
            // 0.75), the bin fronts, then rising parcels and the crew, so falling parcels drop
            // inside the bins.
            foreach (int i in flying) FlyingParcel(k, st, ps, i, rel, true);
            for (int b = 0; b < 3; b++) Put(art.Bin(b, true, s), st, TruckArt.BinX[b], 0, 0, 1, 1);
            foreach (int i in flying) FlyingParcel(k, st, ps, i, rel, false);
            bool turned;
            var pose = SortPose(k, rel, out turned);
            Crew(st, pose, !turned, SortCrewX, 0, 1, 1);
        }

        void FlyingParcel(Skit k, Stage st, float ps, int i, double rel, bool dropping)
        {
            PointF c; float a; double v;
            if (!SortFlight(k, i, rel, out c, out a, out v)) return;
            // During the catch v is −1, so the caught parcel is drawn in the non-dropping pass.
            if (v > 0.75 != dropping) return;
            SortParcelAt(i, st, ps, c.X, c.Y, a, 1, 1);
        }

        /// <summary>A parcel taken from the belt to the hands, then tossed into its bin.
        /// Returns false while the parcel is not in the air.</summary>
        public static bool SortFlight(Skit k, int i, double rel, out PointF c, out float angle, out double v)
        {
            c = PointF.Empty; angle = 0; v = -1;
            // a is time since the grab, which starts when the belt ride of 0.62 s ends.
            double a = rel - k.Items[i] - 0.62;
            if (a < 0 || rel >= SkitTimes.Landing(SkitKind.Sort, k.Items[i])) return false;
            float item = Look.ShapeSize(SortShape(i)).Height * 0.5f;
            if (a < 0.06)
            {
                double t = a / 0.06;
                float beltY = TruckArt.BeltTop - item / 2;
                // The catch lasts 0.06 s: x accelerates as t³ while y eases out, so the parcel
                // lifts before it slides to the hands.
                c = new PointF(SortCatchX + (SortHands.X - SortCatchX) * (float)(t * t * t), beltY + (SortHands.Y - beltY) * (float)Ease.OutCubic(t));
                return true;
            }
            // The toss covers v from 0 to 1 over 0.26 s.
            v = (a - 0.06) / 0.26;
            int b = SortBin(i), n = 0;
            // The slot is the number of earlier items in the same bin, matching the seen[b]
            // numbering in SortFrame, so the toss ends where the landed parcel is drawn.
            for (int j = 0; j < i; j++) if (SortBin(j) == b) n++;
            var to = new PointF(TruckArt.BinX[b] + (n % 2 == 0 ? -2.5f : 2.5f), BinRest(n));
            c = SortToss(SortHands, to, v, out angle);
            return true;
        }

        /// <summary>Horizontal arrives before vertical, so the parcel is already over its row by
        /// the time it stops rising: horizontal smoothstep, vertical up to a height of 58 and
        /// then down.</summary>
        public static PointF SortToss(PointF from, PointF to, double v, out float angle)
        {
            const double m = 58;
            // x moves between v = 0.26 and 0.6 with a smoothstep. y climbs to −58 by v = 0.4, then
            // falls on a square curve to the bin at v = 1.
            double u = Ease.Clamp01((v - 0.26) / 0.34);
            float x = from.X + (to.X - from.X) * (float)(u * u * (3 - 2 * u));
            float y;
            if (v < 0.40) { double w = v / 0.40; y = from.Y + (float)(-m - from.Y) * (float)(1 - (1 - w) * (1 - w)); }
            else { double w = Ease.Clamp01((v - 0.40) / 0.60); y = (float)(-m + (to.Y - -m) * w * w); }
            // The tilt peaks at 0.4 rad halfway across.
            angle = (float)(0.4 * Math.Sin(Math.PI * u));
            return new PointF(x, y);
        }
        /// <summary>Resting height inside a bin: a shallow step per parcel already inside it.</summary>
        static float BinRest(int index) { return -12 - Math.Min(index, 2) * 3; }

        void SortParcelAt(int i, Stage st, float ps, float x, float y, float angle, float sx, float sy)
        {
            var sh = SortShape(i);
            Put(art.Parcel(sh, SortSticker(i), false, false, ps), st, x, y, angle, sx, sy);

            // A small dot in the bin's colour at the parcel's bottom corner, moving with it.
            var size = Look.ShapeSize(sh); float k = 2.6f * st.Scale * st.Pop * Math.Min(sx, sy);
            float sag = -size.Width * 0.5f * 0.3f * sx, along = size.Height * 0.5f * 0.08f * sy;
            float ca = (float)Math.Cos(angle), sa = (float)Math.Sin(angle);
            under.Add(new Placed { Poly = new[] { new PointF(-k, -k), new PointF(k, -k), new PointF(k, k), new PointF(-k, k) },
                Fill = TruckArt.BinColours[SortBin(i)],
                X = st.X(x + sag * ca - along * sa), Y = st.Y(y + sag * sa + along * ca), Angle = st.Mirror ? -angle : angle, Sx = 1, Sy = 1 });
        }

        public static CrewPose SortPose(Skit k, double rel, out bool turned)
        {
            int n = k.Items.Count;
            turned = false;
            for (int i = 0; i < n; i++)
            {
                // The first item whose window holds rel decides the pose. Reaching starts 0.1 s
                // before the grab, and the turned toss lasts 0.16 s.
                double grab = k.Items[i] + 0.62, toss = grab + 0.06;
                if (rel >= grab - 0.1 && rel < toss) return CrewPose.Reach;
                if (rel >= toss && rel < toss + 0.16) { turned = true; return CrewPose.Toss; }
            }
            // The crew waves only once 0.05 s have passed since the last item's landing.
            if (n > 0 && rel > SkitTimes.Landing(SkitKind.Sort, k.Items[n - 1]) + 0.05) return Waving(rel);
            return CrewPose.Stand;
        }

        // ---------------- Truck rendering ----------------

        void TruckFrame(Skit k, Stage st, double rel, double prev)
        {
            Put(art.Truck(st.Scale), st, 0, 0, 0, 1, 1);
            PointF feet; CrewPose pose; bool faceLeft; float sx, sy;
            TruckCrew(k, rel, out feet, out pose, out faceLeft, out sx, out sy);
            Crew(st, pose, faceLeft, feet.X, feet.Y, sx, sy);
            foreach (var m in k.Moves)
            {
                // The dust times match TruckCrew: the descent lands at 0.42 and the hop at 0.28.
                if (m.Kind == TruckMoveKind.Descend && Passed(prev, rel, m.At + 0.42))
                    Dust(st, TruckArt.Ground.X, 0, 4, 5);
                if (m.Kind == TruckMoveKind.Hop && Passed(prev, rel, m.At + 0.28))
                    Dust(st, m.FromInside ? TruckArt.Inside.X : TruckArt.Ground.X, m.FromInside ? TruckArt.Inside.Y : 0, 2, 3);
            }
        }

        /// <summary>Where the truck crew stands and how, including the wave after a climb or hop
        /// and the crouch around the descent.</summary>
        public static void TruckCrew(Skit k, double rel, out PointF feet, out CrewPose pose, out bool faceLeft, out float sx, out float sy)
        {
            sx = sy = 1;
            int i = k.MoveAt(rel);
            if (i < 0)
            {
                bool inside = k.InsideAt(rel);
                feet = inside ? TruckArt.Inside : TruckArt.Ground;
                faceLeft = !inside;                       // faces away from the truck
                pose = CrewPose.Stand;
                double since = double.MaxValue;
                // The last move in list order that has ended sets since; double.MaxValue means
                // none has ended.
                foreach (var q in k.Moves) if (q.EndsAt <= rel) since = rel - q.EndsAt;
                // After arriving inside, the crew waves from 0.08 to 0.7 s after the move ends.
                if (inside && since >= 0.08 && since < SkitTimes.Wave) pose = Waving(rel);
                return;
            }
            var m = k.Moves[i];
            double u = rel - m.At;
            var g = TruckArt.Ground; var ib = TruckArt.Inside;
            var climbA = new PointF(17, -7); var climbB = new PointF(12, -17);
            switch (m.Kind)
            {
                case TruckMoveKind.Climb:
                    faceLeft = true;                     // looking at the ladder
                    if (u < 0.10) { feet = g; pose = CrewPose.Stand; }
                    else if (u < 0.30) { feet = Motion.Lerp(g, climbA, Ease.OutCubic((u - 0.10) / 0.20)); pose = CrewPose.ClimbA; }
                    else if (u < 0.50) { feet = Motion.Lerp(climbA, climbB, Ease.OutCubic((u - 0.30) / 0.20)); pose = CrewPose.ClimbB; }
                    else if (u < 0.62) { feet = Motion.Lerp(climbB, ib, Ease.OutCubic((u - 0.50) / 0.12)); pose = CrewPose.Crouch; }
                    else { feet = ib; pose = CrewPose.Stand; faceLeft = false; }
                    break;
                case TruckMoveKind.Descend:
                    faceLeft = false;
                    if (u < 0.12) { feet = ib; pose = CrewPose.Crouch; }
                    else if (u < 0.42)
                    {
                        double w = (u - 0.12) / 0.30;
                        var lin = Motion.Lerp(ib, g, w);
                        // A parabola with a peak of 36 × 0.25 = 9 at w = 0.5.
                        feet = new PointF(lin.X, (float)(lin.Y - 36.0 * w * (1 - w)));    // jump height
                        // The jump pose switches to a crouch while its head would clip the truck's
                        // roof.
                        pose = UnderRoof(feet, CrewPose.Jump, faceLeft) ? CrewPose.Crouch : CrewPose.Jump;
                    }
                    else { feet = g; pose = u < 0.54 ? CrewPose.Crouch : CrewPose.Stand; if (u < 0.48) { sx = 1.10f; sy = 0.86f; } }
                    break;
                default:                                 // Hop
                    feet = m.FromInside ? ib : g;
                    faceLeft = !m.FromInside;            // always back over the shoulder
                    if (m.FromInside)
                    {
                        if (u < 0.08 || (u >= 0.20 && u < 0.28)) pose = CrewPose.Crouch;
                        else if (u < 0.20) { pose = CrewPose.Stand; sx = 1.05f; sy = 0.98f; }
                        else pose = Waving(rel);
                    }
                    else
                    {
                        if (u < 0.08 || u >= 0.28) pose = CrewPose.Crouch;
                        else
                        {                                                 // a small hop of 7
                            pose = CrewPose.Jump;
                            // The sine peaks at 7 when u = 0.18 and returns to 0 at 0.28.
                            feet = new PointF(feet.X, feet.Y - (float)(7.0 * Math.Sin(Math.PI * (u - 0.08) / 0.20)));
                        }
                    }
                    break;
            }
        }

        /// <summary>Does the drawn head of the crew reach under the truck's roof, mirrored when
        /// the crew faces left?</summary>
        public static bool UnderRoof(PointF feet, CrewPose pose, bool faceLeft)
        {
            var box = CrewArt.HeadBox(pose);
            // The same mirroring the drawing uses, so a leftward crew is judged where it is drawn.
            float l = faceLeft ? feet.X - box.Right : feet.X + box.Left;
            float r = faceLeft ? feet.X - box.Left : feet.X + box.Right;
            // The head counts as under the roof only when it overlaps x from −14 to 47 and reaches
            // above y = −63.5.
            return r > TruckArt.HeaderLeft && l < TruckArt.HeaderRight && feet.Y + CrewArt.Top(pose) < -63.5f;
        }

        void ThrowFrame(Skit k, Stage st, double rel, double prev)
        {
            float bs = st.Scale * ThrowBox;
            var box = art.Parcel(Shape.Box, Sticker.None, false, false, bs);
            for (int i = 0; i < k.Items.Count; i++)
            {
                double age = rel - k.Items[i];
                // Boxes still in the hands are handled before the crew is drawn. Held boxes go to
                // the under pile.
                if (age < 0 || age >= 0.29) continue;
                ThrowBoxAt(k, i, st, box, rel, prev);
            }

            Crew(st, ThrowPose(k, rel), false, 0, 0, 1, 1);

            // Boxes already thrown are drawn over the crew.
            for (int i = 0; i < k.Items.Count; i++)
            {
                double age = rel - k.Items[i];
                if (age < 0.29 || age >= SkitTimes.BoxGone) continue;
                ThrowBoxAt(k, i, st, box, rel, prev);
            }
        }

        /// <summary>One box's journey: it pops up in the hands during wind-up, flies out on a
        /// spinning arc, lands with a squash, bounces and slides a little, then fades out.</summary>
        void ThrowBoxAt(Skit k, int j, Stage st, Sprite box, double rel, double prev)
        {
            var sz = Look.ShapeSize(Shape.Box);
            float bh = sz.Height * ThrowBox;
            double age = rel - k.Items[j];
            // The landing spot cycles on j + k.Pruned rather than j alone.
            float x = 140 + ThrowJitter(j + k.Pruned);
            if (age < 0.24)
            {
                float pop = (float)Math.Min(1, Math.Max(0.1, Ease.OutBack(age / 0.1)));
                Put(box, st, CrewArt.HeldBox.X, CrewArt.HeldBox.Y + bh / 2 * (1 - pop), 0, pop, pop);
                return;
            }
            // q ignores the stage pop for positions, so a box in flight does not slide toward the
            // origin while the stage fades. Its size still follows st.Pop.
            var q = st; q.Pop = 1;
            if (age < SkitTimes.LandT)
            {
                // The flight runs from age 0.24 for 0.48 s, so v reaches 1 at age 0.72.
                double v = (age - 0.24) / 0.48;
                var held = CrewArt.HeldBox;
                var rise = new PointF(held.X + 10, held.Y + 4);
                var at = new PointF(x, -bh / 2);
                var pos = Motion.Lerp(rise, at, v);
                // The arc height is 176·v(1 − v), peaking at 44 when v = 0.5, with one full spin
                // on the way.
                float lift = pos.Y - (float)(176 * v * (1 - v));
                Put(st.Pop < 0.6f ? box.Dim : box, q, pos.X, lift, (float)(Math.PI * 2 * v), st.Pop, st.Pop, true);
                double was = prev - k.Items[j];
                // One puff each time age crosses a 0.05 s boundary, counted only once the previous
                // frame was also in flight.
                if (was >= 0.24
                    && Math.Floor(age / 0.05) != Math.Floor(was / 0.05))
                    World.Add(Puff(q.X(pos.X), q.Y(lift), 1.2f * st.Scale, 2.6f * st.Scale, 0.24, 200));
                return;
            }
            double u = age - SkitTimes.LandT;
            float reach = Look.ShapeSize(Shape.Box).Width * ThrowBox / 2 * 1.25f;
            if (Passed(prev, rel, k.Items[j] + SkitTimes.LandT)) DustBeside(q, x, reach * st.Pop, 4);
            float sx = 1, sy = 1, lx = x; float drop = 0, angle = 0;
            // Landing: squash for 0.05 s, spring back over 0.08 s, then a 7-pixel hop while
            // sliding 6 right with a tilt, and rest 6 right of the landing spot.
            if (u < 0.05) { sx = 1.25f; sy = 0.75f; }
            else if (u < 0.13)
            {
                float h = (float)Ease.OutBack((u - 0.05) / 0.08);
                sx = 1.25f - 0.25f * h; sy = 0.75f + 0.25f * h;
            }
            else if (u < 0.33)
            {
                double tw = (u - 0.13) / 0.2;
                drop = (float)(7 * Math.Sin(Math.PI * tw));
                lx += (float)(6 * tw);
                angle = (float)(0.4 * Math.Sin(Math.PI * tw));
            }
            else lx += 6;
            // The box fades over the last 0.18 s before SkitTimes.BoxGone.
            float fade = (float)(1.0 - Ease.InQuad((age - (SkitTimes.BoxGone - 0.18)) / 0.18)) * st.Pop;
            if (fade <= 0.03f) return;
            Put(fade < 0.6f ? box.Dim : box, q, lx, -bh / 2 * sy * fade - drop, angle, sx * fade, sy * fade, true);
        }

        /// <summary>Every third box lands dead-centre; the rest land off to either side.</summary>
        static float ThrowJitter(int index) { return index % 3 == 0 ? 0 : index % 3 == 1 ? -16 : 14; }

        static CrewPose ThrowPose(Skit k, double rel)
        {
            int n = k.Items.Count;
            // Scans newest first. The first started item decides the pose, and an older item past
            // its release stops the scan.
            for (int i = n - 1; i >= 0; i--)
            {
                double age = rel - k.Items[i];
                if (age < 0) continue;
                if (age < 0.24) return CrewPose.WindUp;
                if (age < 0.4) return CrewPose.Release;
                break;
            }
            if (n > 0 && rel > k.Items[n - 1] + SkitTimes.LandT + 0.05) return Waving(rel);
            return CrewPose.Stand;
        }
    }
}
