using System;
using System.Drawing;
using System.Linq;
using Xunit;

namespace CopyCourier.Tests {
	// A fixed world like SceneSheet's FakeScreen: one monitor at 100%; tests move the cursor and
	// decide whether two points share a monitor.
	sealed class JobWorld : ICourierWorld {
		public PointF Cur = new PointF(800, 600);
		public bool Same = true;
		public PointF Cursor() { return Cur; }
		public PointF TrayPoint() { return new PointF(1800, 1030); }
		public float ScaleAt(PointF p) { return 1f; }
		public RectangleF WorkArea(PointF p) { return new RectangleF(0, 0, 1920, 1040); }
		public RectangleF MonitorAt(PointF p) { return new RectangleF(0, 0, 1920, 1080); }
		public bool SameMonitor(PointF a, PointF b) { return Same; }
	}

	// A courier over its own stats and world, stepped as SceneSheet.Run steps it.
	sealed class CourierRig {
		internal static readonly DateTime Day = new DateTime(2026, 11, 24, 10, 0, 0);
		public readonly JobWorld W = new JobWorld();
		public readonly StatsData Data;
		public readonly Courier C;

		public CourierRig(StatsData data = null) { Data = data ?? new StatsData(); C = new Courier(new Stats(Data, () => Day), W); }

		// Steps at 60 Hz while t < to, then once exactly at to.
		public void Run(double from, double to) { for (double t = from; t < to; t += 1 / 60.0) C.Step(t); C.Step(to); }
		public bool Sounded(Snd s) { return C.Sounds.Any(x => x.Sound == s); }
	}

	// Courier driven as App drives it.
	public class CourierJobsTests {
		static readonly PointF Target = new PointF(1000, 700);
		readonly CourierRig rig = new CourierRig();
		readonly JobWorld w;
		readonly StatsData data;
		readonly Courier c;

		public CourierJobsTests() { w = rig.W; data = rig.Data; c = rig.C; }

		static Parcel P(ParcelKind k = ParcelKind.Text, bool cut = false, bool shot = false) {
			return new Parcel { Kind = k, Seq = 1, Cut = cut, Shot = shot };
		}

		void Run(double from, double to) { rig.Run(from, to); }
		bool Sounded(Snd s) { return rig.Sounded(s); }

		[Fact]
		public void CopyPicksUpFollowsAndParksAfterTenSeconds() {
			c.OnCopy(P(), false, false, 0);
			Assert.Equal(CourierState.PickUp, c.State);
			Assert.True(Sounded(Snd.Pickup));
			Run(0, 0.4);
			Assert.Equal(CourierState.Following, c.State);
			w.Cur = new PointF(300, 300);
			Run(0.4, 2);
			// Caught up with the moved cursor, just right of and below it.
			Assert.InRange(c.Carry.Pos.X, 300f, 420f);
			Assert.InRange(c.Carry.Pos.Y, 300f, 420f);
			Run(2, 10.01);
			Assert.Equal(CourierState.Parking, c.State);
			Run(10.01, 10.5);
			Assert.Equal(CourierState.Parked, c.State);
			Assert.Equal(w.TrayPoint(), c.Carry.Pos);
			Assert.Equal(ParcelKind.Text, c.TrayLoad);
			Assert.Equal(TimerMode.Off, c.Mode(10.5));
			Assert.Equal(1, c.Parked);
			Assert.Equal(1, data.Copies);
		}

		[Fact]
		public void ThirdTypedKeySendsTheParcelToTheTray() {
			c.OnCopy(P(), false, false, 0);
			c.OnTyped(0.1);
			c.OnTyped(0.2);
			Assert.Equal(CourierState.PickUp, c.State);
			c.OnTyped(0.3);
			Assert.Equal(CourierState.Parking, c.State);
		}

		// A second copy replaces the carried parcel: a normal one leaves a shot-down leftover, an
		// incoming or quiet one parks at once, silently.
		[Theory]
		[InlineData(false, false)]
		[InlineData(true, false)]
		[InlineData(false, true)]
		public void SecondCopyReplacesTheCarry(bool incoming, bool quiet) {
			c.OnCopy(P(), false, false, 0);
			Run(0, 0.5);
			c.OnCopy(P(ParcelKind.Image), incoming, quiet, 0.5);
			Assert.Equal(1, c.Replaced);
			Assert.Equal(ParcelKind.Image, c.Parcel.Kind);
			Assert.Equal(incoming ? 1 : 2, data.Copies);
			Assert.Equal(incoming ? 1 : 0, c.Incoming);
			if (!incoming && !quiet) {
				Assert.Equal(CourierState.PickUp, c.State);
				Assert.Equal(EffectKind.Replace, c.Effects.Single().Kind);
				return;
			}
			Assert.Equal(CourierState.Parked, c.State);
			Assert.Equal(w.TrayPoint(), c.Carry.Pos);
			Assert.Empty(c.Effects);
			Assert.Equal(1, c.Parked);
		}

