using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CopyCourier.Tests {
	// App over the Windows stand-in under Xvfb, driven from X as a user would: xclip sets or drops
	// the clipboard, xdotool types into a focused xterm, postmsg sends WM_TEST. The courier's
	// counters are read from the --status window's line.
	public class AppTests {
		readonly string dir = Path.Combine(Path.GetTempPath(), "apptests-" + Guid.NewGuid().ToString("N"));
		Settings settings;
		Process term;
		App app;
		StatusWindow status;
		Process owner;   // the xclip that holds the clipboard

		// App, its windows and the pumping stay on one STA thread of their own, whatever thread
		// xunit runs the test on.
		void With(Action body) {
			Exception error = null;
			Thread t = new Thread(() => {
				try { try { Open(); body(); } finally { Close(); } }
				catch (Exception e) { error = e; }
			});
			t.SetApartmentState(ApartmentState.STA);
			t.Start();
			t.Join();
			if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
		}

		void Open() {
			Directory.CreateDirectory(dir);
			Drop();   // an empty clipboard, whatever an earlier test left on it
			term = Start("xterm", "-geometry 40x5+100+100");
			Run("xdotool", "windowfocus --sync " + Run("xdotool", "search --sync --onlyvisible --pid " + term.Id).Split('\n')[0]);
			Until(() => Native.ProcessOf(Native.GetForegroundWindow()) == term.Id);   // the keys' foreground
			string ini = Path.Combine(dir, "settings.ini");
			settings = Settings.Load(ini);
			settings.Welcomed = true;   // no welcome balloon
			app = new App(settings, Options.Parse(new[] { "--settings", ini, "--instance", Path.GetFileName(dir), "--status" }), null, null);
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

		// Pumps the message loop until ok holds, for at most five seconds.
		void Until(Func<bool> ok) {
			Stopwatch w = Stopwatch.StartNew();
			while (!ok()) {
				Assert.True(w.ElapsedMilliseconds < 5000, "timed out at clipboard " + NativeClip.Sequence() + "/" + NativeClip.Count() + ", " + status?.Text);
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		// One name=value field of the status line.
		string S(string name) { return Regex.Match(status.Text, "(?:^| )" + name + "=(\\S*)").Groups[1].Value; }

		// A new clipboard owner, waited for until the stand-in has counted it. xclip stays in the
		// foreground, so killing it drops the clipboard.
		void Copy(string text) {
			uint seq = NativeClip.Sequence();
			Process old = owner;
			owner = Start("xclip", "-selection clipboard -quiet", text);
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
				Assert.Equal(Process.GetCurrentProcess().Id, NativeClip.Snapshot(NativeClip.Known()).OwnerPid);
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
				Stopwatch w = Stopwatch.StartNew();
				Until(() => w.ElapsedMilliseconds > 500);   // a batch would have resolved after 200 ms
				Assert.Equal("None", S("kind"));
				Post(2);
				Until(() => S("listen") == "true");
				Assert.Equal("Text", S("kind"));
				Assert.Equal(NativeClip.Sequence().ToString(), S("seq"));
				Assert.Equal("0", S("copies"));
			});
		}
	}
}
