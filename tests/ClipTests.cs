/*
 * Feeds hand-built clipboard snapshots and key events with explicit times in seconds into the
 * decision helpers, so every rule is checked without a real clipboard, keyboard or clock. Snap
 * builds a snapshot whose Count equals its format list, and Batch plays one notification followed
 * by a resolve 0.2 s later, the way a real change arrives. The ids in Known sit in the registered
 * range from 0xC000, apart from the standard ids 1 to 17 that the rows also use.
 */
using System.Linq;
using Xunit;

namespace CopyCourier.Tests {
	// The clipboard side of App.ResolveClip and App.OnKey: ClipWatch, ClipKinds, ShotMark, KeyRules,
	// ModifierTracker and ClipRules.
	public class ClipTests {
		const int Html = 49300, Rtf = 49301, Png = 49302, Exclude = 49303, Ignore = 49304;
		static readonly KnownFormats Known = new KnownFormats { Html = Html, Rtf = Rtf, Png = Png, ExcludeFromMonitor = Exclude, ViewerIgnore = Ignore };
		/// <summary>
		/// xUnit builds a new test object per test, so each test starts with a fresh watch.
		/// </summary>
		readonly ClipWatch watch = new ClipWatch();

		static ClipSnapshot Snap(uint seq, int owner, params int[] formats) {
			return new ClipSnapshot { Seq = seq, Formats = formats.Select(f => (uint)f).ToArray(), Count = formats.Length, OwnerPid = owner };
		}

		ClipDecision Batch(double at, ClipSnapshot s) {
			watch.Notify(at);
			return watch.Resolve(s, Known, at + 0.2);
		}

		[Fact]
		public void BatchesResolveToPhantomEmptyAndNew() {
			// Prime(5) records sequence 5 as already seen, so a batch that still reads 5 is Same
			// and is counted as a phantom; 6 with no formats is Empty, and 7 holding 13
			// (CF_UNICODETEXT) and 1 is New Text.
			watch.Prime(5);
			Assert.Equal(ClipEventType.Same, Batch(0, Snap(5, 100, 13)).Type);
			Assert.Equal(1, watch.Phantoms);
			Assert.False(watch.Pending);
			Assert.Equal(ClipEventType.Empty, Batch(1, Snap(6, 100)).Type);
			var d = Batch(2, Snap(7, 100, 13, 1));
			Assert.Equal(ClipEventType.New, d.Type);
			Assert.Equal(7u, d.Seq);
			Assert.Equal(2, d.BatchStart);
			Assert.Equal(ParcelKind.Text, d.Class.Kind);
			Assert.Equal(100, d.OwnerPid);
			// The sequence has not moved past 7, so this is Same, not Dupe.
			Assert.Equal(ClipEventType.Same, Batch(3, Snap(7, 100, 13, 1)).Type);
		}

		// After a copy at 0.2 from owner 100: the same formats again are a dupe only from the same
		// owner, within a second, with no paste in between.
		[Theory]
		[InlineData(100, 0.8, false, false, ClipEventType.Dupe)]
		[InlineData(100, 1.1, false, false, ClipEventType.New)]
		[InlineData(200, 0.5, false, false, ClipEventType.New)]
		[InlineData(100, 0.5, true, false, ClipEventType.New)]
		[InlineData(100, 0.5, false, true, ClipEventType.New)]
		public void DupeNeedsSameOwnerFormatsAndNoPasteWithinASecond(int owner, double at, bool paste, bool otherFormats, ClipEventType type) {
			// The second batch at 0.8 resolves at 1.0, 0.8 s after the first resolve at 0.2; at
			// 1.1 it resolves at 1.3, 1.1 s later, and so counts as New. Each other row changes
			// one condition: the owner, a paste, or an added Html format.
			Batch(0, Snap(1, 100, 13, 1));
			if (paste) watch.NotePaste();
			Assert.Equal(type, Batch(at, otherFormats ? Snap(2, owner, 13, 1, Html) : Snap(2, owner, 13, 1)).Type);
		}