		[Fact]
		public void CutCopyIsMarkedAndStampedAsAMove() {
			// Ctrl+X at 10 and the batch beginning at 10.3, as App.ResolveClip judges it.
			bool cut = KeyRules.IsCut(10.3, 10, double.NegativeInfinity, App.CutKeyWindow);
			c.OnCopy(P(cut: cut), false, false, 10.3);
			Assert.True(Sounded(Snd.Snip));
			Run(10.3, 11);
			Assert.Equal("이사 완료", c.OnPaste(11, true, false).StampText);
		}

		[Fact]
		public void ScreenshotKeyHidesAndTheNextImageCopyIsTheShot() {
			var mark = new ShotMark();
			mark.Arm(0);
			c.OnScreenshotKey(0);
			Assert.True(c.Hidden(4.9));
			bool shot = mark.Take(true, 2);
			c.OnCopy(P(ParcelKind.Image, shot: shot), false, false, 2);
			Assert.True(Sounded(Snd.Shutter));
			Assert.False(c.Hidden(2.1));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void ClearRecallsTheParcel(bool parked) {
			c.OnCopy(P(), false, parked, 0);   // a quiet copy parks at once
			Run(0, 0.2);
			c.OnClear(0.2);
			Assert.Equal(CourierState.Recalled, c.State);
			Assert.Equal(1, c.Recalled);
			Assert.Null(c.Parcel);
			var e = c.Effects.Single();
			Assert.Equal(parked, e.From == w.TrayPoint());
			if (parked) Assert.Equal(Courier.ParkedPuff, e.Scale, 3);
			Assert.Null(c.OnPaste(0.3, true, false));
			Run(0.3, 0.6);
			Assert.Equal(CourierState.Idle, c.State);
		}

		[Fact]
		public void DupeOnlyCounts() {
			c.OnCopy(P(), false, false, 0);
			Run(0, 0.5);
			var carry = c.Carry;
			c.OnDupe(9);
			Assert.Equal(1, c.Dupes);
			Assert.Equal(9u, c.Parcel.Seq);
			Assert.Same(carry, c.Carry);
			Assert.Equal(CourierState.Following, c.State);
			Assert.Empty(c.Effects);
			Assert.Equal(1, data.Copies);
		}

		[Theory]
		[InlineData(ParcelKind.Text, true, "배달 완료", true)]
		[InlineData(ParcelKind.Sealed, true, "등기 배달", false)]
		[InlineData(ParcelKind.Text, false, "장거리 배송", true)]   // picked up on another monitor
		public void PasteAimsFliesLandsStampsAndCounts(ParcelKind kind, bool sameMonitor, string stamp, bool stampSound) {
			w.Same = sameMonitor;
			c.OnCopy(P(kind), false, false, 0);
			Run(0, 1);
			var d = c.OnPaste(1, true, false);
			Assert.Equal(DeliveryPhase.Aiming, d.Phase);
			Assert.Equal(DeliveryStyle.Full, d.Style);
			Assert.Null(c.Carry);
			Assert.Equal(1, c.Delivered);
			Assert.Equal(1, data.Deliveries);
			c.Aim(d, Target, "gui", false, false, 1);
			Assert.Equal(DeliveryPhase.Flying, d.Phase);
			Assert.Equal(Target, c.LastTarget);
			Assert.True(data.Distance > 0);
			if (!sameMonitor) Assert.Equal(Courier.LongFlight, d.FlightTime);
			double land = 1 + d.FlightTime;
			Run(1, land + 0.1);
			Assert.Equal(DeliveryPhase.Show, d.Phase);
			Assert.Equal(Target, d.Pos);
			Assert.Equal(land, d.Landed, 6);
			Assert.False(d.StampSounded);
			Run(land + 0.1, land + 0.25);
			Assert.True(d.StampSounded);
			Assert.Equal(stampSound, Sounded(Snd.Stamp));
			Assert.Equal(stamp, d.StampText);
			Run(land + 0.25, land + 1.3);
			Assert.Equal(CourierState.Idle, c.State);
		}

		[Fact]
		public void UnansweredPasteFromTheTrayAimsAtTheCursor() {
			c.OnCopy(P(), false, true, 0);
			var d = c.OnPaste(1, true, false);
			Assert.Equal(w.TrayPoint(), d.From);
			Run(1, 1.2);
			Assert.Equal(DeliveryPhase.Aiming, d.Phase);
			Run(1.2, 1.3);
			Assert.Equal(DeliveryPhase.Flying, d.Phase);
			Assert.Equal("mouse", d.Src);
			Assert.Equal(w.Cur, d.Target);
			Assert.Equal(8f, d.Lift);
		}

		// Counted but not flown: no content, no parcel or a quiet paste.
		[Theory]
		[InlineData(false, true, false, 0)]
		[InlineData(true, false, false, 0)]
		[InlineData(true, true, true, 1)]
		public void PasteWithoutFlight(bool content, bool parcel, bool quiet, int delivered) {
			if (parcel) c.OnCopy(P(), false, true, 0);
			Assert.Null(c.OnPaste(1, content, quiet));
			Assert.Equal(1, c.Pastes);
			Assert.Equal(delivered, c.Delivered);
			Assert.Equal(delivered, data.Deliveries);
			Assert.Empty(c.Deliveries);
		}

		// The fourth paste within ten seconds goes express; spread out they stay repeats.
		[Theory]
		[InlineData(1.0, DeliveryStyle.Express)]
		[InlineData(3.5, DeliveryStyle.Repeat)]
		public void RepeatsGoExpress(double gap, DeliveryStyle fourth) {
			c.OnCopy(P(), false, true, 0);
			Delivery d = null;
			double t = 1;
			for (int i = 0; i < 4; i++, t += gap) {
				Run(t - gap, t);
				d = c.OnPaste(t, true, false);
				c.Aim(d, Target, "gui", false, false, t);
				if (i == 1) Assert.Equal("재배송 ×2", d.StampText);
				if (i > 0 && i < 3) Assert.Equal(DeliveryStyle.Repeat, d.Style);
			}
			Assert.Equal(fourth, d.Style);
			Assert.Equal(3, c.Redelivered);
			// An express lands on the spot and ticks at once.
			Assert.Equal(fourth == DeliveryStyle.Express ? DeliveryPhase.Show : DeliveryPhase.Flying, d.Phase);
			Assert.Equal(fourth == DeliveryStyle.Express ? 1 : 0, c.Express);
		}

		// Pausing resets the courier; resuming on the same clipboard keeps a delivered parcel off the
		// tray, and the next paste is a repeat.
		[Fact]
		public void ResumeOnTheSameCopyKeepsItsDeliveries() {
			c.OnCopy(P(), false, true, 0);
			c.OnPaste(1, true, false);
			c.Reset();
			c.Seed(P(), 2);
			Assert.Null(c.Carry);
			Assert.Equal(DeliveryStyle.Repeat, c.OnPaste(3, true, false).Style);
			c.Reset();
			c.Seed(new Parcel { Kind = ParcelKind.Text, Seq = 2 }, 4);
			Assert.Equal(CourierState.Parked, c.State);
			Assert.Equal(1, c.Parked);   // the first quiet copy's arrival; a seed is none
		}

		// Each skit starts, takes more keys up to its limit (six sort items or three throws unlanded,
		// one truck move queued), and ends after its last item or move.
		[Theory]
		[InlineData(ChordKind.Sort, 2)]
		[InlineData(ChordKind.ClimbUp, 2)]
		[InlineData(ChordKind.Throw, 3)]
		public void SkitStartsTakesMoreKeysAndEnds(ChordKind key, int accepted) {
			int tag;
			Assert.Equal(SkitResult.Started, c.OnSkitKey(key, 0, true, false, out tag));
			Assert.True(tag < 0);
			Assert.True(c.AimSkit(tag, Target, "gui", false, 0));
			var k = c.SkitByTag(tag);
			for (int i = 1; i < accepted; i++) Assert.Equal(SkitResult.Changed, c.OnSkitKey(key, 0.05 * i, true, false, out tag));
			Assert.Equal(SkitResult.Dropped, c.OnSkitKey(key, 0.05 * accepted, true, false, out tag));
			Assert.Equal(accepted, k.Presses);
			Assert.Equal(accepted, c.Sorts + c.Climbs + c.Throws);
			Assert.Equal(1, c.SkitsDropped);
			double end = k.End;
			Run(0, end - 0.01);
			Assert.Same(k, c.SkitOf(k.Kind));
			Run(end - 0.01, end + 0.01);
			Assert.Empty(c.Skits);
		}

		// Ctrl+Up from outside climbs and Ctrl+Down from inside descends; the same key again, from the
		// side it brought the crew to, hops in place.
		[Theory]
		[InlineData(ChordKind.ClimbUp, TruckMoveKind.Climb)]
		[InlineData(ChordKind.ClimbDown, TruckMoveKind.Descend)]
		public void TruckKeysMoveTheCrewOrHop(ChordKind key, TruckMoveKind first) {
			int tag;
			c.OnSkitKey(key, 0, true, false, out tag);
			c.OnSkitKey(key, 0, true, false, out tag);
			Assert.Equal(new[] { first, TruckMoveKind.Hop }, c.SkitOf(SkitKind.Truck).Moves.Select(m => m.Kind).ToArray());
		}

		// A lone climb is inside at 0.78 s; the crew waves, then stands, and SceneSheet's last frame
		// of it, at 1.9 s, still shows the whole stage.
		[Fact]
		public void ClimbedTruckStandsAfterTheWave() {
			int tag;
			c.OnSkitKey(ChordKind.ClimbUp, 0, true, false, out tag);
			c.AimSkit(tag, Target, "gui", false, 0);
			var k = c.SkitByTag(tag);
			Run(0, 1.9);
			Assert.Same(k, c.SkitOf(SkitKind.Truck));
			Assert.Equal(1f, SkitTimes.Pop(k, k.Rel(1.9)));
		}

		[Fact]
		public void SkitKeyWhileHiddenOrQuietIsDropped() {
			int tag;
			Assert.Equal(SkitResult.Dropped, c.OnSkitKey(ChordKind.Throw, 0, true, true, out tag));
			c.OnScreenshotKey(0);
			Assert.Equal(SkitResult.Dropped, c.OnSkitKey(ChordKind.Sort, 1, true, false, out tag));
			Assert.Equal(SkitResult.None, c.OnSkitKey(ChordKind.Sort, 1, false, false, out tag));
			Assert.Equal(2, c.SkitsDropped);
			Assert.Empty(c.Skits);
		}

		// A sort waits its extra 220 ms, then stands at the cursor; one precise answer may still move it.
		[Fact]
		public void UnansweredSortFallsBackToTheCursorOnce() {
			int tag;
			c.OnSkitKey(ChordKind.Sort, 0, true, false, out tag);
			var k = c.SkitByTag(tag);
			Run(0, 0.4);
			Assert.True(k.Aiming);
			Run(0.4, 0.5);
			Assert.False(k.Aiming);
			Assert.Equal("mouse", k.Src);
			Assert.Equal(w.Cur, k.Anchor);
			Assert.True(c.AimSkit(tag, new PointF(500, 400), "gui", false, 0.55));
			Assert.Equal("gui", k.Src);
			Assert.False(c.AimSkit(tag, new PointF(600, 400), "gui", false, 0.6));
		}

		// Answers that are no text field are asked again twice; then a mouse answer anchors and
		// anything else drops the skit.
		[Theory]
		[InlineData("mouse", true)]
		[InlineData("uia", false)]
		public void NonTextAnswersAskTwiceThenSettle(string src, bool kept) {
			int tag;
			c.OnSkitKey(ChordKind.Throw, 0, true, false, out tag);
			var a = new AimChoice { Point = new PointF(900, 500), Src = src };
			Assert.Equal(SkitAnswer.AskAgain, c.OnSkitAnswer(tag, a, false, 0.05));
			Assert.Equal(SkitAnswer.AskAgain, c.OnSkitAnswer(tag, a, false, 0.1));
			Assert.Equal(SkitAnswer.Changed, c.OnSkitAnswer(tag, a, false, 0.15));
			Assert.Equal(kept ? 1 : 0, c.Skits.Count);
			Assert.Equal(kept ? 1 : 0, c.Throws);
			Assert.Equal(kept ? 0 : 1, c.SkitsDropped);
		}

		[Fact]
		public void PasswordAnswerDropsTheSkitAndTakesBackItsKeys() {
			int tag, t2;
			c.OnSkitKey(ChordKind.Sort, 0, true, false, out tag);
			c.OnSkitKey(ChordKind.Sort, 0.05, true, false, out t2);
			var a = new AimChoice { Point = Target, Src = "uia", Text = true };
			Assert.Equal(SkitAnswer.Changed, c.OnSkitAnswer(tag, a, true, 0.3));
			Assert.Empty(c.Skits);
			Assert.Equal(0, c.Sorts);
			Assert.Equal(2, c.SkitsDropped);
		}

		// A key in the last 0.22 s regrows the stage from its shrinking size and keeps the skit on.
		[Fact]
		public void KeyAsTheSkitEndsRevivesIt() {
			int tag;
			c.OnSkitKey(ChordKind.Throw, 0, true, false, out tag);
			c.AimSkit(tag, Target, "gui", false, 0);
			var k = c.SkitByTag(tag);
			double end = k.End;
			Run(0, end - 0.1);
			Assert.Equal(SkitResult.Changed, c.OnSkitKey(ChordKind.Throw, end - 0.1, true, false, out tag));
			Assert.Equal(end - 0.1, k.ReviveAt, 6);
			Assert.InRange(k.ReviveFrom, 0.05f, 0.95f);
			Run(end - 0.1, end + 0.5);
			Assert.Same(k, c.SkitOf(SkitKind.Throw));
		}
	}
}
