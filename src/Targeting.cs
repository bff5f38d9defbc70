namespace CopyCourier {
	public static class Targeting {
		// The best point of a probe answer: the caret, else the focused element, else the fallback
		// (mouse or window). Src is "none" when the answer holds none of them.
		public static AimChoice Choose(CaretReport r) {
			CaretInfo c = r.Caret ?? r.Element ?? r.Fallback;
			if (c == null) return new AimChoice { Src = "none" };
			return new AimChoice { Point = c.Point, Src = c.Source, Height = c.Height, Text = r.TextInput, Field = r.Field };
		}
	}
}
