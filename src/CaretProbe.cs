/*
 * Finds where the text caret is in the foreground window on a background MTA thread and reports it
 * through a callback. Ask queues tagged requests with due times and starts the thread on first
 * use. Run collects the requests that are due, probes once for all of them and delivers a copy per
 * request. Probe tries the GUI thread caret, then MSAA on the focus and then the foreground
 * window, then UIA when the focus is not a Win32 edit or no caret was found, rejecting carets far
 * outside the window. ProbeRules holds the decisions as pure functions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Threading;

namespace CopyCourier {
	public static class ProbeRules {
		// The type is the whole answer for an edit, and a rich document's own
		// accessibility still needs UIA to say whether writing is possible.
		public static bool TextInput(string caretSource, bool win32Edit, bool passwordBox, bool uiaEditable) {
			// caretSource is null when no caret was found, and it never holds a caret found only
			// by UIA, so such a caret alone does not make a text input.
			return caretSource == "gui" || caretSource == "msaa" || win32Edit || passwordBox || uiaEditable;
		}
		/// <summary>
		/// UIA is skipped only when the focus is a Win32 edit and a caret was already accepted.
		/// </summary>
		public static bool NeedsUia(bool win32Edit, bool haveSystemCaret) {
			return !win32Edit || !haveSystemCaret;
		}
		/// <summary>
		/// Compares whole class names, case-sensitively.
		/// </summary>
		public static bool IsExplorerClass(string windowClass) {
			return windowClass == "CabinetWClass" || windowClass == "ExploreWClass" ||
				windowClass == "Progman" || windowClass == "WorkerW";
		}
	}

	internal sealed class CaretProbe : IDisposable {
		/// <summary>
		/// How long after the first request its repeat falls due.
		/// </summary>
		public const int SecondAfterMs = 150;
		public const int UiaTimeoutMs = 250;

		/// <summary>
		/// Due is in milliseconds on the probe's own clock; Second marks the repeat of a twice
		/// request.
		/// </summary>
		struct Req { public int Tag; public bool Second; public long Due; }

		readonly Action<CaretReport> deliver;
		Thread thread;
		UiaHelper uia;
		volatile bool stopping;
		/// <summary>
		/// Read from other threads, so volatile.
		/// </summary>
		volatile bool uiaStarted;
		/// <summary>
		/// Guards the queue, the thread start and the stopping flag.
		/// </summary>
		readonly object gate = new object();
		readonly List<Req> queue = new List<Req>();
		readonly AutoResetEvent wake = new AutoResetEvent(false);
		readonly Stopwatch clock = Stopwatch.StartNew();

		public CaretProbe(Action<CaretReport> deliver) { this.deliver = deliver; }
		public bool UiaStarted { get { return uiaStarted; } }

		public void Request(int tag) { Request(tag, true); }
		public void Request(int tag, bool twice) { Ask(tag, 0, twice); }
		public void RequestAfter(int tag, int delayMs) { Ask(tag, Math.Max(0, delayMs), false); }

		/// <summary>
		/// At now = 1000 with no delay and twice set, requests fall due at 1000 and 1150. A
		/// negative delay is clamped to 0. After Dispose, requests are ignored and no thread is
		/// started. The event is set outside the lock so the worker wakes to recompute its wait.
		/// </summary>
		void Ask(int tag, int delayMs, bool twice) {
			long now;
			lock (gate) {
				if (stopping) return;
				now = clock.ElapsedMilliseconds;
				queue.Add(new Req { Tag = tag, Second = false, Due = now + delayMs });
				if (twice) queue.Add(new Req { Tag = tag, Second = true, Due = now + delayMs + SecondAfterMs });
				if (thread == null) {
					thread = new Thread(Run);
					thread.IsBackground = true;
					thread.Name = "caret probe";
					thread.SetApartmentState(ApartmentState.MTA);
					thread.Start();
				}
			}
			wake.Set();
		}

		/// <summary>
		/// All due requests share one probe; each gets its own copy carrying its tag and Second
		/// flag. A failing probe yields a blind report, and exceptions from the callback are
		/// swallowed so the loop keeps running.
		/// </summary>
		void Run() {
			while (!stopping) {
				List<Req> due = null;
				int wait = -1;
				lock (gate) {
					long now = clock.ElapsedMilliseconds;
					for (int i = 0; i < queue.Count; i++) {
						if (queue[i].Due <= now) {
							if (due == null) due = new List<Req>();
							due.Add(queue[i]);
							// Stepping back keeps the index on the element that moved into the
							// removed slot.
							queue.RemoveAt(i--);
						}
						else
							wait = wait == -1 ? (int)(queue[i].Due - now) : Math.Min(wait, (int)(queue[i].Due - now));
					}
				}
				// A wait of -1 blocks until Ask or Dispose sets the event; otherwise the worker
				// wakes when the nearest request falls due.
				if (due == null) { wake.WaitOne(wait); continue; }
				CaretReport r;
				try { r = Probe(); } catch (Exception) { r = Blind(); }
				foreach (Req q in due) {
					try { deliver(r.For(q.Tag, q.Second)); } catch (Exception) { }
				}
			}
		}

		/// <summary>
		/// Marks the answer unknown and gives only the mouse-based fallback for no window.
		/// </summary>
		static CaretReport Blind() {
			return new CaretReport { Unknown = true, Fallback = CaretSources.Fallback(IntPtr.Zero) };
		}

		CaretReport Probe() {
			Stopwatch sw = Stopwatch.StartNew();
			CaretReport rep = new CaretReport();
			IntPtr fg = Native.GetForegroundWindow();
			uint fgPid;
			uint fgThread = fg == IntPtr.Zero ? 0 : Native.GetWindowThreadProcessId(fg, out fgPid);
			Native.GUITHREADINFO gti = new Native.GUITHREADINFO();
			// GetGUIThreadInfo requires cbSize to be set first.
			gti.cbSize = Marshal.SizeOf(typeof(Native.GUITHREADINFO));
			bool haveGui = fgThread != 0 && Native.GetGUIThreadInfo(fgThread, ref gti);
			IntPtr focus = (haveGui && gti.hwndFocus != IntPtr.Zero) ? gti.hwndFocus : fg;
			Rectangle window = fg == IntPtr.Zero ? Rectangle.Empty : Native.WindowRect(fg);

			bool win32Edit = CaretSources.IsWin32Edit(focus);
			// The password style is checked only on Win32 edits; UIA can set it later.
			bool passwordBox = win32Edit && (Native.GetWindowLong(focus, Native.GWL_STYLE) & Native.ES_PASSWORD) != 0;

			bool uiaEditable = false;
			CaretInfo caret = null;
			// Where the system reports a caret, believe it; MSAA comes next.
			if (haveGui) caret = Accept(CaretSources.FromWin32(gti), window);
			if (caret == null && focus != IntPtr.Zero) caret = Accept(CaretSources.FromMsaa(focus), window);
			if (caret == null && fg != focus && fg != IntPtr.Zero) caret = Accept(CaretSources.FromMsaa(fg), window);

			string source = caret == null ? null : caret.Source;
			if (fg != IntPtr.Zero && ProbeRules.NeedsUia(win32Edit, caret != null)) {
				// The UIA helper is created once, on this thread, and reused.
				if (uia == null) { uia = new UiaHelper(); uiaStarted = true; }
				rep.AskedUia = true;
				UiaHelper.Answer a = uia.Query(caret == null, UiaTimeoutMs);
				if (a == null) rep.Unknown = true;
				else {
					if (a.IsPassword) passwordBox = true;
					uiaEditable = a.Editable;
					if (caret == null) caret = Accept(a.Caret, window);
					rep.Element = Accept(a.Element, window);
					// Only an editable element, or one where a caret was found, gives the field.
					if (a.Editable || a.IsPassword || source != null) rep.Field = a.Box;
				}
			}
			// Without another box, a Win32 edit's field is its window.
			if (rep.Field.IsEmpty) { if (win32Edit) rep.Field = Native.WindowRect(focus); }

			rep.Caret = caret;
			rep.Password = passwordBox;
			// source was captured before UIA, so only GUI and MSAA carets count here; UIA
			// contributes through uiaEditable.
			rep.TextInput = ProbeRules.TextInput(source, win32Edit, passwordBox, uiaEditable);
			// A shell window that is not a text input counts as Explorer.
			rep.Explorer = fg != IntPtr.Zero && !rep.TextInput && ProbeRules.IsExplorerClass(Native.ClassOf(fg));
			rep.Fallback = CaretSources.Fallback(fg);
			rep.Millis = sw.Elapsed.TotalMilliseconds;
			return rep;
		}

		// A caret well outside the foreground window is not believed.
		static CaretInfo Accept(CaretInfo c, Rectangle window) {
			return c != null && CaretInfo.Plausible(c.Point, window) ? c : null;
		}

		/// <summary>
		/// Stops new requests and wakes the thread so its loop ends; a probe already running
		/// finishes first, and the thread is not joined.
		/// </summary>
		public void Dispose() {
			lock (gate) { stopping = true; queue.Clear(); }
			wake.Set();
		}
	}

	internal static class CaretSources {
		/// <summary>
		/// Any class name containing "edit" in any case matches, such as "RichEdit20W".
		/// </summary>
		public static bool IsWin32Edit(IntPtr focus) {
			return focus != IntPtr.Zero && Native.ClassOf(focus).IndexOf("edit", StringComparison.OrdinalIgnoreCase) >= 0;
		}

		/// <summary>
		/// rcCaret is in the caret window's client space. The top-left and bottom-left corners are
		/// mapped, giving a point on the caret's left edge at half the mapped height.
		/// </summary>
		public static CaretInfo FromWin32(Native.GUITHREADINFO gti) {
			if (gti.hwndCaret == IntPtr.Zero || gti.rcCaret.Bottom <= gti.rcCaret.Top) return null;
			Point a = ToScreen(gti.hwndCaret, gti.rcCaret.Left, gti.rcCaret.Top);
			Point b = ToScreen(gti.hwndCaret, gti.rcCaret.Left, gti.rcCaret.Bottom);
			int h = b.Y - a.Y;
			if (h <= 0) return null;
			return new CaretInfo { Point = new Point(a.X, a.Y + h / 2), Height = h, Source = "gui" };
		}

		// GUITHREADINFO is reported in the caret window's own client space. A
		// window that is not per-monitor aware is mapped in its own awareness
		// context and then converted to physical pixels.
		static Point ToScreen(IntPtr h, int x, int y) {
			Native.POINT p = new Native.POINT { X = x, Y = y };
			IntPtr saved = IntPtr.Zero;
			// 2 is the per-monitor aware value, which also stands when the awareness functions are
			// not exported.
			int ctx = 2;
			try {
				saved = Native.GetWindowDpiAwarenessContext(h);
				if (saved != IntPtr.Zero) ctx = Native.GetAwarenessFromDpiAwarenessContext(saved);
			}
			catch (EntryPointNotFoundException) { }
			if (ctx == 2 || saved == IntPtr.Zero) {
				Native.ClientToScreen(h, ref p);
				return new Point(p.X, p.Y);
			}
			// The thread briefly takes the window's context so ClientToScreen works in that
			// window's logical coordinates; the finally block restores the previous context.
			IntPtr prev = Native.SetThreadDpiAwarenessContext(saved);
			try { Native.ClientToScreen(h, ref p); }
			finally { if (prev != IntPtr.Zero) Native.SetThreadDpiAwarenessContext(prev); }
			Native.LogicalToPhysicalPointForPerMonitorDPI(h, ref p);
			return new Point(p.X, p.Y);
		}

		/// <summary>
		/// Returns the centre of the caret object's screen rectangle. A zero height or a location
		/// at the screen origin counts as no caret, and any failure gives null. The COM object is
		/// released in every case.
		/// </summary>
		public static CaretInfo FromMsaa(IntPtr h) {
			object obj = null;
			try {
				Guid iid = Native.IID_IAccessible;
				if (Native.AccessibleObjectFromWindow(h, Native.OBJID_CARET, ref iid, out obj) != 0 || obj == null) return null;
				Accessibility.IAccessible acc = obj as Accessibility.IAccessible;
				if (acc == null) return null;
				int l, t, w, ht;
				acc.accLocation(out l, out t, out w, out ht, 0);
				if (ht <= 0 || (l == 0 && t == 0)) return null;
				return new CaretInfo { Point = new Point(l + w / 2, t + ht / 2), Height = ht, Source = "msaa" };
			}
			catch (Exception) { return null; }
			finally {
				if (obj != null && Marshal.IsComObject(obj)) {
					Marshal.ReleaseComObject(obj);
				}
			}
		}

		/// <summary>
		/// With window (100,100,800,600) and the cursor outside it, gives the window centre
		/// (500,400) with source "window"; otherwise the cursor position with source "mouse".
		/// </summary>
		public static CaretInfo Fallback(IntPtr fg) {
			Native.POINT cp;
			Native.GetCursorPos(out cp);
			Point cur = new Point(cp.X, cp.Y);
			Rectangle r = fg == IntPtr.Zero ? Rectangle.Empty : Native.WindowRect(fg);
			if (r.Width <= 0) return new CaretInfo { Point = cur, Source = "mouse" };
			return r.Contains(cur) ? new CaretInfo { Point = cur, Source = "mouse" }
				: new CaretInfo { Point = new Point(r.X + r.Width / 2, r.Y + r.Height / 2), Source = "window" };
		}
	}
}