		[Fact]
		public void BatchTakesNotificationsForOneSecond() {
			// Notify accepts 10.99 but not exactly 11, so a batch covers a half-open second and
			// BatchStart stays 10; after the resolve a new notification is taken, and Prime clears
			// what is pending.
			Assert.True(watch.Notify(10));
			Assert.True(watch.Notify(10.99));
			Assert.False(watch.Notify(11));
			Assert.Equal(10, watch.Resolve(Snap(1, 100, 13), Known, 11.2).BatchStart);
			Assert.True(watch.Notify(11.3));
			watch.Prime(2);
			Assert.False(watch.Pending);
		}

		[Theory]
		[InlineData(ParcelKind.Text, 13, 1, 7)]
		[InlineData(ParcelKind.Rich, 13, Html)]
		[InlineData(ParcelKind.Rich, 2, 13, Rtf)]
		[InlineData(ParcelKind.Image, 8, 2, 17)]
		[InlineData(ParcelKind.Image, Png)]
		[InlineData(ParcelKind.Text, 8, 13)]   // a document with a rendered picture
		[InlineData(ParcelKind.Files, 15, 13, 8)]
		[InlineData(ParcelKind.Sealed, 13, 15, Exclude)]
		[InlineData(ParcelKind.Sealed, Ignore, Html)]
		[InlineData(ParcelKind.Mystery, 49999)]
		public void ClassifiesByFormatsInOrder(ParcelKind kind, params int[] formats) {
			// By the standard names, 15 is CF_HDROP, 8 CF_DIB, 2 CF_BITMAP and 17 CF_DIBV5: files
			// win over text and pictures, Exclude or Ignore anywhere seals the parcel, and a lone
			// unknown registered id is Mystery.
			Assert.Equal(kind, ClipKinds.Classify(formats.Select(f => (uint)f).ToArray(), formats.Length, Known).Kind);
		}

		[Theory]
		[InlineData(0, ParcelKind.None, false)]
		[InlineData(9, ParcelKind.Text, false)]
		[InlineData(10, ParcelKind.Text, true)]
		public void CountMakesEmptyOrBig(int count, ParcelKind kind, bool big) {
			// A count of 0 gives None whatever formats are listed; from 10 formats upward the
			// parcel is Big, and 9 is not.
			var c = ClipKinds.Classify(new uint[] { 13 }, count, Known);
			Assert.Equal(kind, c.Kind);
			Assert.Equal(big, c.Big);
		}

		// Ctrl+X at lastCut; App.CutKeyWindow is 1 s.
		[Theory]
		[InlineData(10.8, 10, double.NegativeInfinity, true)]
		[InlineData(10.8, 10, 10.9, true)]
		[InlineData(10.8, 10, 10.5, false)]
		[InlineData(11.2, 10, double.NegativeInfinity, false)]
		[InlineData(10.8, double.NegativeInfinity, double.NegativeInfinity, false)]
		public void CutKeyMarksTheCopyUnlessAPlainCopyCameAfter(double at, double lastCut, double lastPlain, bool cut) {
			// A plain copy at 10.9, after the copy time of 10.8, does not cancel the cut, but one
			// at 10.5, between the cut at 10 and the copy, does; 11.2 is 1.2 s after the cut and
			// outside the window.
			Assert.Equal(cut, KeyRules.IsCut(at, lastCut, lastPlain, App.CutKeyWindow));
		}

		[Fact]
		public void ShotMarkTakesOneImageWithinTheHideTime() {
			// After Arm(10), a non-image is ignored and an image at 15.1 is refused without using
			// up the mark, so one at 15 still takes it; a second image then finds the mark spent.
			var m = new ShotMark();
			Assert.False(m.Take(true, 0));
			m.Arm(10);
			Assert.False(m.Take(false, 11));
			Assert.False(m.Take(true, 15.1));
			Assert.True(m.Take(true, 15));
			Assert.False(m.Take(true, 15));
		}

		[Theory]
		[InlineData(false, false, 200, 100, null, true)]
		[InlineData(true, false, 200, 100, null, false)]
		[InlineData(false, true, 200, 100, null, false)]
		[InlineData(false, false, 0, 100, null, false)]
		[InlineData(false, false, 200, 0, null, false)]
		[InlineData(false, false, 100, 100, null, false)]
		[InlineData(false, false, 200, 100, new[] { 100, 200 }, false)]
		[InlineData(false, false, 200, 100, new[] { 100, 300 }, true)]
		public void IncomingOnlyFromOutsideTheForegroundFamily(bool keyed, bool shot, int owner, int fg, int[] family, bool incoming) {
			// Keyed or screenshot copies never count; an owner or foreground pid of 0, the same
			// pid, or an owner inside the foreground's family list also rule a copy out.
			Assert.Equal(incoming, ClipRules.IsIncoming(keyed, shot, owner, fg, family));
		}

