/*
 * Holds one probe's answer: caret points with their source and height, the field rectangle and
 * input flags, plus the rule that rejects carets far outside the window.
 */
using System.Drawing;

namespace CopyCourier {
	public sealed class CaretInfo {
		public Point Point;
		public int Height;
		public string Source;

		public bool Precise { get { return Source == "gui" || Source == "msaa" || Source == "uia"; } }
		/// <summary>
		/// Height / 2 uses integer division, so Top is the rounded-down upper edge.
		/// </summary>
		public int Top { get { return Point.Y - Height / 2; } }

		// A caret well outside the foreground window is not believed.
		public static bool Plausible(Point p, Rectangle window) {
			// An empty window accepts any point. Otherwise the window grows by 60 on each side:
			// (0,0,800,600) accepts x from −60 to 859.
			if (window.Width <= 0 || window.Height <= 0) return true;
			Rectangle near = window;
			near.Inflate(60, 60);
			return near.Contains(p);
		}
	}

	public sealed class CaretReport {
		public int Tag;
		public bool Second;
		public CaretInfo Caret;
		public CaretInfo Element;
		public CaretInfo Fallback;
		public Rectangle Field;
		public bool Password;
		public bool Unknown;
		public bool TextInput;
		public bool AskedUia;
		public bool Explorer;
		public double Millis;

		public CaretReport For(int tag, bool second) {
			// A shallow copy: the CaretInfo objects are shared among all copies.
			CaretReport copy = (CaretReport)MemberwiseClone();
			copy.Tag = tag;
			copy.Second = second;
			return copy;
		}
	}
}
