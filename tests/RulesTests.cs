using System;
using System.Drawing;
using Xunit;

namespace CopyCourier.Tests {
	// Targeting, SkitLayout, ZOrder and Startup as App and Courier use them.
	public class RulesTests {
		static CaretInfo Info(string src, int x) { return new CaretInfo { Point = new Point(x, 300), Height = 20, Source = src }; }

		// The caret wins over the focused element, which wins over the mouse or window fallback.
		[Theory]
		[InlineData(true, true, true, "gui", 1)]
		[InlineData(false, true, true, "element", 2)]
		[InlineData(false, false, true, "mouse", 3)]
		[InlineData(false, false, false, "none", 0)]
		public void ChooseFallsBackFromCaretToElementToMouse(bool caret, bool element, bool fallback, string src, int x) {
			var r = new CaretReport {
				Caret = caret ? Info("gui", 1) : null, Element = element ? Info("element", 2) : null,
				Fallback = fallback ? Info("mouse", 3) : null, TextInput = true, Field = new Rectangle(0, 290, 400, 20) };
			var a = Targeting.Choose(r);
			Assert.Equal(src, a.Src);
			Assert.Equal(x, a.Point.X);
			Assert.Equal(x > 0, a.Text);
		}

		// A throw stage at the caret (1000, 700): it turns round near the right edge of the work area
		// or of the caret's field, goes below a line at the top, and always stays in the work area.
		[Theory]
		[InlineData(2560f, 0f, 700f, false, false)]
		[InlineData(1060f, 0f, 700f, true, false)]
		[InlineData(2560f, 1050f, 700f, true, false)]
		[InlineData(2560f, 0f, 30f, false, true)]
		public void StageMirrorsAtTheRightEdgeAndStaysInside(float workRight, float fieldRight, float y, bool mirror, bool below) {
			var work = new RectangleF(0, 0, workRight, 1400);
			var field = fieldRight > 0 ? RectangleF.FromLTRB(600, y - 10, fieldRight, y + 10) : RectangleF.Empty;
			var p = SkitLayout.Place(SkitKind.Throw, new PointF(1000, y), 20, field, 1, work);
			Assert.Equal(mirror, p.Mirror);
			Assert.Equal(below, p.Below);
			Assert.Equal(1000f, p.Origin.X);
			Assert.True(work.Contains(p.Box), p.Box.ToString());
		}

		// Near the right edge the sort stage is mirrored and pushed back inside through Courier.
		[Fact]
		public void SortAtTheRightEdgeIsMirroredInsideTheWorkArea() {
			var r = new CourierRig();
			int tag;
			r.C.OnSkitKey(ChordKind.Sort, 0, true, false, out tag);
			r.C.AimSkit(tag, new PointF(1900, 700), 20, "gui", false, 0);
			var p = r.C.SkitByTag(tag).Place;
			Assert.True(p.Mirror);
			Assert.True(r.W.WorkArea(PointF.Empty).Contains(p.Box), p.Box.ToString());
		}

		[Fact]
		public void FieldFarFromTheCaretIsNotUsed() {
			Assert.True(SkitLayout.UsableField(new RectangleF(100, 100, 200, 20), new PointF(303, 110), 1));
			Assert.False(SkitLayout.UsableField(new RectangleF(100, 100, 200, 20), new PointF(400, 110), 1));
		}

		[Theory]
		[InlineData(false, true, 5, 5, true)]
		[InlineData(true, true, 5, 5, false)]
		[InlineData(true, true, 5, 6, true)]
		[InlineData(false, false, 5, 3, false)]
		public void OverlayIsRaisedForANewParkingWalkOrDelivery(bool wasParking, bool parking, int last, int max, bool raise) {
			Assert.Equal(raise, ZOrder.RaiseDue(wasParking, parking, last, max));
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void FailedStartIsUndoneAndRethrown(bool fails) {
			int undone = 0;
			Action start = () => { if (fails) throw new InvalidOperationException("start"); };
			if (fails) Assert.Throws<InvalidOperationException>(() => Startup.Guard(start, () => undone++));
			else Startup.Guard(start, () => undone++);
			Assert.Equal(fails ? 1 : 0, undone);
		}
	}
}