		[Theory]
		[InlineData(0x43, false, true, false, false, false, ChordKind.Copy)]
		[InlineData(0x56, true, true, false, false, false, ChordKind.Paste)]
		[InlineData(0x58, false, true, false, false, false, ChordKind.Cut)]
		[InlineData(0x58, true, true, false, false, false, ChordKind.Typing)]
		[InlineData(0x2D, false, true, false, false, true, ChordKind.Copy)]
		[InlineData(0x2D, false, true, false, false, false, ChordKind.Typing)]   // numpad 0
		[InlineData(0x2D, true, false, false, false, true, ChordKind.Paste)]
		[InlineData(0x2E, true, false, false, false, true, ChordKind.Cut)]
		[InlineData(0x43, false, true, true, false, false, ChordKind.None)]
		[InlineData(0x53, true, false, false, true, false, ChordKind.Screenshot)]
		[InlineData(0x53, false, false, false, true, false, ChordKind.None)]
		[InlineData(0x2C, false, false, false, false, false, ChordKind.Screenshot)]
		[InlineData(0x46, false, true, false, false, false, ChordKind.Sort)]
		[InlineData(0x26, false, true, false, false, true, ChordKind.ClimbUp)]
		[InlineData(0x28, false, true, false, false, true, ChordKind.ClimbDown)]
		[InlineData(0x0D, false, false, false, false, false, ChordKind.Throw)]
		[InlineData(0xA2, false, true, false, false, false, ChordKind.Modifier)]
		[InlineData(0x41, true, false, false, false, false, ChordKind.Typing)]
		public void ClassifiesKeys(int vk, bool shift, bool ctrl, bool alt, bool win, bool ext, ChordKind kind) {
			// Ctrl+Insert copies only with the extended flag, since without it the key is numpad
			// 0; Shift+Insert pastes and Shift+Delete cuts, Alt cancels Ctrl+C, and S counts as a
			// screenshot only with both Shift and Win.
			Assert.Equal(kind, KeyRules.Classify(new KeyStroke { Vk = vk, Shift = shift, Ctrl = ctrl, Alt = alt, Win = win, Extended = ext }));
		}

		// Left and right modifiers are held apart: releasing the left Ctrl leaves the right one down.
		[Fact]
		public void TrackerKeepsLeftAndRightModifiersApart() {
			var t = new ModifierTracker();
			// The extended Ctrl is the right one; the release at 0.1 is of the left one, and a
			// modifier event returns no stroke.
			t.Feed(0x11, 0x1D, true, false, 0);
			Assert.Null(t.Feed(0x11, 0x1D, false, true, 0.1));
			Assert.True(t.Feed(0x43, 0x2E, false, false, 0.2).Ctrl);
			// The same C again with no release in between is reported as a repeat.
			Assert.True(t.Feed(0x43, 0x2E, false, false, 0.3).Repeat);
			t.Feed(0x11, 0x1D, true, true, 0.4);
			Assert.False(t.Feed(0x43, 0x2E, false, false, 0.5).Ctrl);
			// Scan code 0x36 without the extended flag marks the right Shift.
			t.Feed(0x10, 0x36, false, false, 0.6);
			Assert.True(t.IsDown(VK.RShift));
		}

		// A Ctrl whose release was lost is dropped once held over a second and not really down.
		[Theory]
		[InlineData(0.5, false, true)]
		[InlineData(1.5, false, false)]
		[InlineData(1.5, true, true)]
		public void ReconcileDropsALostRelease(double at, bool reallyDown, bool ctrl) {
			var t = new ModifierTracker();
			// The Ctrl press at 0 is never released; at 0.5 it is kept, at 1.5 it is dropped
			// unless the callback reports the key really down.
			t.Feed(0x11, 0x1D, false, false, 0);
			Assert.Equal(ctrl, t.FeedReconciled(0x43, 0x2E, false, false, at, vk => reallyDown).Ctrl);
		}
	}
}
