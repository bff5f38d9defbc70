using System;
using System.Globalization;

namespace CopyCourier {
    // 통계 원본 — Settings 가 이 객체를 그대로 읽고 저장한다.
    public sealed class StatsData {
        public string Day = "";           // yyyy-MM-dd, the day the today counters belong to
        public int Copies;
        public int Deliveries;
        public double Distance;           // metres
        public int Yesterday;
        public int Total;
        public int BestCount;
        public string BestDay = "";
        public int RankShown;

        /// <summary>
        /// Clamps what a hand-edited file could break: counts below zero become zero, and so does a
        /// distance that is negative or not a number.
        /// </summary>
        public void Normalize() {
            Copies = Math.Max(0, Copies);
            Deliveries = Math.Max(0, Deliveries);
            if (double.IsNaN(Distance) || double.IsInfinity(Distance) || Distance < 0) Distance = 0;
            Yesterday = Math.Max(0, Yesterday);
            Total = Math.Max(0, Total);
            BestCount = Math.Max(0, BestCount);
            RankShown = Math.Max(0, RankShown);
        }
    }

    // 오늘·누적 배달 기록과 직급. 숫자는 받은 StatsData 에 그대로 쌓는다.
    public sealed class Stats {
        public static readonly string[] RankNames = { "수습 기사", "택배 기사", "선임 기사", "팀장", "지점장", "택배왕" };
        // 각 직급이 시작되는 누적 배달 수
        static readonly int[] RankAt = { 0, 50, 200, 500, 1000, 5000 };

        readonly StatsData data;
        readonly Func<DateTime> clock;

        // Set by every change; App saves and clears it.
        public bool Dirty;

        /// <summary>
        /// Rolls at once, so counters left from an earlier day never show as today's.
        /// </summary>
        public Stats(StatsData data, Func<DateTime> clock) {
            this.data = data;
            this.clock = clock;
            Roll();
        }

        public int Today { get { return data.Deliveries; } }
        public int Total { get { return data.Total; } }
        // The best day so far, today included.
        public int Best { get { return Math.Max(data.BestCount, data.Deliveries); } }
        public double DistanceToday { get { return data.Distance; } }

        public int Rank {
            get { int r = 0; while (r + 1 < RankAt.Length && data.Total >= RankAt[r + 1]) r++; return r; }
        }
        public string RankName { get { return RankNames[Rank]; } }

        /// <summary>
        /// Screen pixels at the given scale as metres on a 96-dpi screen (one inch is 0.0254 m).
        /// </summary>
        public static double Metres(double pixels, float scale) { return pixels / scale / 96 * 0.0254; }

        // 1 km 미만은 m, 그 이상은 km
        public static string FormatDistance(double metres) {
            return metres < 1000 ? metres.ToString("0.0") + " m" : (metres / 1000).ToString("0.00") + " km";
        }

        public void AddCopy() {
            Roll();
            data.Copies++;
            Dirty = true;
        }

        /// <summary>
        /// Milestone is today's count when it is 10, 50 or a multiple of 100, else 0. RankUp is the
        /// rank reached when it is above the last rank shown, else -1; it keeps coming until
        /// MarkRankShown records it.
        /// </summary>
        public DeliveryNote AddDelivery() {
            Roll();
            data.Deliveries++;
            data.Total++;
            Dirty = true;
            int n = data.Deliveries, rank = Rank;
            DeliveryNote note;
            note.Today = n;
            note.Milestone = n == 10 || n == 50 || n % 100 == 0 ? n : 0;
            note.RankUp = rank > data.RankShown ? rank : -1;
            return note;
        }

        public void AddDistance(double metres) {
            Roll();
            data.Distance += metres;
            Dirty = true;
        }

        public void MarkRankShown(int rank) {
            data.RankShown = Math.Max(data.RankShown, rank);
            Dirty = true;
        }

        /// <summary>
        /// On a new day the old day's deliveries become Yesterday (0 when that day was not the day
        /// before), a new best day is kept, and today's counters restart.
        /// </summary>
        public void Roll() {
            DateTime now = clock();
            string today = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            if (data.Day == today) return;
            if (data.Deliveries > data.BestCount) { data.BestCount = data.Deliveries; data.BestDay = data.Day; }
            data.Yesterday = data.Day == now.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ? data.Deliveries : 0;
            data.Day = today;
            data.Copies = 0;
            data.Deliveries = 0;
            data.Distance = 0;
            Dirty = true;
        }
    }
}
