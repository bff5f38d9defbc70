using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace CopyCourier.Tests {
	// App over the Windows stand-in under Xvfb, driven from X as a user would: xclip sets or drops
	// the clipboard, xdotool types into a focused xterm, postmsg sends WM_TEST, the tray menu's items
	// are clicked. The courier's counters are read from the --status window's line.
	public class AppTests {
		readonly string dir = Path.Combine(Path.GetTempPath(), "apptests-" + Guid.NewGuid().ToString("N"));
		string ini;
		Settings settings;
		Process term;
		string win;      // the xterm's window
		App app;
		StatusWindow status;
		Process owner;   // the xclip that holds the clipboard

		// Every App here, its windows and the pumping run on one STA thread that outlives the tests,
		// as the program runs on its main thread: Mono's WinForms posts the message that ends
		// Application.Run to the thread that first used it.
		static readonly BlockingCollection<Action> ui = UiThread();

		static BlockingCollection<Action> UiThread() {
			var queue = new BlockingCollection<Action>();
			Thread t = new Thread(() => { foreach (Action a in queue.GetConsumingEnumerable()) a(); });
			t.IsBackground = true;
			t.SetApartmentState(ApartmentState.STA);
			t.Start();
			return queue;
		}

		static Task OnUi(Action body) {
			var done = new TaskCompletionSource<bool>();
			ui.Add(() => { try { body(); done.SetResult(true); } catch (Exception e) { done.SetException(e); } });
			return done.Task;
		}

		void With(Action body, params string[] args) {
			Task t = OnUi(() => { try { Open(args); body(); } finally { Close(); } });
			// An earlier App that never ended holds the thread: that fails here rather than hangs.
			Assert.True(SpinWait.SpinUntil(() => t.IsCompleted, 60000), "the UI thread is held");
			t.GetAwaiter().GetResult();
		}

		void Open(string[] args) {
			Directory.CreateDirectory(dir);
			Drop();   // an empty clipboard, whatever an earlier test left on it
			// A title of its own that the shell's prompt may not change, for --only.
			term = Start("xterm", "-T term -xrm *allowTitleOps:false -geometry 40x5+100+100");
			win = Run("xdotool", "search --sync --onlyvisible --pid " + term.Id).Split('\n')[0];
			Run("xdotool", "windowfocus --sync " + win);
			Until(() => Native.ProcessOf(Native.GetForegroundWindow()) == term.Id);   // the keys' foreground
			ini = Path.Combine(dir, "settings.ini");
			settings = Settings.Load(ini);
			settings.Welcomed = true;   // no welcome balloon
			app = new App(settings, Options.Parse(new[] { "--settings", ini, "--instance", Path.GetFileName(dir), "--status" }.Concat(args).ToArray()), null, null);
			status = Find();
		}

		void Close() {
			app?.ExitThread();
			Drop();
			if (term != null) { if (!term.HasExited) term.Kill(); term.Dispose(); }
			Directory.Delete(dir, true);
		}

		// Under Mono a form's Handle is the one child of the X window that carries its title, here
		// the status line.
		static StatusWindow Find() {
			Application.DoEvents();
			return Run("xdotool", "search --name ^fast=").Split('\n')
				.Select(w => Regex.Match(Run("xwininfo", "-children -id " + w), @"child:\s+(0x[0-9a-f]+)").Groups[1].Value)
				.Select(c => Control.FromHandle(new IntPtr(Convert.ToInt64(c, 16)))).OfType<StatusWindow>().Single();
		}

		static Process Start(string exe, string args, string input = null) {
			Process p = Process.Start(new ProcessStartInfo(exe, args) {
				UseShellExecute = false, RedirectStandardInput = input != null, RedirectStandardOutput = true, RedirectStandardError = true });
			if (input != null) { p.StandardInput.Write(input); p.StandardInput.Close(); }
			return p;
		}

		static string Run(string exe, string args) {
			using (Process p = Start(exe, args)) {
				bool done = p.WaitForExit(5000);
				if (!done) p.Kill();
				Assert.True(done, exe + " " + args);
				return p.StandardOutput.ReadToEnd().Trim();
			}
		}

		// Pumps this test's own App, if any, until ok holds, for at most five seconds.
		void Until(Func<bool> ok) {
			Stopwatch w = Stopwatch.StartNew();
			while (!ok()) {
				Assert.True(w.ElapsedMilliseconds < 5000, "timed out at clipboard " + NativeClip.Sequence() + "/" + NativeClip.Count() + ", " + status?.Text);
				if (app != null) Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		void Wait(int ms) { Stopwatch w = Stopwatch.StartNew(); Until(() => w.ElapsedMilliseconds > ms); }

		// One name=value field of the status line, of this App's window or of line.
		string S(string name, string line = null) { return Regex.Match(line ?? status.Text, "(?:^| )" + name + "=(\\S*)").Groups[1].Value; }

		// A new clipboard owner, waited for until the stand-in has counted it. xclip stays in the
		// foreground, so killing it drops the clipboard.
		void Copy(string text, string target = null) {
			uint seq = NativeClip.Sequence();
			Process old = owner;
			owner = Start("xclip", "-selection clipboard -quiet" + (target == null ? "" : " -t " + target), text);
			Until(() => NativeClip.Sequence() != seq);
			if (old != null) { old.WaitForExit(5000); old.Dispose(); }
		}

		void Drop() {
			if (owner == null) Copy("");
			owner.Kill();
			owner.WaitForExit();
			owner.Dispose();
			owner = null;
		}

		void Key(string keys) { Run("xdotool", "key " + keys); }

		static object Field(object o, string name) { return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }

		// An item of the tray menu by its path, built as the menu builds itself when it opens.
		ToolStripMenuItem Item(params string[] path) {
			object tray = Field(app, "tray");
			tray.GetType().GetMethod("Build", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tray, null);
			ToolStripItemCollection items = ((ContextMenuStrip)Field(tray, "menu")).Items;
			ToolStripMenuItem item = null;
			foreach (string text in path) { item = items.OfType<ToolStripMenuItem>().Single(i => i.Text == text); items = item.DropDownItems; }
			return item;
		}

		void Click(params string[] path) { Item(path).PerformClick(); }

		// Clicks an item that saves what it sets.
		void Saved(params string[] path) {
			string before = File.Exists(ini) ? File.ReadAllText(ini) : "";
			Click(path);
			Assert.NotEqual(before, File.ReadAllText(ini));
		}

		void Post(int command) {
			string postmsg = Path.Combine(Path.GetDirectoryName(typeof(AppTests).Assembly.Location), "postmsg");
			Run(postmsg, status.Handle + " " + StatusWindow.WM_TEST + " " + command + " 0");
		}

		[Fact]
		public void AnXCopyBecomesAParcelAndDroppingTheClipboardRecallsIt() {
			With(() => {
				Copy("parcel");
				Until(() => S("copies") == "1");
				Assert.Equal("Text", S("kind"));
				Assert.Equal(1, settings.Stats.Copies);
				Drop();
				Until(() => S("recalled") == "1");
				Assert.Equal("Recalled", S("state"));
			});
		}

		[Fact]
		public void CtrlCThenACopyIsACopyKeyAndCtrlVDelivers() {
			With(() => {
				Key("ctrl+c");
				// This process owns the clipboard, not the xterm's: without the copy key the copy
				// would come in from the background and park at once.
				Clipboard.SetText("keyed");
				Until(() => S("copies") == "1");
				Assert.Equal("0", S("incoming"));
				Key("ctrl+v");
				Until(() => S("delivered") == "1");
				Assert.Equal(1, app.Stats.Today);
			});
		}

		[Fact]
		public void PauseIgnoresTheClipboardAndResumeTakesWhatIsOnIt() {
			With(() => {
				Post(1);
				Until(() => S("paused") == "true" && S("listen") == "false");
				Copy("while paused");
				Wait(500);   // a batch would have resolved after 200 ms
				Assert.Equal("None", S("kind"));
				Post(2);
				Until(() => S("listen") == "true");
				Assert.Equal("Text", S("kind"));
				Assert.Equal(NativeClip.Sequence().ToString(), S("seq"));
				Assert.Equal("0", S("copies"));
			});
		}

		// A focused window that fills the screen wants quiet: a keyed copy parks at once.
		[Fact]
		public void CopyInAFullscreenWindowParksAtOnceAndCountsAsQuiet() {
			With(() => {
				Run("xdotool", "windowmove --sync " + win + " 0 0 windowsize --sync " + win + " 100% 100%");
				Wait(600);   // past the half second for which App keeps its last answer
				Key("ctrl+c");
				Clipboard.SetText("quiet");
				Until(() => S("copies") == "1");
				Assert.Equal("Parked", S("state"));
				Assert.Equal("1", S("quietCount"));
			});
		}

		// Each item says what it set when the menu opens again, and the settings file holds it; a
		// test delivery and a left click on the icon play one uncounted; 종료 ends App and saves.
		[Fact]
		public void TrayMenuItemsSetSayAndSave() {
			With(() => {
				Saved("일시정지");
				Assert.Equal("true", S("paused"));
				Assert.True(Item("일시정지").Checked);
				Saved("일시정지");
				foreach (string text in new[] { "커서 따라다니기", "단축키 장면", "전체 화면에서 쉬기", "화면 공유·녹화에서 숨기기" }) {
					bool on = Item(text).Checked;
					Saved(text);
					Assert.NotEqual(on, Item(text).Checked);
				}
				Assert.Equal("true", S("capture"));
				Saved("소리", "끄기");
				Assert.True(Item("소리", "끄기").Checked);
				Saved("소리", "크게");
				Saved("소포 크기", "크게");
				Assert.True(Item("소포 크기", "크게").Checked);
				Settings saved = Settings.Load(ini);
				Assert.Equal(new object[] { false, false, false, false, true, true, Settings.VolumeChoices[2], 3 },
					new object[] { saved.Paused, saved.Follow, saved.Skits, saved.QuietFullscreen, saved.HideFromCapture, saved.Sound, saved.Volume, saved.Size });

				string exe = Application.ExecutablePath;
				bool autostart = Autostart.IsEnabled(exe);
				Click("Windows 시작 시 실행");
				Assert.NotEqual(autostart, Item("Windows 시작 시 실행").Checked);
				Click("Windows 시작 시 실행");
				Assert.Equal(autostart, Autostart.IsEnabled(exe));
				Assert.Equal(AutostartMark.Done, Settings.Load(ini).AutostartState);

				Click("시험 배달");
				Assert.NotEqual("-1", S("px"));
				Until(() => S("px") == "-1");   // landed, stamped and gone
				typeof(NotifyIcon).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
					.Invoke(Field(Field(app, "tray"), "icon"), new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
				Assert.NotEqual("-1", S("px"));
				Assert.Equal(new[] { "0", "0", "0" }, new[] { S("pastes"), S("delivered"), S("today") });

				File.Delete(ini);
				bool ended = false;
				app.ThreadExit += delegate { ended = true; };
				Click("종료");
				app = null;
				Assert.True(ended);
				Assert.True(File.Exists(ini));
			});
		}

		// Program's own start: --demo plays a test delivery, a second start plays one in the running
		// instance through the show event, and --quit ends it through the quit event, saved.
		[Fact]
		public void DemoAndSecondStartPlayATestDeliveryAndQuitEndsAndSaves() {
			string instance = Path.GetFileName(dir);
			ini = Path.Combine(dir, "settings.ini");
			Directory.CreateDirectory(dir);
			File.WriteAllText(ini, "welcomed=true\n");
			MethodInfo main = typeof(Options).Assembly.GetType("CopyCourier.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
			// A later start runs on a thread of its own: were the names to differ, it would start a
			// second App there instead of ending at once.
			Func<string[], bool> start = args => {
				Thread t = new Thread(() => main.Invoke(null, new object[] { args }));
				t.Start();
				return t.Join(5000);
			};
			Func<string> line = () => Run("xdotool", "getwindowname " + Run("xdotool", "search --name ^fast=").Split('\n')[0]);
			Task first = OnUi(() => main.Invoke(null, new object[] { new[] { "--settings", ini, "--instance", instance, "--status", "--demo" } }));
			try {
				Until(() => S("px", line()) is string px && px != "" && px != "-1");
				Until(() => S("px", line()) == "-1");
				Assert.True(start(new[] { "--instance", instance }));
				Until(() => S("px", line()) != "-1");
				Assert.Equal("0", S("delivered", line()));
				File.Delete(ini);
				Assert.True(start(new[] { "--quit", "--instance", instance }));
				Assert.True(first.Wait(5000));
				Assert.True(File.Exists(ini));
			} finally {
				if (!first.IsCompleted) start(new[] { "--quit", "--instance", instance });
				Directory.Delete(dir, true);
			}
		}

		// With --diag a copy and a paste write their lines beside the settings file; a sealed copy
		// writes one word.
		[Fact]
		public void DiagLogsCopiesAndPastesAndNothingOfASealedCopy() {
			With(() => {
				Copy("logged");
				Until(() => S("copies") == "1");
				Key("ctrl+v");
				Until(() => S("pastes") == "1");
				Copy("secret", "x-kde-passwordManagerHint");
				Until(() => S("kind") == "Sealed");
				string[] log = File.ReadAllLines(Path.Combine(dir, "diag.log"));
				string seq = Regex.Match(log[0], " new .*seq=(\\d+)").Groups[1].Value;
				Assert.Equal(3, log.Length);
				Assert.Contains("formats=2 [CF_UNICODETEXT, CF_TEXT]", log[0]);
				Assert.EndsWith(" paste seq=" + seq, log[1]);
				Assert.Equal("sealed", log[2]);
			}, "--diag");
		}

		// With --only a cut key and a copy in another window make no parcel, and the key does not
		// carry over to a copy in a matching window.
		[Fact]
		public void OnlyTakesKeysAndCopiesInWindowsWhoseTitleMatches() {
			With(() => {
				Key("ctrl+x");
				Copy("elsewhere");
				Wait(500);
				Assert.Equal(new[] { "0", "None" }, new[] { S("copies"), S("kind") });
				Run("xdotool", "set_window --name \"Editor work\" " + win);
				// The key was pressed in the other window, so this copy is no cut.
				Copy("here");
				Until(() => S("copies") == "1");
				Assert.Equal("false", S("cut"));
			}, "--only", "Editor");
		}
	}
}
