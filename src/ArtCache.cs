/*
 * Caches rendered sprites under a key made of a name string and a scale bucket, building each
 * sprite on a miss through a factory drawn at the snapped scale. The bucket recency list keeps at
 * most MaxScales scales; EndFrame drops older scales not used in the current frame and releases
 * digit-bearing entries the frame did not use. Going over Capacity retires the least recently used
 * entries down to 90. Retired sprites leave the lookup at once but are disposed only by
 * FlushRetired or Dispose. NewFrame must advance the frame counter before drawing so the frame
 * checks in EndFrame tell this frame's use from older use.
 */
using System;
using System.Collections.Generic;

namespace CopyCourier {
	public sealed class ArtCache : IDisposable {
		public const int MaxScales = 3;
		public const int Capacity = 120;

		/// <summary>
		/// Used is a cache-wide counter for least-recently-used trimming, Frame is the frame number
		/// at last use, and Numbered marks text containing a digit.
		/// </summary>
		sealed class Entry { public Sprite Sprite; public int Bucket; public long Used; public long Frame; public bool Numbered; }

		readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
		/// <summary>
		/// Ordered from least to most recently touched; the last element is the newest scale.
		/// </summary>
		readonly List<int> buckets = new List<int>();
		/// <summary>
		/// Holds the frame in which each bucket was last touched, so DropScales can spare scales
		/// drawn this frame.
		/// </summary>
		readonly Dictionary<int, long> bucketFrame = new Dictionary<int, long>();
		long tick;
		long frame;
		/// <summary>
		/// Sprites out of the lookup but not yet disposed; FlushRetired empties it.
		/// </summary>
		readonly List<Sprite> retired = new List<Sprite>();

		public int Count { get { return entries.Count; } }
		public int Scales { get { return buckets.Count; } }
		public int Retired { get { return retired.Count; } }

		/// <summary>
		/// Returns the scale actually drawn: 1.13 gives 22.6, rounded to 23, so 1.15; 0 or NaN
		/// gives 1.0; 10 is clamped to bucket 80, so 4.0.
		/// </summary>
		public static float Snap(float scale) {
			if (float.IsNaN(scale) || scale <= 0) scale = 1f;
			return Bucket(scale) / 20f;
		}

		// Scale in steps of 0.05, clamped to 0.5 through 4.0.
		static int Bucket(float scale) {
			if (float.IsNaN(scale) || scale <= 0) scale = 1f;
			return Math.Max(10, Math.Min(80, (int)Math.Round(scale * 20f)));
		}

		public Sprite Parcel(Shape shape, Sticker sticker, bool striped, bool open, float scale) {
			// Shape value 2, sticker value 1, striped and closed give "p2.1s"; each flag
			// combination is its own entry.
			string k = "p" + (int)shape + "." + (int)sticker + (striped ? "s" : "") + (open ? "o" : "");
			return Get(k, scale, false, s => ParcelArt.Sprite(shape, sticker, striped, open, s));
		}

		public Sprite Bit(BitKind kind, float scale) {
			return Get("b" + (int)kind, scale, false, s => ParcelArt.BitSprite(kind, s));
		}

		public Sprite Stamp(string text, bool gold, float scale) {
			return Get("s" + (gold ? "g" : "r") + text, scale, HasDigit(text), s => StampArt.Stamp(text, gold, s));
		}

		public Sprite Label(string text, bool grey, float scale) {
			return Get("l" + (grey ? "g" : "w") + text, scale, HasDigit(text), s => StampArt.Label(text, grey, s));
		}

		public Sprite Banner(string text, float scale) {
			return Get("n" + text, scale, HasDigit(text), s => StampArt.Banner(text, s));
		}

		// Text with a digit changes often; such sprites are released once a
		// frame no longer uses them.
		static bool HasDigit(string text) {
			foreach (char c in text)
				if (c >= '0' && c <= '9') return true;
			return false;
		}

		/// <summary>
		/// Touch runs even on a hit so the scale stays newest. The key is name@bucket, so a truck
		/// at 1.5 is "t@30". At 121 entries the 31 least recently used are retired; the new entry
		/// has the highest tick and stays.
		/// </summary>
		Sprite Get(string name, float scale, bool numbered, Func<float, Sprite> make) {
			int b = Bucket(scale);
			Touch(b);
			string key = name + "@" + b;
			Entry e;
			if (entries.TryGetValue(key, out e)) {
				e.Used = ++tick;
				e.Frame = frame;
				return e.Sprite;
			}
			e = new Entry { Sprite = make(b / 20f), Bucket = b, Used = ++tick, Frame = frame, Numbered = numbered };
			entries[key] = e;
			if (entries.Count > Capacity) TrimOldest(90);
			return e.Sprite;
		}

