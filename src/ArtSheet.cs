/*
 * Renders preview images of the game art into a directory. Items builds an ordered list of image
 * copies and icon images, with break markers ending rows. SaveSheet draws the list twice side by
 * side, on a light and a dark background, into sheet.png. Flow lays the list out, first without a
 * Graphics to measure the height and then once per column to draw, following the same path both
 * times. SceneSheet then writes two more sheets.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace CopyCourier {
	public static class ArtSheet {
		static readonly Color Light = Color.FromArgb(255, 246, 246, 246);
		static readonly Color Dark = Color.FromArgb(255, 32, 32, 34);

		/// <summary>
		/// A Break item carries no image and only forces a new row; an Image belongs to the list
		/// and is disposed by Render.
		/// </summary>
		class Item { public Bitmap Image; public string Caption; public bool Break; }

		/// <summary>
		/// Width of each column in pixels; the sheet is two columns, 2080 pixels, wide.
		/// </summary>
		const int Column = 1040;

		/// <summary>
		/// The item copies are disposed inside the using block, before the cache disposes its own
		/// sprites.
		/// </summary>
		public static void Render(string dir) {
			Directory.CreateDirectory(dir);
			using (ArtCache art = new ArtCache()) {
				List<Item> items = Items(art);
				SaveSheet(items, Path.Combine(dir, "sheet.png"));
				foreach (Item it in items)
					if (it.Image != null)
						it.Image.Dispose();
			}
			SceneSheet.Render(Path.Combine(dir, "scenes.png"));
			SceneSheet.RenderSkits(Path.Combine(dir, "skits.png"));
		}

		/// <summary>
		/// Draws the sprite into a new premultiplied bitmap of equal size, cleared to transparent.
		/// The item then owns an image whose lifetime does not depend on the cache, which retires
		/// sprites as scales change and disposes them with itself.
		/// </summary>
		static void Add(List<Item> l, Sprite s, string caption) {
			Bitmap copy = new Bitmap(s.Width, s.Height, PixelFormat.Format32bppPArgb);
			using (Graphics g = Graphics.FromImage(copy)) {
				g.Clear(Color.Transparent);
				g.DrawImage(s.Bitmap, 0, 0, s.Width, s.Height);
			}
			l.Add(new Item { Image = copy, Caption = caption });
		}
		static void Row(List<Item> l) { l.Add(new Item { Break = true }); }

		/// <summary>
		/// Order is layout: items flow left to right and Row forces a line break. An empty caption
		/// draws no text. Scales 1.5, 1.0, 0.9, 2.0 and 1.125 are used, so the cache keeps dropping
		/// its older scales while the list grows.
		/// </summary>
		static List<Item> Items(ArtCache art) {
			List<Item> l = new List<Item>();
			Add(l, art.Parcel(Shape.Envelope, Sticker.None, false, false, 1.5f), "편지봉투");
			Add(l, art.Parcel(Shape.Registered, Sticker.None, false, false, 1.5f), "등기");
			Add(l, art.Parcel(Shape.Box, Sticker.Lines, false, false, 1.5f), "상자 글");
			Add(l, art.Parcel(Shape.Box, Sticker.Mountain, false, false, 1.5f), "상자 그림");
			Add(l, art.Parcel(Shape.Box, Sticker.Camera, false, false, 1.5f), "상자 캡처");
			Add(l, art.Parcel(Shape.Box, Sticker.Question, false, false, 1.5f), "상자 ?");
			Add(l, art.Parcel(Shape.BigBox, Sticker.Lines, false, false, 1.5f), "큰 상자");
			Add(l, art.Parcel(Shape.Crate, Sticker.Folder, false, false, 1.5f), "화물");
			Row(l);
			Add(l, art.Parcel(Shape.Box, Sticker.Lines, true, false, 1.5f), "이사 상자");
			Add(l, art.Parcel(Shape.BigBox, Sticker.Mountain, true, false, 1.5f), "이사 큰 상자");
			Add(l, art.Parcel(Shape.Crate, Sticker.Folder, true, false, 1.5f), "이사 화물");
			Add(l, art.Parcel(Shape.Envelope, Sticker.None, false, true, 1.5f), "편지 열림");
			Add(l, art.Parcel(Shape.Box, Sticker.Lines, false, true, 1.5f), "상자 열림");
			Add(l, art.Parcel(Shape.BigBox, Sticker.Lines, false, true, 1.5f), "큰 상자 열림");
			Add(l, art.Parcel(Shape.Crate, Sticker.Folder, false, true, 1.5f), "화물 열림");
			Row(l);
			// The Dim sprite of the cached parcel is copied here, not the parcel itself.
			Add(l, art.Parcel(Shape.Box, Sticker.Lines, false, false, 1.5f).Dim, "상자 dim");
			Add(l, art.Parcel(Shape.Registered, Sticker.None, false, false, 1.5f).Dim, "등기 dim");
			Add(l, art.Parcel(Shape.Envelope, Sticker.None, false, false, 1.0f), "편지 100%");
			Add(l, art.Parcel(Shape.Registered, Sticker.None, false, false, 1.0f), "등기 100%");
			Add(l, art.Parcel(Shape.Box, Sticker.Mountain, false, false, 1.0f), "상자 100%");
			Add(l, art.Parcel(Shape.Crate, Sticker.Folder, false, false, 1.0f), "화물 100%");
			Add(l, art.Parcel(Shape.Envelope, Sticker.None, false, false, 0.9f), "재배송 봉투");

			// Six bit kinds at scale 2.0, each captioned with its enum name.
			foreach (BitKind b in new[] { BitKind.Slip, BitKind.Frame, BitKind.Folder, BitKind.Star, BitKind.Peanut, BitKind.Shred }) Add(l, art.Bit(b, 2.0f), b.ToString());

			Row(l);
			Add(l, art.Stamp("배달 완료", false, 1.5f), "");
			Add(l, art.Stamp("재배송 ×3", false, 1.125f), "");
			Add(l, art.Stamp("이사 완료", false, 1.5f), "");
			Add(l, art.Stamp("등기 배달", false, 1.5f), "");
			Row(l);
			Add(l, art.Stamp("장거리 배송", false, 1.5f), "");
			Add(l, art.Stamp("오늘 100건!", true, 1.5f), "");
			Add(l, art.Stamp("배달 완료", false, 1.5f).Dim, "dim");
			Add(l, art.Stamp("재배송 ×12", false, 0.9f), "급행");
			Row(l);
			Add(l, art.Banner("승진! 지점장", 1.5f), "");
			Add(l, art.Banner("승진! 택배왕", 1.5f), "");
			Add(l, art.Label("오늘 37번째", false, 1.5f), "");
			Add(l, art.Label("반송", true, 1.5f), "");

			Row(l);
			// Every CrewPose value facing right, then one standing pose facing left for
			// comparison.
			foreach (CrewPose p in (CrewPose[])Enum.GetValues(typeof(CrewPose)))
				Add(l, art.Crew(p, false, 1.5f), p.ToString());
			Add(l, art.Crew(CrewPose.Stand, true, 1.5f), "Stand ←");
			Row(l);
			foreach (CrewPose p in new[] { CrewPose.Stand, CrewPose.Wave, CrewPose.WindUp, CrewPose.Release, CrewPose.ClimbA, CrewPose.Crouch })
				Add(l, art.Crew(p, false, 1.0f), p == CrewPose.Stand ? "100%" : "");
			Add(l, art.Truck(1.0f), "트럭 100%");
			Add(l, art.Belt(0, 1.0f), "컨베이어 100%");
			for (int c = 0; c < 3; c++) Add(l, art.Bin(c, true, 1.0f), c == 0 ? "통 100%" : "");
			Row(l);
			Add(l, art.Truck(1.5f), "트럭");
			Add(l, art.Belt(0, 1.5f), "컨베이어");
			Add(l, art.Belt(2, 1.5f), "벨트 위상 2");
			for (int c = 0; c < 3; c++) { Add(l, art.Bin(c, false, 1.5f), "통 뒤"); Add(l, art.Bin(c, true, 1.5f), "통 앞"); }
			Row(l);
			// One icon per tray load at each of three pixel sizes; only the 16-pixel row gets
			// captions, so each kind is named once.
			foreach (int ppi in new[] { 16, 24, 32 })
				foreach (ParcelKind k in IconArt.TrayLoads)
					l.Add(new Item { Image = IconArt.TruckImage(ppi, k, false), Caption = ppi == 16 ? (k == ParcelKind.None ? "빈 손수레" : ClipKinds.Name(k)) : "" });
			// IconArt images are added directly, not copied, and are disposed by Render with the
			// rest.
			l.Add(new Item { Image = IconArt.TruckImage(32, ParcelKind.Rich, true), Caption = "big" });
			l.Add(new Item { Image = IconArt.TruckImage(32, ParcelKind.Text, false, true), Caption = "cut" });
			l.Add(new Item { Image = IconArt.AppImage(48), Caption = "앱" });
			l.Add(new Item { Image = IconArt.AppImage(256), Caption = "앱 256" });
			return l;
		}

		/// <summary>
		/// The first Flow call only measures; each column is then filled with its background and
		/// flowed at x offset c × Column, and the dark flag lightens the caption colour.
		/// </summary>
		static void SaveSheet(List<Item> items, string path) {
			int height = Flow(null, items, 0, false);
			using (Bitmap bmp = new Bitmap(Column * 2, height, PixelFormat.Format32bppArgb))
			using (Graphics g = Graphics.FromImage(bmp)) {
				for (int c = 0; c < 2; c++) {
					using (var b = new SolidBrush(c == 0 ? Light : Dark))
						g.FillRectangle(b, c * Column, 0, Column, height);
					Flow(g, items, c * Column, c == 1);
				}
				bmp.Save(path, ImageFormat.Png);
			}
		}

		/// <summary>
		/// Items start 16 pixels inside the column. A row wraps on a break item or when an image
		/// would cross x0 + Column − 16; at x = 900 in column 0, a 200-wide image gives 1100 &gt;
		/// 1024 and wraps. Rows advance by the tallest image plus 22 for captions, and each item
		/// takes at least 40 pixels plus a 14-pixel gap. Returns the last row's bottom plus 40.
		/// </summary>
		static int Flow(Graphics g, List<Item> items, int x0, bool dark) {
			int x = x0 + 16;
			int y = 16;
			int rowH = 0;
			using (Font f = new Font("Malgun Gothic", 11, GraphicsUnit.Pixel))
			using (SolidBrush tx = new SolidBrush(dark ? Color.FromArgb(160, 160, 160) : Color.FromArgb(110, 110, 110))) {
				foreach (Item it in items) {
					if (it.Break || (it.Image != null && x + it.Image.Width > x0 + Column - 16)) { x = x0 + 16; y += rowH + 22; rowH = 0; if (it.Break) continue; }
					// With no Graphics only positions advance, so measuring and drawing give the
					// same layout.
					if (g != null) {
						g.DrawImage(it.Image, x, y, it.Image.Width, it.Image.Height);
						if (!string.IsNullOrEmpty(it.Caption)) g.DrawString(it.Caption, f, tx, x, y + it.Image.Height + 2);
					}
					x += Math.Max(it.Image.Width, 40) + 14;
					rowH = Math.Max(rowH, it.Image.Height);
				}
			}
			return y + rowH + 40;
		}
	}
}
