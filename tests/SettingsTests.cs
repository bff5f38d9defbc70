/*
 * Checks that Settings round-trips every field through its file, cleans up bad lines, ignores
 * oversized files and reports saves that fail, and that AutostartDefault makes its first-run
 * choice once and records it. Each test works in its own folder under the temp path, with a
 * subfolder that does not exist yet, so a successful Save shows that it creates the folders it
 * needs. Dispose deletes the whole folder afterwards.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CopyCourier.Tests {
	public class SettingsTests : IDisposable {
		/// <summary>
		/// A new Guid for each test object, and xUnit makes one object per test, so tests never
		/// share a file.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), "cc-settings-" + Guid.NewGuid().ToString("N"));
		readonly string path;

		public SettingsTests() { path = Path.Combine(dir, "sub", "settings.ini"); }
		public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

		void Write(params string[] lines) {
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllLines(path, lines);
		}

		// A path whose folder is a plain file: nothing can be written there.
		string Blocked() {
			// A file named "file" occupies the place where the settings folder would have to be
			// created.
			Directory.CreateDirectory(dir);
			File.WriteAllText(Path.Combine(dir, "file"), "");
			return Path.Combine(dir, "file", "settings.ini");
		}

		// Saved and loaded under a comma-decimal culture, so the file must not follow the locale.
		[Fact]
		public void SettingsSurviveSaveAndLoad() {
			var culture = Thread.CurrentThread.CurrentCulture;
			// de-DE writes decimals with a comma; Distance 12.34567 comes back as 12.346, so it is
			// stored to three decimals.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try {
				var s = Settings.Load(path);
				// Fresh is true because no file existed at load; after a save, the reload reads
				// false.
				Assert.True(s.Fresh);
				s.Paused = true; s.Sound = false; s.Volume = 80; s.Follow = false; s.Size = 3; s.QuietFullscreen = false;
				s.HideFromCapture = true; s.Skits = false; s.Welcomed = true; s.AutostartState = AutostartMark.Pending;
				var d = s.Stats;
				d.Day = "2026-11-24"; d.Copies = 4; d.Deliveries = 3; d.Distance = 12.34567; d.Yesterday = 2;
				d.Total = 1234; d.BestCount = 9; d.BestDay = "2026-11-01"; d.RankShown = 4;
				Assert.True(s.Save());
				var t = Settings.Load(path);
				var e = t.Stats;
				Assert.False(t.Fresh);
				Assert.Equal(new object[] { true, false, 80, false, 3, false, true, false, true, AutostartMark.Pending },
					new object[] { t.Paused, t.Sound, t.Volume, t.Follow, t.Size, t.QuietFullscreen, t.HideFromCapture, t.Skits, t.Welcomed, t.AutostartState });
				Assert.Equal(new object[] { "2026-11-24", 4, 3, 12.346, 2, 1234, 9, "2026-11-01", 4 },
					new object[] { e.Day, e.Copies, e.Deliveries, e.Distance, e.Yesterday, e.Total, e.BestCount, e.BestDay, e.RankShown });
			} finally {
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		// Each line is loaded, normalised and saved again; the saved line for its key is checked.
		[Theory]
		[InlineData("volume=150", "volume=100")]
		[InlineData("size=0", "size=1")]
		[InlineData(" volume = 80 ", "volume=80")]
		[InlineData("sound=maybe", "sound=true")]
		[InlineData("follow=FALSE", "follow=false")]
		[InlineData("totalDeliveries=1,000", "totalDeliveries=0")]
		[InlineData("bestDay=a=b", "bestDay=a=b")]
		public void BadValuesFallBackOrClamp(string line, string saved) {
			// "=9" has an empty key and "junk" has no '=', and both must be skipped; volume=20
			// gets overridden by a later volume line, and the Single check proves a key is saved
			// only once.
			Write("=9", "junk", "volume=20", line);
			var s = Settings.Load(path);
			Assert.True(s.Save());
			Assert.Contains(saved, File.ReadAllLines(path));
			Assert.Single(File.ReadAllLines(path), l => l.StartsWith(saved.Split('=')[0] + "="));
		}

		[Fact]
		public void OversizedFileLeavesDefaults() {
			// A single 64 KiB line makes the file too large, so even volume=80 is ignored and 45
			// stays; Fresh is still false because the file exists.
			Write("volume=80", new string('x', 64 * 1024));
			var s = Settings.Load(path);
			Assert.Equal(45, s.Volume);
			Assert.False(s.Fresh);
		}

		[Fact]
		public void SaveThatCannotWriteReturnsFalse() {
			Assert.False(Settings.Load(Blocked()).Save());
		}

		// state: "fresh" (no file), "late" (no file at load, one written since), "blocked" (the mark
		// cannot be saved), or a file holding the mark "none", "pending" or "done".
		[Theory]
		[InlineData(true, "fresh", false, false, true, AutostartMark.Done)]
		[InlineData(true, "fresh", false, true, false, AutostartMark.Done)]
		[InlineData(true, "none", false, false, false, AutostartMark.None)]
		[InlineData(true, "late", false, false, false, AutostartMark.None)]
		[InlineData(true, "pending", false, false, true, AutostartMark.Done)]
		[InlineData(true, "done", false, false, false, AutostartMark.Done)]
		[InlineData(false, "fresh", false, false, false, AutostartMark.None)]
		[InlineData(true, "fresh", true, false, false, AutostartMark.Pending)]
		[InlineData(true, "blocked", false, false, false, AutostartMark.Done)]
		public void AutostartFirstRunDecision(bool realApp, string state, bool fromTemp, bool runExists, bool enabled, AutostartMark mark) {
			// "none" writes an empty autostartDefault value rather than omitting the line.
			if (state == "none" || state == "pending" || state == "done") Write("volume=45", "autostartDefault=" + (state == "none" ? "" : state));
			var s = Settings.Load(state == "blocked" ? Blocked() : path);
			if (state == "late") Write("volume=45");
			int enables = 0;
			// Apply is given one callback saying whether a startup entry already exists and one
			// that enables it; enables counts the calls, so each row shows whether enabling
			// happened exactly once or not at all.
			Assert.Equal(enabled, AutostartDefault.Apply(s, realApp, fromTemp, () => runExists, () => { enables++; return true; }));
			Assert.Equal(enabled ? 1 : 0, enables);
			Assert.Equal(mark, s.AutostartState);
			// Reloading proves the mark was written to the file and not only set in memory.
			if (state != "blocked") Assert.Equal(mark, Settings.Load(path).AutostartState);
		}

		// Only a plain start of the main instance takes the first-run default.
		[Theory]
		[InlineData("", true)]
		[InlineData("--demo", false)]
		public void OnlyAPlainStartIsTheRealApp(string args, bool real) {
			// Splitting "" with RemoveEmptyEntries yields no arguments at all, which is what a
			// plain start looks like.
			Assert.Equal(real, AutostartDefault.RealApp(Options.Parse(args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))));
		}
	}
}