		public void NewFrame() { frame++; }

		public void EndFrame() {
			DropScales(MaxScales, true);
			ReleaseNumbered();
		}

		void Touch(int b) {
			bucketFrame[b] = frame;
			int i = buckets.IndexOf(b);
			// Already the newest scale: nothing to reorder.
			if (i == buckets.Count - 1 && i >= 0) return;
			if (i >= 0)
				buckets.RemoveAt(i);
			buckets.Add(b);
			// Before the first NewFrame no scale can count as used this frame, so older scales are
			// dropped at once.
			if (frame == 0)
				DropScales(MaxScales, false);
		}

		public void TrimScales() { DropScales(MaxScales, false); }

		/// <summary>
		/// Walks from the oldest scale; removed advances only past spared buckets. With buckets
		/// [10,20,30,40], keep 3 and bucket 10 used this frame, 10 is skipped and 20 removed,
		/// leaving three.
		/// </summary>
		void DropScales(int keep, bool spare) {
			int removed = 0;
			while (removed < buckets.Count && buckets.Count > keep) {
				int b = buckets[removed];
				if (spare && frame > 0) {
					long f;
					if (bucketFrame.TryGetValue(b, out f) && f == frame) { removed++; continue; }
				}
				buckets.RemoveAt(removed);
				bucketFrame.Remove(b);
				List<string> doomed = new List<string>();
				foreach (var p in entries)
					if (p.Value.Bucket == b) doomed.Add(p.Key);
				foreach (string key in doomed) Retire(key);
			}
		}

		/// <summary>
		/// Unlike DropNumbered, disposes at once instead of retiring. Keys are gathered first
		/// because the dictionary cannot change while being enumerated.
		/// </summary>
		public void ReleaseNumbered() {
			List<string> doomed = null;
			foreach (var p in entries) {
				if (!p.Value.Numbered || p.Value.Frame == frame) continue;
				if (doomed == null) doomed = new List<string>();
				doomed.Add(p.Key);
			}
			if (doomed == null) return;
			foreach (string key in doomed) {
				Entry e = entries[key];
				entries.Remove(key);
				if (e.Sprite != null) e.Sprite.Dispose();
			}
		}

		/// <summary>
		/// Sorts a snapshot by Used ascending and retires the first Count minus keep entries.
		/// </summary>
		void TrimOldest(int keep) {
			List<KeyValuePair<string, Entry>> all = new List<KeyValuePair<string, Entry>>(entries);
			all.Sort((a, b) => a.Value.Used.CompareTo(b.Value.Used));
			for (int i = 0; i < all.Count - keep; i++) Retire(all[i].Key);
		}

		// Disposal waits for FlushRetired: the sprite may still be in use.
		void Retire(string key) {
			Entry e;
			// A key already gone is ignored, so retiring twice does nothing.
			if (!entries.TryGetValue(key, out e)) return;
			entries.Remove(key);
			if (e.Sprite != null) retired.Add(e.Sprite);
		}

		// Numbered sprites are retired, not disposed: the screen may still hold them.
		public void DropNumbered() {
			List<string> doomed = null;
			foreach (var p in entries)
				if (p.Value.Numbered) { if (doomed == null) doomed = new List<string>(); doomed.Add(p.Key); }
			if (doomed != null)
				foreach (string key in doomed) Retire(key);
		}

		/// <summary>
		/// Callers must call this only once no retired sprite is still drawn.
		/// </summary>
		public void FlushRetired() {
			foreach (Sprite s in retired) s.Dispose();
			retired.Clear();
		}

		/// <summary>
		/// Live sprites join the retired list, so one flush disposes both groups.
		/// </summary>
		public void Dispose() {
			foreach (Entry e in entries.Values)
				if (e.Sprite != null) retired.Add(e.Sprite);
			entries.Clear();
			buckets.Clear();
			FlushRetired();
		}

		public Sprite Crew(CrewPose pose, bool faceLeft, float scale) {
			return Get("c" + (int)pose + (faceLeft ? "l" : "r"), scale, false, s => CrewArt.Person(pose, faceLeft, s));
		}

		public Sprite Truck(float scale) { return Get("t", scale, false, TruckArt.Truck); }
		/// <summary>
		/// Keeps phase in 0 to 3 even when negative: -1 gives ((-1 % 4) + 4) % 4 = 3.
		/// </summary>
		public Sprite Belt(int phase, float scale) { int p = ((phase % 4) + 4) % 4; return Get("v" + p, scale, false, s => TruckArt.Belt(p, s)); }
		public Sprite Bin(int colour, bool front, float scale) { return Get("i" + colour + (front ? "f" : "b"), scale, false, s => TruckArt.Bin(colour, front, s)); }
	}
}
