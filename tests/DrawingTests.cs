using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

namespace CopyCourier.Tests {
	// The --render and --icon jobs as Program runs them, and the rules World, Scene and Ease keep.
	public class DrawingTests {
		const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;
		static object Call(Type t, string name, params object[] a) { return t.GetMethod(name, Hidden).Invoke(null, a); }
		static int Const(Type t, string name) { return (int)t.GetField(name, Hidden).GetValue(null); }
		static int Count(Type t, string list) { return ((IList)Call(t, list)).Count; }

		static int Main(params string[] args) { return (int)Call(typeof(Options).Assembly.GetType("CopyCourier.Program"), "Main", (object)args); }

		// Pixels in r that show art: away from the colour at r's bottom-right corner when grey
		// counts (a puff), else coloured ones only, as floors, guides and captions are grey.
		static int Inked(Bitmap b, Rectangle r, bool grey) {
			var d = b.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			var px = new int[r.Width * r.Height];
			for (int y = 0; y < r.Height; y++) Marshal.Copy(d.Scan0 + y * d.Stride, px, y * r.Width, r.Width);
			b.UnlockBits(d);
			int bg = px[px.Length - 1], n = 0;
			foreach (int p in px) {
				int lo = 255, hi = 0, off = 0;
				for (int s = 0; s < 24; s += 8) {
					int c = p >> s & 255;
					lo = Math.Min(lo, c); hi = Math.Max(hi, c); off += Math.Abs(c - (bg >> s & 255));
				}
				if (grey ? off > 60 : hi - lo > 48) n++;
			}
			return n;
		}

