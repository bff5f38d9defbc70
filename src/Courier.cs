/*
 * Models the clipboard parcel and the animations that follow it, and the app drives it with events
 * plus periodic calls to Step. A copy makes a parcel that is picked up at the cursor, follows it
 * and parks on the tray. A paste makes a delivery that aims, flies on an arc, lands and shows. A
 * skit key starts or extends a skit that waits for an anchor and then plays. Every event handler
 * except OnDupe and OnTyped calls Step first, so elapsed times are current before anything
 * changes. Results build up in the public Deliveries, Effects, Skits and Sounds lists, and nothing
 * here removes entries from Sounds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace CopyCourier {
  public sealed class Courier {
    /// <summary>
    /// Durations in seconds, compared against differences of the now values passed in. FollowLimit
    /// is measured from the start of pickup, not from when following began.
    /// </summary>
    public const double PickupTime = 0.35;
    public const double FollowLimit = 10.0;
    public const double ParkTime = 0.45;
    public const double AimTimeout = 0.25;
    public const double ExpressWindow = 10.0;
    public const double ReplaceTime = 0.5;
    public const double RecallTime = 0.3;
    public const double HideTime = 5.0;
    /// <summary>
    /// Typing presses, during pickup or following, that send the parcel to the tray.
    /// </summary>
    public const int TypedToPark = 3;
    /// <summary>
    /// Cap on non-express deliveries that are aiming or flying at once.
    /// </summary>
    public const int MaxFlights = 3;
    /// <summary>
    /// A repeat paste becomes express when at least this many pastes already fall inside
    /// ExpressWindow.
    /// </summary>
    public const int ExpressAfter = 3;
    /// <summary>
    /// Shrinks a recall effect that starts from the tray.
    /// </summary>
    public const float ParkedPuff = 0.6f;

    /// <summary>
    /// How long a landed delivery stays shown for each style. RankShow is the minimum whenever a
    /// rank-up is shown.
    /// </summary>
    public const double FullShow = 1.2;
    public const double RankShow = 1.6;
    public const double RepeatShow = 0.8;
    public const double ExpressShow = 0.45;
    /// <summary>
    /// The stamp sounds this long after a Full delivery lands, and the doorbell BellAfterStamp
    /// after that.
    /// </summary>
    public const double FullStampAt = 0.2;
    public const double BellAfterStamp = 0.12;
    /// <summary>
    /// Fixed flight time for long-distance deliveries, used instead of the distance-based time.
    /// </summary>
    public const double LongFlight = 0.7;

    readonly Stats stats;
    readonly ICourierWorld world;
    int nextId;
    int nextDelivery;
    /// <summary>
    /// Counts downward, so skit tags are negative and the first one is -1. A probeTag of 0
    /// therefore means no skit.
    /// </summary>
    int nextSkitTag;
    /// <summary>
    /// Times of recent pastes, pruned to ExpressWindow on each paste to decide express style.
    /// </summary>
    readonly List<double> starts = new List<double>();

    public Parcel Parcel;
    public Carry Carry;
    public double HiddenUntil;
    public int Copies, Dupes, Replaced, Recalled, Incoming, Parked;
    public int Pastes, Delivered, Redelivered, Express, Quiet, Hides, PasswordBoxes;
    public float SizeFactor = 1f;

    public readonly List<Delivery> Deliveries = new List<Delivery>();
    public readonly List<Effect> Effects = new List<Effect>();
    public readonly List<SoundCmd> Sounds = new List<SoundCmd>();
    public readonly List<Skit> Skits = new List<Skit>();

    public Courier(Stats stats, ICourierWorld world) {
      this.stats = stats;
      this.world = world;
    }

    public Stats Stats { get { return stats; } }
    public bool Hidden(double now) { return now < HiddenUntil; }

    /// <summary>
    /// Priority order is carry, then the newest delivery, then the newest effect, then Idle. Any
    /// carry state other than the first three reads as Parked.
    /// </summary>
    public CourierState State {
      get {
        if (Carry != null) {
          switch (Carry.State) {
            case CarryState.PickUp: return CourierState.PickUp;
            case CarryState.Following: return CourierState.Following;
            case CarryState.Parking: return CourierState.Parking;
            default: return CourierState.Parked;
          }
        }
        if (Deliveries.Count > 0) {
          var last = Deliveries[Deliveries.Count - 1].Phase;
          return last == DeliveryPhase.Show ? CourierState.Delivered : CourierState.Delivering;
        }
        if (Effects.Count > 0) {
          return Effects[Effects.Count - 1].Kind == EffectKind.Replace
              ? CourierState.Replace : CourierState.Recalled;
        }
        return CourierState.Idle;
      }
    }

    // What is on the tray right now (for the tray's own small picture).
    public ParcelKind TrayLoad {
      get { return Carry != null && Carry.State == CarryState.Parked ? Carry.Parcel.Kind : ParcelKind.None; }
    }
    public bool TrayLoadBig { get { return Carry != null && Carry.State == CarryState.Parked && Carry.Parcel.Big; } }
    public bool TrayLoadCut { get { return Carry != null && Carry.State == CarryState.Parked && Carry.Parcel.Cut; } }

    public TimerMode Mode(double now) {
      // Anything showing must be animated, but never chases a hidden cursor.
      if (Deliveries.Count > 0 || Effects.Count > 0 || Skits.Count > 0) return TimerMode.Fast;
      // A parked carry or an empty courier needs no timer. Following tracks the cursor unless
      // hidden, and then it drops to Slow.
      if (Carry == null || Carry.State == CarryState.Parked) return TimerMode.Off;
      if (Carry.State == CarryState.PickUp || Carry.State == CarryState.Parking) return TimerMode.Fast;
      return Hidden(now) ? TimerMode.Slow : TimerMode.Cursor;
    }

    /// <summary>
    /// Counts live animations. A parked carry is not counted because it sits still on the tray.
    /// </summary>
    public int Alive {
      get {
        int n = Deliveries.Count + Effects.Count + Skits.Count;
        if (Carry != null && Carry.State != CarryState.Parked) n++;
        return n;
      }
    }

    /// <summary>
    /// Parcel drawing size includes SizeFactor. The public ScaleAt returns the bare monitor scale.
    /// </summary>
    float ParcelScale(PointF p) { return world.ScaleAt(p) * SizeFactor; }

    public float ScaleAt(PointF p) { return world.ScaleAt(p); }
    public RectangleF MonitorAt(PointF p) { return world.MonitorAt(p); }

    void Sound(Snd s, float gain) { Sounds.Add(new SoundCmd(s, gain)); }

    // ---- Events from the clipboard watcher ---------------------------------

    public void OnCopy(Parcel p, bool incoming, bool quiet, double now) {
      // Stepping first brings the old carry's position up to date before Replace turns it into a
      // leftover effect.
      Step(now);
      HiddenUntil = 0;
      p.Id = ++nextId;
      if (Carry != null) Replace(now, incoming || quiet);
      Parcel = p;
      if (incoming) { Incoming++; } else { Copies++; stats.AddCopy(); }
      if (incoming || quiet) {
        if (quiet && !incoming) { Quiet++; }
        ParkAt(p, now, countArrival: true);
        return;
      }
      // A normal copy starts a pickup at the cursor. PickedAt is kept so a later first delivery
      // can tell if it crosses monitors.
      var cursor = world.Cursor();
      p.Picked = true;
      p.PickedAt = cursor;
      Carry = new Carry();
      Carry.Parcel = p;
      Carry.State = CarryState.PickUp;
      Carry.Since = now;
      Carry.PickedAt = now;
      // This matches the pickup ramp at zero elapsed time, which starts at 0.2.
      Carry.Pop = 0.2f;
      Carry.Spring.Omega = Look.Omega(Look.ShapeOf(p.Kind, p.Big, p.Cut));
      // Snapping puts the spring on its target at once, so the first frame shows no travel from an
      // old position.
      Carry.Spring.Snap(FollowTarget(p, cursor));
      // Sealed parcels pick up silently. Otherwise the sound is a snip for cut, a shutter for
      // shots, or the plain pickup.
      if (!p.Sealed) Sound(p.Cut ? Snd.Snip : (p.Shot ? Snd.Shutter : Snd.Pickup), 0.5f);
    }

    /// <summary>
    /// A duplicate copy only updates the current parcel's sequence number. It makes no new parcel
    /// and no animation.
    /// </summary>
    public void OnDupe(uint seq) {
      ++Dupes;
      if (Parcel != null) { Parcel.Seq = seq; }
    }

    public void OnClear(double now) {
      Step(now);
      if (Carry != null) {
        Recalled++;
        if (Carry.State != CarryState.Parked) {
          // A moving carry leaves a recall effect where it is now. A parked one starts the effect
          // at the tray, shrunk by ParkedPuff.
          Leftover(EffectKind.Recall, Carry, now, RecallTime);
        } else {
          var e = Leftover(EffectKind.Recall, Carry, now, RecallTime);
          e.From = world.TrayPoint();
          e.Scale = ParcelScale(e.From) * ParkedPuff;
        }
        Carry = null;
      }
      Parcel = null;
    }

    /// <summary>
    /// Parcel saved by Reset and consumed by the next Seed.
    /// </summary>
    Parcel resume;

    /// <summary>
    /// Seeds the current parcel, for example after Reset. The saved parcel is used only once, and
    /// only when its Seq matches.
    /// </summary>
    public void Seed(Parcel p, double now) {
      p.Id = ++nextId;
      Parcel = p;
      var saved = resume;
      resume = null;
      if (saved != null && saved.Seq == p.Seq) {
        p.Deliveries = saved.Deliveries;
        p.Picked = saved.Picked;
        p.PickedAt = saved.PickedAt;
        p.Cut = saved.Cut;
        p.Shot = saved.Shot;
        // An already delivered parcel comes back with no carry, so it does not reappear on the
        // tray.
        if (p.Deliveries > 0) { Carry = null; return; }
      }
      ParkAt(p, now, countArrival: false);
    }

    /// <summary>
    /// Replacing a parked carry leaves no effect. A moving one leaves a leftover unless the new
    /// copy is silent.
    /// </summary>
    void Replace(double now, bool silent) {
      Replaced++;
      if (Carry.State != CarryState.Parked && !silent)
        Leftover(EffectKind.Replace, Carry, now, ReplaceTime);
      Carry = null;
    }

    Effect Leftover(EffectKind kind, Carry c, double now, double duration) {
      var e = new Effect();
      e.Kind = kind;
      e.Parcel = c.Parcel.Kind;
      e.Big = c.Parcel.Big;
      e.Cut = c.Parcel.Cut;
      e.Shot = c.Parcel.Shot;
      e.From = c.Pos;
      // Using Pop makes a half-grown parcel leave an effect at its current, smaller size.
      e.Scale = ParcelScale(c.Pos) * c.Pop;
      e.Started = now;
      e.Duration = duration;
      Effects.Add(e);
      return e;
    }

    /// <summary>
    /// Places the parcel directly on the tray with no walk. countArrival decides whether it adds to
    /// Parked, and Seed passes false.
    /// </summary>
    void ParkAt(Parcel p, double now, bool countArrival) {
      Carry = new Carry();
      Carry.Parcel = p;
      Carry.State = CarryState.Parked;
      Carry.Since = now;
      Carry.PickedAt = now;
      Carry.Spring.Snap(world.TrayPoint());
      if (countArrival) Parked++;
    }

    /// <summary>
    /// Presses only count while picking up or following. The third press (TypedToPark) sends the
    /// parcel to the tray.
    /// </summary>
    public void OnTyped(double now) {
      if (Carry == null) return;
      if (Carry.State != CarryState.PickUp && Carry.State != CarryState.Following) return;
      Carry.Typed++;
      if (Carry.Typed >= TypedToPark) StartParking(now);
    }

    /// <summary>
    /// Each press restarts the hide at HideTime from now rather than extending it. A new copy or
    /// EndHide ends it early.
    /// </summary>
    public void OnScreenshotKey(double now) {
      HiddenUntil = now + HideTime;
      Hides++;
    }

    public void EndHide() { HiddenUntil = 0; }

    public bool Follow = true;

    /// <summary>
    /// Turning follow off parks a carry that is already following. A pickup in progress checks
    /// Follow when the pickup ends.
    /// </summary>
    public void SetFollow(bool on, double now) {
      Follow = on;
      if (!on && Carry != null && Carry.State == CarryState.Following) StartParking(now);
    }

    // The tray's own state, straight to it without the walk.
    public void ParkNow(double now) {
      // Unlike StartParking, this snaps to the tray at once and counts the arrival straight away.
      if (Carry == null || Carry.State == CarryState.Parked) return;
      Carry.State = CarryState.Parked;
      Carry.Since = now;
      Carry.Spring.Snap(world.TrayPoint());
      Parked++;
    }

    /// <summary>
    /// Remembers the parcel for Seed and clears all animations. Counters, lastStep and queued
    /// Sounds are left as they are.
    /// </summary>
    public void Reset() {
      resume = Parcel;
      Carry = null;
      Parcel = null;
      Deliveries.Clear();
      Effects.Clear();
      Skits.Clear();
      starts.Clear();
      HiddenUntil = 0;
    }

    /// <summary>
    /// Stays at (-1,-1) and "none" until the first non-demo aim.
    /// </summary>
    public PointF LastTarget = new PointF(-1, -1);
    public string LastSrc = "none";

    /// <summary>
    /// The walk runs from the spring's current position to the tray point taken once here. A tray
    /// that moves later is not followed.
    /// </summary>
    void StartParking(double now) {
      Carry.State = CarryState.Parking;
      Carry.Since = now;
      Carry.From = Carry.Pos;
      Carry.To = world.TrayPoint();
    }

    /// <summary>
    /// Sizes the parcel at the cursor's scale and keeps the follow point inside the work area under
    /// the cursor.
    /// </summary>
    PointF FollowTarget(Parcel p, PointF cursor) {
      float s = ParcelScale(cursor);
      var size = Look.ParcelSize(p.Kind, p.Big, p.Cut, s);
      return Motion.FollowPoint(cursor, size, s, world.WorkArea(cursor));
    }

    // ---- Time --------------------------------------------------------------

    double lastStep = double.NaN;

    public void Step(double now) {
      // dt is 0 on the first call and is clamped to 0..0.05. A 2-second gap therefore steps the
      // spring by only 0.05, so it does not jump.
      double dt = double.IsNaN(lastStep) ? 0 : Math.Max(0, Math.Min(0.05, now - lastStep));
      lastStep = now;
      StepCarry(now, dt);
      StepDeliveries(now);
      StepSkits(now);
      // Effects expire last, after the carry, deliveries and skits have moved. Walking backward
      // keeps RemoveAt from skipping entries.
      for (int i = Effects.Count - 1; i >= 0; i--) if (now - Effects[i].Started >= Effects[i].Duration) Effects.RemoveAt(i);
    }

    void StepCarry(double now, double dt) {
      var c = Carry;
      if (c == null) return;
      switch (c.State) {
        case CarryState.PickUp:
          // Pop grows from 0.2 to 1 over PickupTime. For example, 0.175 s in gives 0.2 + 0.8 × 0.5
          // = 0.6.
          c.Pop = (float)Math.Min(1, 0.2 + 0.8 * (now - c.Since) / PickupTime);
          c.Spring.Step(FollowTarget(c.Parcel, world.Cursor()), dt);
          if (now - c.Since >= PickupTime) {
            c.Pop = 1;
            // When pickup ends, the carry follows the cursor or, with Follow off, goes straight to
            // parking.
            if (!Follow) { StartParking(now); } else { c.State = CarryState.Following; c.Since = now; }
          }
          break;
        case CarryState.Following:
          // Measured from PickedAt, so the 10-second limit includes the 0.35-second pickup.
          if (now - c.PickedAt >= FollowLimit) { StartParking(now); break; }
          c.Spring.Step(FollowTarget(c.Parcel, world.Cursor()), dt);
          break;
        case CarryState.Parking: {
          double t = (now - c.Since) / ParkTime;
          // At the end of the walk the carry snaps to To and counts as parked.
          if (t >= 1) { c.State = CarryState.Parked; c.Since = now; c.Spring.Snap(c.To); Parked++; break; }
          var p = Motion.Lerp(c.From, c.To, Motion.EaseInOut(t));
          // The arc height is min(120, a quarter of the distance) × 4t(1−t), peaking at t = 0.5. A
          // 400-pixel walk peaks at 100, and an 800-pixel walk at 120.
          float lift = (float)(Math.Min(120, 0.25 * Motion.Distance(c.From, c.To)) * 4 * t * (1 - t));
          c.Spring.Pos = new PointF(p.X, p.Y - lift);
          // The position is set directly here, so the spring is marked unsettled rather than
          // stepped.
          c.Spring.Settled = false;
          break;
        }
      }
    }

    // ---- Deliveries --------------------------------------------------------

    public Delivery OnPaste(double now, bool hasContent, bool quiet) {
      // Pastes counts every paste, including empty ones and pastes with no parcel, which return
      // null here.
      Step(now);
      Pastes++;
      if (!hasContent || Parcel == null) return null;
      var p = Parcel;
      // Read before the increment, so only the parcel's very first paste counts as first.
      bool first = p.Deliveries == 0;
      p.Deliveries++;
      Delivered++;
      var note = stats.AddDelivery();
      // already counts earlier pastes in the last ten seconds, first ones included. Pastes at 0, 2
      // and 4 s make a repeat at 6 s see 3 and go express.
      for (int i = starts.Count - 1; i >= 0; i--) if (now - starts[i] >= ExpressWindow) starts.RemoveAt(i);
      int already = starts.Count;
      starts.Add(now);
      var d = new Delivery();
      d.Id = ++nextDelivery;
      d.Kind = p.Kind;
      d.Big = p.Big;
      d.Cut = p.Cut;
      d.Shot = p.Shot;
      d.Sealed = p.Sealed;
      d.Today = note.Today;
      d.Milestone = note.Milestone;
      d.RankUp = note.RankUp;
      d.Started = now;
      if (first) {
        d.Style = DeliveryStyle.Full;
        d.HasPickup = p.Picked;
        d.PickedFrom = p.PickedAt;
        // The first delivery leaves from the carry or the tray and takes the carry away, so the
        // tray empties.
        if (Carry != null && Carry.Parcel == p) {
          d.From = Carry.State == CarryState.Parked ? world.TrayPoint() : Carry.Pos;
          Carry = null;
        } else {
          d.From = world.TrayPoint();
        }
      } else {
        Redelivered++;
        d.Repeat = p.Deliveries;
        // Several repeat pastes within ten seconds go express.
        d.Style = already >= ExpressAfter ? DeliveryStyle.Express : DeliveryStyle.Repeat;
        if (d.Style == DeliveryStyle.Express) Express++;
        // Repeats launch from the cursor, not from the tray.
        d.From = world.Cursor();
      }
      // Everything up to here is counted even when the delivery is then dropped as quiet or over
      // MaxFlights. A quiet first paste has still taken the carry away.
      d.Pos = d.From;
      d.Scale = ParcelScale(d.From);
      // A quiet paste is counted but gets no flight, stamp or doorbell.
      if (quiet) { Quiet++; return null; }
      // A new express replaces the earlier ones that show no rank-up.
      if (d.Style == DeliveryStyle.Express) Deliveries.RemoveAll(x => x.Style == DeliveryStyle.Express && x.RankUp < 0);
      else if (InFlight >= MaxFlights) return null;
      // A rank-up is marked as shown only for deliveries that are actually added.
      if (d.RankUp >= 0) stats.MarkRankShown(d.RankUp);
      d.Phase = DeliveryPhase.Aiming;
      Deliveries.Add(d);
      return d;
    }

    public int InFlight {
      get { int n = 0; foreach (var d in Deliveries) if (d.Style != DeliveryStyle.Express && (d.Phase == DeliveryPhase.Aiming || d.Phase == DeliveryPhase.Flying)) n++; return n; }
    }

    // How a destination was read decides how far the stamp rises.
    public static float LiftFor(string src, DeliveryStyle style) {
      // Sources that read an on-screen element lift the stamp by 2. Any other source lifts 8 for
      // Full and 6 otherwise.
      if (src == "gui" || src == "msaa" || src == "uia" || src == "element") return 2f;
      return style == DeliveryStyle.Full ? 8f : 6f;
    }

    /// <summary>
    /// Only a Full delivery with a recorded pickup can be far. It is far when the pickup point and
    /// the target are on different monitors.
    /// </summary>
    bool Far(Delivery d, PointF target) {
      return d.Style == DeliveryStyle.Full && d.HasPickup && !world.SameMonitor(d.PickedFrom, target);
    }

    /// <summary>
    /// Sealing happens once per delivery. Demos are never counted, and sealed deliveries make no
    /// stamp or bell sound.
    /// </summary>
    void SealForPassword(Delivery d) {
      if (d.Password) return;
      d.Password = true;
      d.Sealed = true;
      if (!d.Demo) { PasswordBoxes++; }
    }

    // Somewhere to land was just worked out, and the stamp can be printed.
    public void Aim(Delivery d, PointF target, string src, bool password, bool longDistance, double now) {
      // An aim arriving after the AimTimeout fallback has already aimed the delivery is ignored.
      if (d == null || d.Phase != DeliveryPhase.Aiming) return;
      d.Target = target;
      d.Src = src;
      d.Lift = LiftFor(src, d.Style);
      // Only Full deliveries can be long-distance, either by the caller's flag or by crossing
      // monitors.
      d.LongDistance = d.Style == DeliveryStyle.Full && (longDistance || Far(d, target));
      if (password) SealForPassword(d);
      if (!d.Demo) { LastTarget = target; LastSrc = src; }
      float s = world.ScaleAt(target);
      d.Scale = s * SizeFactor;
      // Express deliveries do not fly. They appear at the target and land immediately.
      if (d.Style == DeliveryStyle.Express) { d.Pos = target; Land(d, now); return; }
      double dist = Motion.Distance(d.From, target);
      // Flight time is the fixed LongFlight or is derived from the straight-line distance.
      d.FlightTime = d.LongDistance ? LongFlight : Motion.FlightTime(dist);
      d.G = Motion.Gravity * s;
      // Gravity scales with the target monitor's scale. The launch velocity is solved from start,
      // target, flight time and that gravity.
      d.V0 = Motion.Launch(d.From, target, d.FlightTime, d.G);
      d.AimedAt = now;
      d.Phase = DeliveryPhase.Flying;
      // The distance statistic uses the straight-line start-to-target distance, converted with the
      // target scale.
      if (!d.Demo) { stats.AddDistance(Stats.Metres(dist, s)); }
    }

    public void Retarget(Delivery d, PointF target, double now) { Retarget(d, target, null, false, now); }

    /// <summary>
    /// Only a flying delivery can be retargeted. A password seal applies even when the target
    /// barely moves.
    /// </summary>
    public void Retarget(Delivery d, PointF target, string src, bool password, double now) {
      if (d == null || d.Phase != DeliveryPhase.Flying) return;
      if (password) SealForPassword(d);
      // Target moves of 4 pixels or less are ignored, so small jitter does not relaunch the
      // flight.
      if (Motion.Distance(d.Target, target) <= 4) return;
      double t = now - d.AimedAt;
      var here = Motion.At(d.From, d.V0, d.G, t);
      // The new flight starts from the current point on the arc with the remaining time, but never
      // less than 0.12 s. Retargeting at 0.45 s of a 0.5-second flight gives 0.12 s, not 0.05.
      double left = Math.Max(0.12, d.FlightTime - t);
      d.From = here;
      d.AimedAt = now;
      d.FlightTime = left;
      d.Target = target;
      d.V0 = Motion.Launch(here, target, left, d.G);
      if (src != null) { d.Src = src; d.Lift = LiftFor(src, d.Style); }
      // Crossing monitors can set LongDistance but never clears it, and the remaining flight time
      // stays as it was.
      if (Far(d, target)) d.LongDistance = true;
      if (!d.Demo) { LastTarget = target; if (src != null) LastSrc = src; }
    }

    // ---- Demo --------------------------------------------------------------

    // A throwaway that runs the same delivery path without being anyone's paste
    // and without touching a parcel or the clipboard.
    public Delivery Demo(PointF from, PointF to, double now) {
      // A demo is a Full text delivery aimed at once with source "tray", so it lifts 8. It adds
      // nothing to stats, LastTarget or PasswordBoxes.
      Step(now);
      var d = new Delivery();
      d.Id = ++nextDelivery;
      d.Demo = true;
      d.Kind = ParcelKind.Text;
      d.Style = DeliveryStyle.Full;
      d.Started = now;
      d.From = from;
      d.Pos = from;
      d.Phase = DeliveryPhase.Aiming;
      Deliveries.Add(d);
      Sound(Snd.Pickup, 0.5f);
      Aim(d, to, "tray", false, false, now);
      return d;
    }

    /// <summary>
    /// Full deliveries stamp 0.2 s after landing. Other styles stamp at the moment they land.
    /// </summary>
    static double StampAt(Delivery d) {
      return d.Style == DeliveryStyle.Full ? FullStampAt : 0;
    }

    /// <summary>
    /// For example, a Repeat with a rank-up shows for max(0.8, 1.6) = 1.6 s.
    /// </summary>
    public static double ShowTime(Delivery d) {
      var t = d.Style == DeliveryStyle.Express ? ExpressShow : (d.Style == DeliveryStyle.Repeat ? RepeatShow : FullShow);
      return d.RankUp < 0 ? t : Math.Max(t, RankShow);
    }

    void Land(Delivery d, double at) {
      d.Pos = d.Target;
      d.Phase = DeliveryPhase.Show;
      // The landing time passed in can be earlier than the current step, so show time and sounds
      // are measured from the exact landing instant.
      d.Landed = at;
      d.Duration = ShowTime(d);
      SoundsDue(d, at);
    }

    void SoundsDue(Delivery d, double now) {
      double t = now - d.Landed;
      // The tiny epsilon keeps rounding from delaying a stamp that is due at exactly 0 s after
      // landing.
      if (!d.StampSounded && t >= StampAt(d) - 0.000000001) {
        d.StampSounded = true;
        if (!d.Sealed) Sound(d.Style == DeliveryStyle.Full ? Snd.Stamp : Snd.Tick, 1f);
      }
      // The doorbell sounds only for milestones or rank-ups, BellAfterStamp after the stamp.
      // Sealed deliveries mark both sounds as done but play neither.
      if (!d.BellSounded && (d.Milestone > 0 || d.RankUp >= 0) && t >= StampAt(d) + BellAfterStamp - 0.000000001) {
        d.BellSounded = true;
        if (!d.Sealed) Sound(Snd.Doorbell, 1f);
      }
    }

    /// <summary>
    /// Walks backward so RemoveAt is safe. One delivery can pass through several phases in a single
    /// step.
    /// </summary>
    void StepDeliveries(double now) {
      for (int i = Deliveries.Count - 1; i >= 0; i--) {
        var d = Deliveries[i];
        // Without an answer within AimTimeout, the delivery aims at the cursor with source
        // "mouse".
        if (d.Phase == DeliveryPhase.Aiming && now - d.Started >= AimTimeout) Aim(d, world.Cursor(), "mouse", false, false, now);
        if (d.Phase == DeliveryPhase.Flying) {
          double t = now - d.AimedAt;
          // An overdue flight lands at its scheduled time, not at now.
          if (t >= d.FlightTime) Land(d, d.AimedAt + d.FlightTime);
          else d.Pos = Motion.At(d.From, d.V0, d.G, t);
        }
        if (d.Phase == DeliveryPhase.Show) { SoundsDue(d, now); if (now - d.Landed >= d.Duration) d.Phase = DeliveryPhase.Done; }
        if (d.Phase == DeliveryPhase.Done) Deliveries.RemoveAt(i);
      }
    }

    // ---- Skits -------------------------------------------------------------

    public int Sorts, Climbs, Throws;
    /// <summary>
    /// SkitsDropped counts keys that were refused, plus all presses of skits dropped later.
    /// </summary>
    public int SkitsDropped;
    public int SkitsStarted;

    public static bool IsSkitKey(ChordKind key) {
      return key == ChordKind.Sort || key == ChordKind.ClimbUp
          || key == ChordKind.ClimbDown || key == ChordKind.Throw;
    }

    /// <summary>
    /// OnSkitKey reuses an existing skit of the same kind, so the first match is the only one.
    /// </summary>
    public Skit SkitOf(SkitKind kind) {
      foreach (var k in Skits) if (k.Kind == kind) return k;
      return null;
    }

    public Skit SkitByTag(int tag) {
      foreach (var k in Skits) if (k.Tag == tag) return k;
      return null;
    }

    /// <summary>
    /// probeTag is nonzero only when a new skit is started. An existing skit returns Changed.
    /// </summary>
    public SkitResult OnSkitKey(ChordKind key, double now, bool enabled, bool quiet, out int probeTag) {
      probeTag = 0;
      // Non-skit keys and disabled skits return before Step and are not counted.
      if (!IsSkitKey(key) || !enabled) return SkitResult.None;
      Step(now);
      // Quiet or hidden presses are dropped and counted, but they start nothing.
      if (quiet || Hidden(now)) { SkitsDropped++; return SkitResult.Dropped; }

      // ClimbUp and ClimbDown both drive the single Truck skit.
      var kind = key == ChordKind.Sort ? SkitKind.Sort
               : key == ChordKind.Throw ? SkitKind.Throw : SkitKind.Truck;
      var skit = SkitOf(kind);
      bool fresh = skit == null;
      if (fresh) {
        skit = new Skit();
        skit.Tag = --nextSkitTag;
        skit.Kind = kind;
        skit.Started = now;
        skit.StartsInside = key == ChordKind.ClimbDown;
      }

      double rel = skit.Rel(now);
      // A press during a skit's pop-out captures the current pop value, so the skit revives from
      // that size instead of jumping back to full.
      float pop = !fresh && !skit.Aiming && rel > skit.End - SkitTimes.PopOut ? SkitTimes.Pop(skit, rel) : 1;

      bool added;
      switch (kind) {
        case SkitKind.Sort: added = AddSorts(skit, rel, fresh); break;
        case SkitKind.Truck: added = AddMove(skit, key == ChordKind.ClimbUp, rel, fresh); break;
        default: added = AddThrow(skit, rel, fresh); break;
      }
      if (!added) { SkitsDropped++; return SkitResult.Dropped; }

      // Keys count only once accepted, and DropSkit takes them back if the skit is dropped later.
      CountSkitKeys(kind, 1);
      skit.Presses++;
      if (pop < 1) { skit.ReviveAt = rel; skit.ReviveFrom = pop; }

      if (!fresh) return SkitResult.Changed;
      Skits.Add(skit);
      SkitsStarted++;
      probeTag = skit.Tag;
      return SkitResult.Started;
    }

    /// <summary>
    /// A negative n undoes earlier counts, as DropSkit does.
    /// </summary>
    void CountSkitKeys(SkitKind kind, int n) {
      if (kind == SkitKind.Sort) { Sorts += n; }
      else if (kind == SkitKind.Truck) { Climbs += n; }
      else { Throws += n; }
    }

    /// <summary>
    /// Adds three items 0.28 s apart, so a fresh skit gets 0.12, 0.40 and 0.68. It refuses at 6
    /// unlanded items or beyond 24 in total.
    /// </summary>
    static bool AddSorts(Skit k, double rel, bool fresh) {
      if (!fresh && (k.Unlanded(rel) >= 6 || k.Items.Count + 3 > 24)) return false;
      // Later batches start no earlier than now and no sooner than 0.28 s after the last item.
      double at = fresh ? 0.12 : Math.Max(rel, k.Items[k.Items.Count - 1] + 0.28);
      for (int i = 0; i < 3; i++) k.Items.Add(at + i * 0.28);
      return true;
    }

    static bool AddMove(Skit k, bool up, double rel, bool fresh) {
      // Refuses when more than one move is running or waiting. One running move plus one more is
      // allowed, but a third is not.
      if (!fresh) { int queued = k.Pending(rel) + (k.MoveAt(rel) < 0 ? 0 : 1); if (queued > 1) return false; }
      var m = new TruckMove();
      // The new move starts from the side the chain stands on after all queued moves.
      m.FromInside = k.FinallyInside;
      // Up from outside climbs, and down from inside descends; otherwise the crew hops where it
      // stands.
      m.Kind = up ? (m.FromInside ? TruckMoveKind.Hop : TruckMoveKind.Climb)
                  : (m.FromInside ? TruckMoveKind.Descend : TruckMoveKind.Hop);
      // The first move waits for PopIn. Later ones wait for the previous move to end, and none
      // starts before now.
      double after = k.Moves.Count == 0 ? SkitTimes.PopIn : k.Moves[k.Moves.Count - 1].EndsAt;
      m.At = Math.Max(rel, after);
      k.Moves.Add(m);
      return true;
    }

    /// <summary>
    /// Allows at most three unlanded throws, spaced at least 0.3 s apart.
    /// </summary>
    static bool AddThrow(Skit k, double rel, bool fresh) {
      if (!fresh && k.Unlanded(rel) >= 3) return false;
      k.Items.Add(fresh ? 0.12 : Math.Max(rel, k.Items[k.Items.Count - 1] + 0.3));
      return true;
    }

    /// <summary>
    /// Overloads default lineHeight to 0 and the field to empty.
    /// </summary>
    public bool AimSkit(int tag, PointF anchor, string src, bool password, double now) {
      return AimSkit(tag, anchor, 0, src, password, now);
    }

    public bool AimSkit(int tag, PointF anchor, float lineHeight, string src, bool password, double now) {
      return AimSkit(tag, anchor, lineHeight, RectangleF.Empty, src, password, now);
    }

    /// <summary>
    /// An unknown tag returns false. A password answer drops the skit and still reports true.
    /// </summary>
    public bool AimSkit(int tag, PointF anchor, float lineHeight, RectangleF field, string src, bool password, double now) {
      var k = SkitByTag(tag);
      if (k == null) return false;
      if (password) { DropSkit(k); return true; }
      if (!k.Aiming) {
        // A live skit can be re-anchored only if it had timed out to the mouse, the new source is
        // not the mouse, and it is still within its first 0.28 s.
        bool movable = k.TimedOut && src != "mouse" && k.Rel(now) < 0.28;
        if (!movable) return false;
        k.TimedOut = false;
        Anchor(k, anchor, lineHeight, field, src);
        return true;
      }
      k.Aiming = false;
      // Aiming ends here, and the skit's timeline starts at now.
      k.Live = now;
      Anchor(k, anchor, lineHeight, field, src);
      return true;
    }

    /// <summary>
    /// A non-text answer asks again twice, while Asks goes from 0 to 2. After that it anchors at
    /// the mouse if the source is the mouse, and otherwise drops the skit.
    /// </summary>
    public SkitAnswer OnSkitAnswer(int tag, AimChoice a, bool password, double now) {
      var k = SkitByTag(tag);
      if (k == null) return SkitAnswer.None;
      if (password) {
        if (!AimSkit(tag, a.Point, a.Height, a.Src, true, now)) return SkitAnswer.None;
        return SkitAnswer.Changed;
      }
      if (!a.Text) {
        if (!k.Aiming) return SkitAnswer.None;
        if (k.Asks < 2) { k.Asks++; return SkitAnswer.AskAgain; }
        if (a.Src == "mouse") {
          if (!AimSkit(tag, a.Point, 0, "mouse", false, now)) return SkitAnswer.None;
          return SkitAnswer.Changed;
        }
        DropSkit(k);
        return SkitAnswer.Changed;
      }
      if (!AimSkit(tag, a.Point, a.Height, a.Field, a.Src, false, now)) return SkitAnswer.None;
      return SkitAnswer.Changed;
    }

    /// <summary>
    /// Dropping undoes the per-kind key counts and moves all the skit's presses into SkitsDropped.
    /// </summary>
    void DropSkit(Skit k) {
      Skits.Remove(k);
      CountSkitKeys(k.Kind, -k.Presses);
      SkitsDropped += k.Presses;
    }

    void Anchor(Skit k, PointF anchor, float lineHeight, RectangleF field, string src) {
      k.Anchor = anchor;
      k.Src = src;
      k.LineHeight = lineHeight;
      float scale = world.ScaleAt(anchor);
      // An unusable field is replaced with an empty one, and placement uses the art cache's
      // snapped scale.
      k.Field = SkitLayout.UsableField(field, anchor, scale) ? field : RectangleF.Empty;
      k.Scale = scale * SizeFactor;
      k.Place = SkitLayout.Place(k.Kind, anchor, lineHeight, k.Field, ArtCache.Snap(k.Scale), world.WorkArea(anchor));
    }

    /// <summary>
    /// Clears skits without adjusting any counters.
    /// </summary>
    public void ClearSkits() { Skits.Clear(); }

    /// <summary>
    /// Handles aim timeouts, ends finished skits, and prunes moves or thrown items that are past.
    /// </summary>
    void StepSkits(double now) {
      for (int i = Skits.Count - 1; i >= 0; i--) {
        var k = Skits[i];
        if (k.Aiming && now - k.Started >= SkitTimes.AimTimeout(k.Kind)) {
          // TimedOut is set after the fallback aim, so a later non-mouse answer within 0.28 s can
          // still move the skit.
          AimSkit(k.Tag, world.Cursor(), "mouse", false, now);
          k.TimedOut = true;
        }
        if (k.Aiming) continue;
        double rel = now - k.Live;
        if (rel >= k.End) { Skits.RemoveAt(i); continue; }
        // A truck move is dropped once the next one has started, and its end side becomes
        // StartsInside so InsideAt stays correct.
        while (k.Kind == SkitKind.Truck && k.Moves.Count > 1 && k.Moves[1].At <= rel) {
          k.StartsInside = k.Moves[0].EndsInside;
          k.Moves.RemoveAt(0);
        }
        // Thrown boxes are removed once gone, always keeping at least one, and Pruned counts them.
        while (k.Kind == SkitKind.Throw && k.Items.Count > 1 && k.Items[0] + SkitTimes.BoxGone <= rel) {
          k.Items.RemoveAt(0);
          k.Pruned++;
        }
      }
    }
  }
}
