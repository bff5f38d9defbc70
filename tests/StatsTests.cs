/*
 * Tests the daily delivery statistics and how the courier uses them. Each Stats gets its clock as
 * a function, so a test can set the date or move it forward. The tests cover the day change,
 * milestones, rank from the running total, a promotion shown only once through copy and paste, and
 * Normalize clamping bad stored values.
 */
using System;
using System.Drawing;
using Xunit;

namespace CopyCourier.Tests {
	public class StatsTests {
		// Deliveries 7 of the last day, best day so far 5 or 9.
		[Theory]
		[InlineData("2026-11-23", 5, 7, 7, "2026-11-23")]
		[InlineData("2026-11-20", 9, 0, 9, "old")]
		public void NewDayRollsTheCounters(string lastDay, int best, int yesterday, int bestAfter, string bestDay) {
			// With the clock on the 24th, last day 23rd moves 7 deliveries into Yesterday; last
			// day 20th gives 0. Best 5 is beaten by 7 and takes that day, while best 9 stays with
			// "old".
			var d = new StatsData { Day = lastDay, Copies = 3, Deliveries = 7, Distance = 2, Total = 40, BestCount = best, BestDay = "old" };
			var s = new Stats(d, () => new DateTime(2026, 11, 24, 0, 0, 1));
			Assert.Equal("2026-11-24", d.Day);
			Assert.Equal(yesterday, d.Yesterday);
			Assert.Equal(bestAfter, d.BestCount);
			Assert.Equal(bestDay, d.BestDay);
			Assert.Equal(0, d.Copies);
			Assert.Equal(0, s.Today);
			Assert.Equal(0, s.DistanceToday);
			Assert.Equal(40, s.Total);
			Assert.True(s.Dirty);
		}

		[Fact]
		public void MidnightRollsOnTheNextDelivery() {
			// The lambda reads this local, so adding two seconds moves Stats past midnight before
			// the third delivery.
			var now = new DateTime(2026, 11, 24, 23, 59, 59);
			var d = new StatsData();
			var s = new Stats(d, () => now);
			s.AddDelivery();
			s.AddDelivery();
			now = now.AddSeconds(2);
			Assert.Equal(1, s.AddDelivery().Today);
			Assert.Equal(2, d.Yesterday);
			Assert.Equal(3, s.Total);
			Assert.Equal(2, s.Best);
		}

		/// <summary>
		/// The 10th and 50th deliveries and every hundredth give a milestone; the 150th gives none.
		/// </summary>
		[Theory]
		[InlineData(9, 10)]
		[InlineData(10, 0)]
		[InlineData(49, 50)]
		[InlineData(149, 0)]
		[InlineData(199, 200)]
		public void MilestoneIsTheTenthFiftiethAndEveryHundredth(int before, int milestone) {
			var d = new StatsData { Day = "2026-11-24", Deliveries = before };
			Assert.Equal(milestone, new Stats(d, () => CourierRig.Day).AddDelivery().Milestone);
		}

		[Theory]
		[InlineData(49, 0)]
		[InlineData(50, 1)]
		[InlineData(5000, 5)]
		public void RankFollowsTotal(int total, int rank) {
			// Rank starts at 50 in total: 49 gives rank 0 and 5000 gives rank 5.
			Assert.Equal(rank, new Stats(new StatsData { Total = total }, () => CourierRig.Day).Rank);
		}

		// SceneSheet's "오늘 10건 + 승진" shot: the 10th delivery of the day is total 1000.
		[Fact]
		public void TenthDeliveryAndTotal1000GiveGoldStampRankUpAndBell() {
			// RankShown 3 and the 1000th delivery give rank 4, so RankUp reports 4 and the stored
			// rank moves to 4.
			var r = new CourierRig(new StatsData { Day = "2026-11-24", Deliveries = 9, Total = 999, RankShown = 3 });
			r.C.OnCopy(new Parcel { Kind = ParcelKind.Rich, Seq = 1 }, false, false, 0);
			r.Run(0, 1);
			var d = r.C.OnPaste(1, true, false);
			Assert.Equal(10, d.Milestone);
			Assert.True(d.Gold);
			Assert.Equal(4, d.RankUp);
			Assert.Equal("지점장", r.C.Stats.RankName);
			Assert.Equal(4, r.Data.RankShown);
			r.C.Aim(d, new PointF(1000, 700), "gui", false, false, 1);
			Assert.Equal(Courier.RankShow, Courier.ShowTime(d));
			double land = 1 + d.FlightTime;
			// The doorbell sounds after the parcel lands, between 0.25 and 0.4 seconds later.
			r.Run(1, land + 0.25);
			Assert.False(r.Sounded(Snd.Doorbell));
			r.Run(land + 0.25, land + 0.4);
			Assert.True(r.Sounded(Snd.Doorbell));
			// Shown once: the next delivery brings no promotion.
			Assert.Equal(-1, r.C.OnPaste(2, true, false).RankUp);
		}

		// A quiet paste plays nothing, so the promotion waits for one that plays.
		[Fact]
		public void QuietPasteKeepsTheRankUpForLater() {
			var r = new CourierRig(new StatsData { Day = "2026-11-24", Total = 999, RankShown = 3 });
			r.C.OnCopy(new Parcel { Kind = ParcelKind.Text, Seq = 1 }, false, true, 0);
			// A quiet paste returns no delivery, so RankShown stays at 3.
			Assert.Null(r.C.OnPaste(1, true, true));
			Assert.Equal(3, r.Data.RankShown);
			Assert.Equal(4, r.C.OnPaste(2, true, false).RankUp);
		}

		[Theory]
		[InlineData(double.NaN)]
		[InlineData(double.PositiveInfinity)]
		[InlineData(-1.5)]
		public void NormalizeClampsWhatAHandEditCanBreak(double distance) {
			// Every count is negative and the distance is NaN, infinite or negative, and each one
			// clamps to zero.
			var d = new StatsData { Copies = -1, Deliveries = -2, Distance = distance, Yesterday = -3, Total = -4, BestCount = -5, RankShown = -6 };
			d.Normalize();
			Assert.Equal(new double[] { 0, 0, 0, 0, 0, 0, 0 }, new double[] { d.Copies, d.Deliveries, d.Distance, d.Yesterday, d.Total, d.BestCount, d.RankShown });
		}
	}
}