		// Both backgrounds of each sheet show art: every scene cell below its caption, every skit
		// strip (a strip's last frame may be over), each sheet column; the sizes are the layout's.
		[Fact]
		public void RenderWritesThreeLaidOutSheetsWithArtInEveryCell() {
			string dir = Path.Combine(Path.GetTempPath(), "cc-render-" + Guid.NewGuid().ToString("N"));
			try {
				Assert.Equal(0, Main("--render", dir));
				Type sheet = typeof(ArtSheet), scenes = typeof(ArtSheet).Assembly.GetType("CopyCourier.SceneSheet");
				int column = Const(sheet, "Column"), height;
				// As tall as its art: nothing is cut off, so the bottom margin stays empty.
				using (var b = new Bitmap(Path.Combine(dir, "sheet.png"))) {
					height = b.Height;
					for (int c = 0; c < 2; c++) Assert.Equal(0, Inked(b, new Rectangle(c * column, height - 20, column, 20), true));
				}
				Cells(Path.Combine(dir, "sheet.png"), new Size(2 * column, height), 1, 1, new Size(column, height), 0, 50000, false);
				// Render lays the shots out four to a row.
				int w = Const(scenes, "CellW"), h = Const(scenes, "CellH"), shots = Count(scenes, "Shots");
				Cells(Path.Combine(dir, "scenes.png"), new Size(w * 8, h * ((shots + 3) / 4)), 4, shots, new Size(w, h), 20, 500, true);
				int sw = Const(scenes, "SkitW"), sh = Const(scenes, "SkitH"), cols = Const(scenes, "SkitCols"), strips = Count(scenes, "Strips");
				Cells(Path.Combine(dir, "skits.png"), new Size(sw * cols * 2, sh * strips), 1, strips, new Size(sw * cols, sh), 20, 1500, false);
			} finally { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
		}

		// Each of the cells (cols to a row, on both sides) holds more than min art pixels below top.
		static void Cells(string path, Size size, int cols, int cells, Size cell, int top, int min, bool grey) {
			using (var b = new Bitmap(path)) {
				Assert.Equal(size, b.Size);
				for (int side = 0; side < 2; side++)
					for (int i = 0; i < cells; i++) {
						var r = new Rectangle((side * cols + i % cols) * cell.Width, i / cols * cell.Height + top, cell.Width, cell.Height - top);
						int n = Inked(b, r, grey);
						Assert.True(n > min, Path.GetFileName(path) + " cell " + i + " side " + side + ": " + n);
					}
			}
		}

		// Six PNG images behind a 6-byte header and 16-byte entries; 256 is written as 0.
		[Fact]
		public void IconWritesEverySizeAsAPngEntry() {
			string path = Path.Combine(Path.GetTempPath(), "cc-" + Guid.NewGuid().ToString("N") + ".ico");
			try {
				Assert.Equal(0, Main("--icon", path));
				byte[] f = File.ReadAllBytes(path);
				int[] sizes = { 16, 24, 32, 48, 64, 256 };
				Assert.Equal(new ushort[] { 0, 1, (ushort)sizes.Length }, new[] { BitConverter.ToUInt16(f, 0), BitConverter.ToUInt16(f, 2), BitConverter.ToUInt16(f, 4) });
				int next = 6 + 16 * sizes.Length;
				for (int i = 0; i < sizes.Length; i++) {
					int e = 6 + 16 * i, len = BitConverter.ToInt32(f, e + 8), off = BitConverter.ToInt32(f, e + 12);
					Assert.Equal(sizes[i] & 255, f[e]);
					Assert.Equal(sizes[i] & 255, f[e + 1]);
					Assert.Equal(32, BitConverter.ToUInt16(f, e + 6));
					Assert.Equal(next, off);
					using (var png = new Bitmap(new MemoryStream(f, off, len))) Assert.Equal(new Size(sizes[i], sizes[i]), png.Size);
					next += len;
				}
				Assert.Equal(f.Length, next);
			} finally { File.Delete(path); }
		}

		static Particle P(double life, double x = 0) { return new Particle { Kind = PKind.Dot, X = x, Life = life, Size = 2, Size2 = 2 }; }

		// Gravity then drag on the speed, then the move; a particle goes at its Life, the others stay.
		[Fact]
		public void StepMovesParticlesAndRemovesOnlyThoseAtTheEndOfLife() {
			var w = new World();
			var p = new Particle { Kind = PKind.Dot, X = 10, Y = 20, Vx = 100, Vy = -50, Gravity = 400, Drag = 2, Spin = 3, Life = 1 };
			w.Add(P(0.05)); w.Add(p); w.Add(P(0.05));
			w.Step(0.1);
			double k = Math.Exp(-0.2);
			Assert.Same(p, Assert.Single(w.Items));
			Assert.Equal(10 + 100 * k * 0.1, p.X, 9);
			Assert.Equal(20 + (-50 + 40) * k * 0.1, p.Y, 9);
			Assert.Equal(0.3, p.Angle, 9);
			w.Step(1);
			Assert.True(w.Empty);
		}

		// While frozen nothing ages or moves, a shorter freeze does not cut a longer one, and the
		// freeze and the shake both wear off in real time; Clear ends both.
		[Fact]
		public void FreezeHoldsParticlesUntilItWearsOff() {
			var w = new World();
			var p = P(0.05, 5);
			p.Vx = 10;
			w.Add(p);
			w.Freeze(0.5);
			w.Shake(4, 0.25);
			w.Step(0.25);
			Assert.False(w.Shaking);
			w.Freeze(0.125);
			w.Step(0.125);
			Assert.True(w.Frozen);
			w.Step(0.125);
			Assert.False(w.Frozen);
			Assert.Equal(5, p.X);
			Assert.Same(p, Assert.Single(w.Items));
			w.Step(0.125);
			Assert.True(w.Empty);
			w.Add(P(1)); w.Freeze(1); w.Shake(3, 1); w.Step(0.125);
			w.Clear();
			Assert.Equal(new[] { true, false, false, true }, new[] { w.Empty, w.Frozen, w.Shaking, w.ShakeOffset().IsEmpty });
		}

		// The offset stays within the amplitude still left, ShakeMargin covers it, and it ends at rest.
		[Fact]
		public void ShakeStaysWithinItsFadingAmplitudeAndEnds() {
			var w = new World();
			w.Shake(8, 0.5);
			bool moved = false;
			for (int i = 1; i <= 4; i++) {
				Assert.Equal(8, w.ShakeMargin);
				w.Step(0.125);
				var s = w.ShakeOffset();
				float left = 8 * (4 - i) / 4f + 1e-4f;
				Assert.InRange(Math.Abs(s.X), 0f, left);
				Assert.InRange(Math.Abs(s.Y), 0f, left);
				moved |= s.X != 0;
			}
			Assert.True(moved);
			Assert.False(w.Shaking);
			Assert.Equal(0, w.ShakeMargin);
			Assert.True(w.ShakeOffset().IsEmpty);
		}

		// How far each kind reaches from its centre.
		[Theory]
		[InlineData(PKind.Puff, 10)]
		[InlineData(PKind.Ring, 12)]
		[InlineData(PKind.Chunk, 4)]
		public void WorldReachBoxesEachKind(PKind kind, float r) {
			var w = new World();
			Assert.True(w.Reach().IsEmpty);
			w.Add(new Particle { Kind = kind, X = 100, Y = 50, Size = 4, Size2 = 10, Width = 4, Life = 1 });
			Assert.Equal(new RectangleF(100 - r, 50 - r, 2 * r, 2 * r), w.Reach());
		}

		// Particles and piles grow the box, a shake widens it; nothing up stays empty even while shaking.
		[Fact]
		public void SceneBoundsGrowWithEverythingUpAndStayEmptyWhenNothingIs() {
			using (var s = new Scene(new ArtCache())) {
				s.World.Shake(6, 1);
				Assert.True(s.Bounds().IsEmpty);
				s.World.Add(new Particle { Kind = PKind.Dot, X = 300, Y = 200, Size = 5, Size2 = 5, Life = 1 });
				s.Over.Add(new Placed { Poly = new[] { new PointF(-3, -4), new PointF(3, 4), new PointF(3, -4) }, X = 100, Y = 100, Sx = 2, Sy = 1 });
				float r = (5 + Placed.Edge / 2) * 2;
				var b = s.Bounds();
				Assert.Equal(100 - r - 6, b.Left, 3);
				Assert.Equal(100 - r - 6, b.Top, 3);
				Assert.Equal(311, b.Right, 3);
				Assert.Equal(211, b.Bottom, 3);
			}
		}

		// Piles and particles land at their place plus the offset; a zero scale is skipped, not thrown on.
		[Fact]
		public void RendererDrawsPilesAndParticlesShiftedByTheOffset() {
			var w = new World();
			w.Add(new Particle { Kind = PKind.Puff, X = 20, Y = 20, Size = 6, Size2 = 6, Life = 1, Color = Color.Red });
			var box = new[] { new PointF(-5, -5), new PointF(5, -5), new PointF(5, 5), new PointF(-5, 5) };
			var under = new List<Placed> { new Placed { Poly = box, Fill = Color.Lime, X = 40, Y = 20, Sx = 0, Sy = 1 } };
			var over = new List<Placed> { new Placed { Poly = box, Fill = Color.Blue, NoEdge = true, X = 60, Y = 20, Sx = 1, Sy = 1 } };
			using (var b = new Bitmap(100, 40))
			using (var g = Graphics.FromImage(b))
			using (var r = new Renderer()) {
				r.Draw(g, under, w, over, 10, 5);
				Assert.Equal(new[] { Color.Red.ToArgb(), 0, Color.Blue.ToArgb(), 0 },
					new[] { b.GetPixel(30, 25).ToArgb(), b.GetPixel(20, 20).ToArgb(), b.GetPixel(70, 25).ToArgb(), b.GetPixel(50, 25).ToArgb() });
			}
		}

		// Every curve clamps its input to 0..1; OutBack overshoots inside.
		[Theory]
		[InlineData("InQuad", 0.5, 0.25)]
		[InlineData("OutCubic", 0.5, 0.875)]
		[InlineData("OutBack", 0.6, 1.0993517)]
		[InlineData("OutBack", -1, 0)]
		[InlineData("OutBack", 2, 1)]
		public void EaseClampsItsInput(string curve, double t, double v) {
			Assert.Equal(v, (double)typeof(Ease).GetMethod(curve).Invoke(null, new object[] { t }), 6);
		}
	}
}
