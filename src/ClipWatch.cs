using System.Linq;

namespace CopyCourier {
	// Gathers clipboard notifications into batches and decides what each batch was. A program
	// that sets several formats one by one raises a notification for each: App resolves a batch
	// 200 ms after its last accepted notification.
	public sealed class ClipWatch {
		// A batch stops taking notifications this long after it began, so a program that keeps
		// rewriting the clipboard cannot hold the resolution off for ever.
		const double MaxBatch = 1.0;
		// The same formats from the same owner this soon after the last copy, with no paste in
		// between, are the same copy again (Ctrl+C pressed twice, or the owner setting its data
		// anew), not a new parcel.
		const double DupeWindow = 1.0;

		uint seq;
		double start;
		uint[] lastFormats;
		int lastOwner;
		double lastAt;

		public bool Pending { get; private set; }
		public int Phantoms { get; private set; }

		// Marks seq as handled, so it never makes a parcel, and drops any pending batch.
		public void Prime(uint seq) {
			this.seq = seq;
			Pending = false;
		}

		// True when the notification is taken into the batch; the first one starts it.
		public bool Notify(double now) {
			if (!Pending) { Pending = true; start = now; return true; }
			return now - start < MaxBatch;
		}

		// A used copy is done with: the next copy is new even when it looks the same.
		public void NotePaste() { lastFormats = null; }

		public ClipDecision Resolve(ClipSnapshot s, KnownFormats known, double now) {
			Pending = false;
			ClipDecision d = new ClipDecision { Type = ClipEventType.Same, Seq = s.Seq, BatchStart = start, Class = ClipKinds.Classify(s.Formats, s.Count, known), OwnerPid = s.OwnerPid };
			// A primed or unchanged sequence is a phantom: nothing changed.
			if (s.Seq == seq) { Phantoms++; return d; }
			seq = s.Seq;
			if (d.Class.Kind == ParcelKind.None) { d.Type = ClipEventType.Empty; lastFormats = null; return d; }
			bool again = lastFormats != null && s.Formats != null && s.OwnerPid == lastOwner && now - lastAt <= DupeWindow && s.Formats.SequenceEqual(lastFormats);
			d.Type = again ? ClipEventType.Dupe : ClipEventType.New;
			lastFormats = s.Formats;
			lastOwner = s.OwnerPid;
			lastAt = now;
			return d;
		}
	}

	// A screenshot key arms the mark; the first image copy within the courier's hide time after it
	// is the screenshot.
	public sealed class ShotMark {
		double armed = double.NegativeInfinity;

		public void Arm(double now) { armed = now; }

		public bool Take(bool isImage, double at) {
			if (!isImage || at - armed > Courier.HideTime) return false;
			armed = double.NegativeInfinity;
			return true;
		}
	}
}
