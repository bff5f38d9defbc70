/*
 * Runs the UI-thread controller for the tray app. It wires the overlay window's raw key,
 * clipboard-change, tick and session-ending events into a Courier, which holds parcels, deliveries
 * and skits, and turns the courier's results into sounds, tray load, overlay redraws and a status
 * line. Clipboard changes are batched by clipTimer and matched against recent copy, cut and
 * screenshot key times. Ctrl+V first settles any pending clipboard batch, then asks the courier
 * for a delivery and asks the CaretProbe where to aim it. Probe answers and cross-process
 * quit/show signals arrive on pool threads and are posted to the overlay's thread; most state
 * changes finish in AfterEvent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace CopyCourier
{
    // 클립보드 택배: 복사하면 소포가 생기고, Ctrl+V 로 붙여넣으면 배달된다.
    // 스레딩: 키·클립보드·타이머는 UI 스레드(overlay)에서 처리한다. 피킹 결과와 종료/표시 이벤트는
    // 스레드 풀에서 오므로 UI 스레드로 넘긴다.
    internal sealed class App : ApplicationContext
    {
        /// <summary>
        /// Seconds on the same Stopwatch clock as Now. ResolveClip tests basis - lastCopyKey &lt;=
        /// 1.5, so a batch starting at 10.4 s after a copy key at 9.0 s (difference 1.4) counts as
        /// made by the keyboard.
        /// </summary>
        public const double CopyKeyWindow = 1.5;   // 이 안에 Ctrl+C/X 가 있었으면 복사 키로 본다.
        /// <summary>
        /// Passed to KeyRules.IsCut together with the last cut-key and plain-copy-key times; the
        /// exact rule is inside that method.
        /// </summary>
        public const double CutKeyWindow = 1.0;    // Cut 판정 창은 좁게.

        private readonly Settings settings;
        private readonly Options options;
        private readonly Stats stats;
        private readonly Courier courier;
        private readonly Overlay overlay;
        private readonly Tray tray;
        /// <summary>
        /// Created only when options.Status is set, so every use checks it for null.
        /// </summary>
        private readonly StatusWindow status;
        private readonly KnownFormats known;
        private readonly CaretProbe probe;
        /// <summary>
        /// Null unless options.Diag is set; LogClip, Paste and UpdateStatus test for null before
        /// writing.
        /// </summary>
        private readonly DiagLog diag;

        /// <summary>
        /// Cleared whenever listening turns on or off, so modifier state from a paused period is
        /// not carried over.
        /// </summary>
        private readonly ModifierTracker mods = new ModifierTracker();
        private readonly ClipWatch clip = new ClipWatch();
        /// <summary>
        /// Armed by a screenshot key press and consulted in ResolveClip for new clipboard content;
        /// its answer becomes the parcel's Shot flag.
        /// </summary>
        private readonly ShotMark shots = new ShotMark();
        /// <summary>
        /// The single monotonic time source; Now turns it into seconds, and every double time field
        /// below uses those seconds.
        /// </summary>
        private readonly Stopwatch clock = Stopwatch.StartNew();
        /// <summary>
        /// OnKey ignores chords while a window of this process is in front.
        /// </summary>
        private readonly int ownPid = Process.GetCurrentProcess().Id;
        /// <summary>
        /// Filled by Watch and unregistered on shutdown or after a failed start, so pool callbacks
        /// stop posting to the overlay.
        /// </summary>
        private readonly List<RegisteredWaitHandle> waits = new List<RegisteredWaitHandle>();
        private readonly System.Windows.Forms.Timer clipTimer = new System.Windows.Forms.Timer();
        private readonly System.Windows.Forms.Timer saveTimer = new System.Windows.Forms.Timer();
        private readonly SoundEngine sound = new SoundEngine();
        private readonly Dictionary<Snd, short[]> bank = new Dictionary<Snd, short[]>();

        /// <summary>
        /// Negative infinity means the key was never pressed: now minus it is +infinity, so every
        /// window check fails until a real key time is stored.
        /// </summary>
        private double lastCopyKey = double.NegativeInfinity;
        private double lastCutKey = double.NegativeInfinity;
        private double lastPlainCopyKey = double.NegativeInfinity;
        private double lastStatus = double.NegativeInfinity;
        /// <summary>
        /// QuietNow's cache: the time of the last ScreenBusy query and its result.
        /// </summary>
        private double quietCheckedAt = double.NegativeInfinity;
        private bool quietCached;
        private PointF trayCached;
        /// <summary>
        /// Time of the last tray icon lookup; TrayPoint reuses trayCached for 2 s after it.
        /// </summary>
        private double trayAt = double.NegativeInfinity;
        private int trayRect = -1;
        /// <summary>
        /// Last time a Stamp or Tick sound played, for the 0.15 s throttle in FlushSounds.
        /// </summary>
        private double lastThud = double.NegativeInfinity;
        /// <summary>
        /// Becomes true only after both the keyboard and clipboard registrations succeed in Listen.
        /// </summary>
        private bool listening;
        /// <summary>
        /// Holds the state read back from the window, not the requested one, and is shown in the
        /// status line.
        /// </summary>
        private bool captureHidden;

        /// <summary>
        /// Order matters here: the overlay must exist before the probe callback, Watch and Listen
        /// use its handle, and the tray must exist before the guarded block that may show balloons.
        /// </summary>
        public App(Settings settings, Options options, EventWaitHandle quit, EventWaitHandle show)
        {
            this.settings = settings;
            this.options = options;
            // 소리는 시작할 때 한 번씩 만들어 둔다.
            foreach (Snd s in (Snd[])Enum.GetValues(typeof(Snd))) bank[s] = SoundBank.Make(s);
            // Stats reads wall-clock time through this delegate, while the rest of this class uses
            // the Stopwatch seconds from Now.
            stats = new Stats(settings.Stats, () => DateTime.Now);
            // The courier asks for cursor, tray and monitor geometry through World, which calls
            // back into this App.
            courier = new Courier(stats, new World(this));
            courier.Follow = settings.Follow;
            courier.SizeFactor = Look.SizeFactor(settings.Size);
            known = NativeClip.Known();

            // The overlay gets the same Now clock, so its tick times and this class's key times
            // can be compared directly.
            overlay = new Overlay(courier, () => Now);
            overlay.Init();
            overlay.Key += OnKey;
            overlay.ClipboardChanged += OnClipboardChanged;
            overlay.SessionEnding += SaveNow;
            overlay.Ticked += OnTick;
            // FrameDone refreshes the status at most every 0.1 s, because UpdateStatus is not
            // forced; WentIdle forces one last refresh.
            overlay.FrameDone += () => UpdateStatus();
            overlay.WentIdle += () => UpdateStatus(true);

            // A burst of accepted clipboard notifications is resolved once, 200 ms after the
            // latest one.
            clipTimer.Interval = 200;
            clipTimer.Tick += (s, e) => Guarded(ResolveClip);
            // The first stats change schedules a save 5 s later; later changes do not push it
            // back, and SaveNow stops the timer.
            saveTimer.Interval = 5000;
            saveTimer.Tick += (s, e) => SaveNow();

            // 피킹 결과는 다른 스레드에서 온다. UI 스레드로 넘겨서 소포를 손댄다. Overlay 가 사라진 뒤 늦게 오면
            // BeginInvoke 가 InvalidOperationException 을 던지니 여기서 삼킨다.
            probe = new CaretProbe(r =>
            {
                try { overlay.BeginInvoke(new Action<CaretReport>(OnProbe), r); }
                catch (InvalidOperationException) { }
            });

            // The diagnostic log sits next to the settings file, or next to the default settings
            // path when FilePath is null.
            if (options.Diag) diag = new DiagLog(DiagLog.NextTo(settings.FilePath ?? Settings.DefaultPath()));
            if (options.Status)
            {
                status = new StatusWindow(TestCommand);
                // Creating the handle now lets WM_TEST messages be delivered to WndProc.
                IntPtr h = status.Handle;   // 핸들을 미리 만든다
            }
            tray = new Tray(this, settings);

            // 시작이 실패하면 잡아 둔 자원을 되돌린다.
            Startup.Guard(() =>
            {
                if (settings.HideFromCapture) ApplyCaptureHiding(true);
                // Listen(true) throws if registration fails, and the exception leaves this guarded
                // block.
                if (!settings.Paused) Listen(true);
                // A signal on the quit event runs Quit on the UI thread.
                Watch(quit, Quit);

                // 다른 인스턴스가 표시 이벤트를 올리면 배달 데모를 재생한다.
                Watch(show, () =>
                {
                    // Skipped when the status window is on, so those runs show no balloon but
                    // still play the demo.
                    if (!options.Status)
                        tray.Balloon("복사 택배는 이미 켜져 있어요", "복사하면 소포가 생기고, Ctrl+V로 붙여넣으면 배달돼요");
                    Demo();
                });

                // 자동 시작 기본값을 적용한다.
                string exe = Application.ExecutablePath;
                // Apply receives whether this is the real app, whether the exe sits in a temp
                // directory, a check for an existing autostart entry and a delegate that sets one;
                // the decision is made there.
                AutostartDefault.Apply(settings, AutostartDefault.RealApp(options), AutostartDefault.InTemp(exe, AutostartDefault.TempDirs()),
                    Autostart.HasValue, () => Autostart.Set(exe, true));

                // The welcome balloon appears only when Welcome.Take reports it for these
                // settings.
                if (Welcome.Take(settings))
                    tray.Balloon("복사 택배가 켜졌어요", "복사하면 소포가 생기고, Ctrl+V로 붙여넣으면 배달돼요");

                AfterEvent();   // 첫 모습을 올린다
            }, ReleaseAfterFailedStart);
        }

        /// <summary>
        /// Mirrors ExitThreadCore's teardown. Wait registrations are dropped first so no pool
        /// callback posts to the overlay while it closes, and Listen(false) is wrapped so a failing
        /// unregister does not stop the rest.
        /// </summary>
        private void ReleaseAfterFailedStart()
        {
            foreach (RegisteredWaitHandle w in waits) w.Unregister(null);
            waits.Clear();
            clipTimer.Stop();
            saveTimer.Stop();
            tray.Dispose();
            try { Listen(false); } catch (Exception e) { Program.Log(e); }
            probe.Dispose();
            overlay.Close();
            overlay.Dispose();
            if (status != null) status.Dispose();
            sound.Dispose();
            clipTimer.Dispose();
            saveTimer.Dispose();
        }

        public Stats Stats => stats;
        /// <summary>
        /// Seconds since the App was created; being monotonic, it keeps key-window arithmetic free
        /// of wall-clock changes.
        /// </summary>
        private double Now => clock.Elapsed.TotalSeconds;

        private void Watch(EventWaitHandle e, Action a)
        {
            // A null handle is skipped, so callers may pass events that do not exist.
            if (e == null) return;
            // Infinite timeout (-1) and not one-shot (false): the action is posted to the UI
            // thread each time the event is signalled, until it is unregistered.
            waits.Add(ThreadPool.RegisterWaitForSingleObject(e, (state, timedOut) =>
            {
                // 스레드 풀에서 던지면 데몬이 프로세스째로 죽는다.
                // Overlay 가 종료 직후 Dispose 되면 BeginInvoke 가 예외를 던지니 여기서 삼킨다.
                try { overlay.BeginInvoke(a); }
                catch (InvalidOperationException) { }
            }, null, -1, false));
        }

        private static void Guarded(Action a)
        {
            // Used for the clip timer tick, so an exception in ResolveClip is logged instead of
            // escaping the WinForms timer event.
            try { a(); }
            catch (Exception e) { Program.Log(e); }
        }

        // ---------------------------------------------------------------- 클립보드/키 감시
        private void Listen(bool on)
        {
            // Asking for the current state does nothing, so SetPaused and shutdown can call this
            // freely.
            if (on == listening) return;
            if (on)
            {
                // 등록 실패는 조용히 삼키지 않는다 — 던지고 호출부가 처리한다.
                // 클립보드 등록이 실패하면 키 등록도 되돌린다.
                if (!RawKeyboard.Register(overlay.Handle, true)) throw new InvalidOperationException("raw keyboard input unavailable");
                if (!NativeClip.Listen(overlay.Handle, true))
                {
                    RawKeyboard.Register(overlay.Handle, false);
                    throw new InvalidOperationException("clipboard update notifications unavailable");
                }
                // Set only after both registrations succeed, so a throw leaves listening false and
                // a later call tries again.
                listening = true;
                mods.Clear();   // 끄는 동안 떼진 수정자를 살아 있는 걸로 보지 않도록
                SyncParcel(Now);   // 켤 때 이미 클립보드에 있는 내용을 택배로 만든다
                return;
            }
            // Turning off also drops any half-collected clipboard batch (the timer is stopped) and
            // resets the courier.
            RawKeyboard.Register(overlay.Handle, false);
            NativeClip.Listen(overlay.Handle, false);
            listening = false;
            clipTimer.Stop();
            clip.Prime(NativeClip.Sequence());   // 끄는 동안의 클립보드는 택배가 되지 않게 한다
            courier.Reset();
            mods.Clear();
        }

        // 클립보드의 현재 내용으로 택배를 맞춘다 — 켤 때의 초기 동기화와 붙여넣을 때의 캐치업이 쓴다.
        private void SyncParcel(double now)
        {
            ClipSnapshot s = NativeClip.Snapshot(known);
            // The sequence is primed before classifying, so this content counts as already seen
            // even when it yields no parcel.
            clip.Prime(s.Seq);
            ClipClass c = ClipKinds.Classify(s.Formats, s.Count, known);
            if (c.Kind == ParcelKind.None) return;
            // Cut and shot are false because content found this way has no key history behind it.
            courier.Seed(MakeParcel(s.Seq, c, false, false), now);
        }

        private bool HasContent()
        {
            // An empty clipboard returns false without taking a full snapshot; otherwise content
            // means the classifier finds a kind other than None.
            if (NativeClip.Count() == 0) return false;
            ClipSnapshot s = NativeClip.Snapshot(known);
            return ClipKinds.Classify(s.Formats, s.Count, known).Kind != ParcelKind.None;
        }

        /// <summary>
        /// Sealed parcels never carry Big or Cut: a sealed, big cut yields Big=false and Cut=false,
        /// while Shot is kept as given.
        /// </summary>
        private static Parcel MakeParcel(uint seq, ClipClass c, bool cut, bool shot) =>
            new Parcel { Seq = seq, Kind = c.Kind, Big = c.Big && c.Kind != ParcelKind.Sealed, Cut = cut && c.Kind != ParcelKind.Sealed, Shot = shot };

        private bool TitleAllowed(IntPtr fg)
        {
            // With no OnlyTitles list every window passes; otherwise the title must contain at
            // least one entry as an ordinal, case-sensitive substring, and an empty list blocks
            // every window.
            if (options.OnlyTitles == null) return true;
            string t = Native.TitleOf(fg);
            foreach (string w in options.OnlyTitles) if (t.Contains(w)) return true;
            return false;
        }

        // ---------------------------------------------------------------- 클립보드
        private void OnClipboardChanged()
        {
            if (!listening) return;
            // Notify decides whether this notification starts or extends a batch; Stop followed by
            // Start restarts the 200 ms countdown from now.
            if (clip.Notify(Now)) { clipTimer.Stop(); clipTimer.Start(); }
        }

        private void ResolveClip()
        {
            // Paste also calls this directly, so it stops the timer itself and checks Pending and
            // listening again.
            clipTimer.Stop();
            if (!clip.Pending || !listening) return;
            double now = Now;
            // The foreground window is read at resolve time, up to 200 ms after the change it is
            // judged against.
            IntPtr fg = Native.GetForegroundWindow();
            ClipSnapshot snap = NativeClip.Snapshot(known);
            if (!TitleAllowed(fg)) { clip.Prime(snap.Seq); return; }   // 범위 밖 창의 이벤트는 통째로 무시 — 피킹도 안 한다
            // Resolve sorts the batch into Empty, Dupe, New, Same or another type, which the
            // switch below handles.
            ClipDecision d = clip.Resolve(snap, known, now);
            // 이벤트가 있으면 숨김을 끝낸다.
            if (d.Type != ClipEventType.Same) courier.EndHide();

            switch (d.Type)
            {
                case ClipEventType.Empty:
                    courier.OnClear(now);
                    LogClip(snap, "empty");
                    break;
                case ClipEventType.Dupe:
                    courier.OnDupe(d.Seq);
                    LogClip(snap, "dupe");
                    break;
                case ClipEventType.New:
                    // 처리 시각이 아니라 이벤트가 모이기 시작한 시각으로 키 창을 판정한다.
                    double basis = d.BatchStart;
                    bool copyKey = basis - lastCopyKey <= CopyKeyWindow;
                    bool cut = KeyRules.IsCut(basis, lastCutKey, lastPlainCopyKey, CutKeyWindow);
                    // Take receives whether the new content is an image, plus the batch start
                    // time.
                    bool shot = shots.Take(d.Class.Kind == ParcelKind.Image, basis);
                    int fgPid = Native.ProcessOf(fg);
                    // IsIncoming is asked first without foreground-family data. Only when that
                    // says incoming is ForegroundFamily.Of computed and the question asked again,
                    // so the family lookup is skipped whenever the cheaper check already says no.
                    bool incoming = ClipRules.IsIncoming(copyKey, shot, d.OwnerPid, fgPid, null);
                    if (incoming) incoming = ClipRules.IsIncoming(copyKey, shot, d.OwnerPid, fgPid, ForegroundFamily.Of(fg, fgPid, d.OwnerPid));
                    // The quiet flag lets the courier react to a full-screen app while still
                    // recording the copy.
                    courier.OnCopy(MakeParcel(d.Seq, d.Class, cut, shot), incoming, QuietNow(now), now);
                    LogClip(snap, "new" + (cut ? " cut" : "") + (shot ? " shot" : "") + (incoming ? " incoming" : ""));
                    break;
                // ClipEventType.Same lands here as well; nothing changed for the courier, so
                // hiding is not ended and AfterEvent is skipped.
                default:
                    LogClip(snap, "phantom");
                    return;
            }
            AfterEvent();
        }

        // ---------------------------------------------------------------- 키 (WM_INPUT)
        private void OnKey(RawKey rk)
        {
            // Modifier tracking runs even while not listening; only chord handling stops at the
            // listening check. A key counts as down when GetAsyncKeyState's high bit 0x8000 is
            // set.
            double now = Now;
            // 수정자 상태는 GetAsyncKeyState 로 맞춘다
            KeyStroke k = mods.FeedReconciled(rk.VKey, rk.MakeCode, rk.E0, rk.Break, now,
                vk => (Native.GetAsyncKeyState(vk) & 0x8000) != 0);
            // A null stroke means this raw event produced nothing to classify.
            if (k == null) return;
            ChordKind kind = KeyRules.Classify(k);
            if (kind == ChordKind.Modifier || kind == ChordKind.None) return;
            if (!listening) return;   // 켜지기 전/멈춘 동안의 키는 택배도 뒤따름도 만들지 않는다
            IntPtr fg = Native.GetForegroundWindow();   // 전면 창으로 판정한다
            // A zero foreground handle also ends handling.
            if (fg == IntPtr.Zero || Native.ProcessOf(fg) == ownPid) return;   // 자기 자신의 창은 무시
            if (!TitleAllowed(fg)) return;

            switch (kind)
            {
                // Copy sets both the general copy time and the plain-copy time, and Cut sets the
                // general copy time and the cut time. A later clipboard change after either counts
                // as keyboard-made, while IsCut can still tell them apart.
                case ChordKind.Copy: lastCopyKey = now; lastPlainCopyKey = now; break;
                case ChordKind.Cut: lastCopyKey = now; lastCutKey = now; break;
                case ChordKind.Screenshot:
                    // 누르고 있는 동안의 키 반복은 세지 않는다 — 첫 누름만 센다.
                    if (k.Repeat) break;
                    shots.Arm(now);
                    // The screenshot key updates the courier right away, before any image reaches
                    // the clipboard.
                    courier.OnScreenshotKey(now);
                    AfterEvent();
                    break;
                case ChordKind.Paste:
                    // 반복 키는 붙여넣기를 다시 부르지 않는다
                    if (!k.Repeat) Paste(now);
                    break;
                case ChordKind.Typing:
                    // Typing triggers a refresh only when it changed the carried parcel.
                    if (Typed(k, now)) AfterEvent();
                    break;
                case ChordKind.Sort:
                case ChordKind.ClimbUp:
                case ChordKind.ClimbDown:
                case ChordKind.Throw:
                    // These chords count as typing and, on a first press, as skit keys. AfterEvent
                    // runs when either changed something; a dropped skit only needs a forced
                    // status refresh.
                    bool typed = Typed(k, now);
                    SkitResult skit = k.Repeat ? SkitResult.None : SkitKey(kind, now);
                    if (typed || skit == SkitResult.Started || skit == SkitResult.Changed)
                        AfterEvent();
                    else if (skit == SkitResult.Dropped)
                        UpdateStatus(true);
                    break;
            }
        }

        // true 면 타자 입력으로 나르던 소포가 바뀌었다.
        private bool Typed(KeyStroke k, double now)
        {
            // Repeats and an empty hand are ignored. The carry state from before OnTyped is
            // compared with the one after, so a changed state or a carry that became null returns
            // true.
            if (k.Repeat || courier.Carry == null) return false;
            CarryState before = courier.Carry.State;
            courier.OnTyped(now);
            return courier.Carry == null || courier.Carry.State != before;   // 사라졌거나 상태가 바뀌었으면 true
        }

        private SkitResult SkitKey(ChordKind kind, double now)
        {
            // With skits turned off, no skit starts and no probe request is made.
            if (!settings.Skits) return SkitResult.None;
            int id;
            SkitResult r = courier.OnSkitKey(kind, now, true, QuietNow(now), out id);
            // Only a started skit asks the probe. Its id comes back as the answer's Tag, and
            // OnProbe routes negative tags to OnSkitProbe.
            if (r == SkitResult.Started)
            {
                // 정렬만 조금 늦게(220ms) 묻는다.
                if (kind == ChordKind.Sort) probe.RequestAfter(id, 220); else probe.Request(id, false);
            }
            return r;
        }

        // ---------------------------------------------------------------- Ctrl+V
        private void Paste(double now)
        {
            // 아직 처리하지 않은 클립보드 이벤트를 먼저 처리한다
            if (clip.Pending) ResolveClip();
            // Content is checked after the pending batch is resolved. If the clipboard holds
            // content the courier has no parcel for, SyncParcel catches up before the paste is
            // handled.
            bool content = HasContent();
            if (content && courier.Parcel == null) SyncParcel(now);
            clip.NotePaste();
            // A diagnostic paste line is written only when there is content and the courier holds
            // a parcel.
            if (diag != null) { Parcel p = content ? courier.Parcel : null; if (p != null) diag.Write(DiagLog.PasteLine(DateTime.Now, p.Seq, p.Sealed)); }
            // A returned Delivery's Id becomes the probe tag that OnProbe later matches against
            // courier.Deliveries.
            Delivery d = courier.OnPaste(now, content, QuietNow(now));
            if (d != null) probe.Request(d.Id);   // 배달이 생겼으면 커서 위치를 묻는다
            AfterEvent();
        }

        // ---------------------------------------------------------------- 공개 동작 (메뉴/--demo)
        public void Demo()
        {
            // The demo flies from the tray point to the centre of the primary working area: a
            // 0,0,1920x1040 area gives a target of (960, 520).
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            PointF target = new PointF(wa.X + wa.Width / 2f, wa.Y + wa.Height / 2f);
            courier.Demo(TrayPoint(), target, Now);
            AfterEvent();
        }

        public void SetPaused(bool on)
        {
            // If resuming fails, Paused is forced back to true before the save below, so settings
            // record the real state.
            settings.Paused = on;
            try { Listen(!on); }
            catch (InvalidOperationException e)
            {
                Program.Log(e);
                settings.Paused = true;   // 등록 못 한 채 켜진 척하지 않는다.
                MessageBox.Show("키·클립보드 감시를 다시 켜지 못했어요.", "복사 택배",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            settings.Save();
            AfterEvent();
        }
        /// <summary>
        /// Each setter saves settings at once, applies the change to the courier or window, then
        /// runs AfterEvent.
        /// </summary>
        public void SetFollow(bool on) { settings.Follow = on; settings.Save(); courier.SetFollow(on, Now); AfterEvent(); }
        public void SetSize(int size) { settings.Size = size; settings.Save(); courier.SizeFactor = Look.SizeFactor(settings.Size); AfterEvent(); }
        /// <summary>
        /// Turning skits off also clears skits that are already running.
        /// </summary>
        public void SetSkits(bool on) { settings.Skits = on; settings.Save(); if (!on) courier.ClearSkits(); AfterEvent(); }
        public void SetHideFromCapture(bool on) { settings.HideFromCapture = on; settings.Save(); ApplyCaptureHiding(on); AfterEvent(); }
        /// <summary>
        /// ExitThread leads to ExitThreadCore below, which does the cleanup.
        /// </summary>
        public void Quit() { ExitThread(); }

        protected override void ExitThreadCore()
        {
            // Pool waits and timers stop first, so nothing new is queued. Listening stops, the
            // probe is disposed before the overlay it posts to, and settings are saved before the
            // windows go. base.ExitThreadCore comes last.
            foreach (RegisteredWaitHandle w in waits) w.Unregister(null);
            clipTimer.Stop();
            saveTimer.Stop();
            try { Listen(false); } catch (Exception e) { Program.Log(e); }   // 실패해도 나머지 정리는 계속한다
            probe.Dispose();
            SaveNow();
            tray.Dispose();
            overlay.Close();
            overlay.Dispose();
            if (status != null) status.Dispose();
            sound.Dispose();
            clipTimer.Dispose();
            saveTimer.Dispose();
            base.ExitThreadCore();
        }

        // ---------------------------------------------------------------- 피킹 응답 (UI 스레드)
        private void OnProbe(CaretReport r)
        {
            // Tags below zero belong to skits; all other tags are delivery ids.
            if (r.Tag < 0) { OnSkitProbe(r); return; }   // 스킷 응답
            Delivery d = null;
            // Linear search by Id; a delivery no longer in the list means this answer is stale.
            foreach (Delivery x in courier.Deliveries) if (x.Id == r.Tag) { d = x; break; }
            if (d == null) return;   // 응답이 늦었다 — 사라진 소포
            AimChoice aim = Targeting.Choose(r);
            if (aim.Src == "none") return;   // 겨눌 곳이 없다
            double now = Now;
            d.IntoExplorer = r.Explorer;

            // A delivery still heading to its copy point gets its first aim; later phases are
            // retargeted. Both calls pass the password flag from the report.
            if (d.Phase == Delivery.PhaseToCopyPoint)
                courier.Aim(d, aim.Point, aim.Src, r.Password, false, now);
            else
                courier.Retarget(d, aim.Point, aim.Src, r.Password, now);
            AfterEvent();
        }

        // 사라진 스킷의 응답은 무시한다.
        private void OnSkitProbe(CaretReport r)
        {
            if (courier.SkitByTag(r.Tag) == null) return;
            // AskAgain asks the probe again 150 ms later with the same tag, and Changed triggers a
            // refresh; any other answer does nothing.
            switch (courier.OnSkitAnswer(r.Tag, Targeting.Choose(r), r.Password, Now))
            {
                case SkitAnswer.AskAgain: probe.RequestAfter(r.Tag, 150); break;
                case SkitAnswer.Changed: AfterEvent(); break;
            }
        }

        private void LogClip(ClipSnapshot s, string evt)
        {
            if (diag == null) return;
            // Classification is redone here, so sealed content is recognised for every event type,
            // including empty and phantom.
            bool sealed_ = ClipKinds.Classify(s.Formats, s.Count, known).Kind == ParcelKind.Sealed;
            string[] names = null;
            // 봉인된 복사는 포맷 이름도 프로그램 이름도 읽지 않는다.
            if (!sealed_ && s.Formats != null)
            {
                names = new string[s.Formats.Length];
                // Format ids are turned into readable names one by one for the log line.
                for (int i = 0; i < names.Length; i++) names[i] = NativeClip.FormatName(s.Formats[i]);
            }
            string exe = sealed_ ? null : Native.ExeName(s.OwnerPid);
            diag.Write(DiagLog.ClipLine(DateTime.Now, evt, s.Seq, exe, names, sealed_));
        }

        private void ApplyCaptureHiding(bool on)
        {
            // captureHidden feeds the status line's Capture field.
            NativeClip.HideFromCapture(overlay.Handle, on);
            captureHidden = NativeClip.HiddenFromCapture(overlay.Handle);   // 상태는 실제로 읽어 적는다
        }

        private void TestCommand(int command)
        {
            // WM_TEST commands 1 to 4 map to pause, resume and capture hiding on and off; any
            // other number is ignored.
            switch (command)
            {
                case 1: SetPaused(true); break;
                case 2: SetPaused(false); break;
                case 3: SetHideFromCapture(true); break;
                case 4: SetHideFromCapture(false); break;
            }
        }

        // ---------------------------------------------------------------- 상황
        private PointF TrayPoint()
        {
            double now = Now;
            // Within 2 s of the last lookup the cached point is returned without asking the tray.
            if (now - trayAt < 2.0) return trayCached;
            trayAt = now;
            Rectangle r = tray.IconRect();       // 아이콘 위치는 2초 동안 캐시한다
            trayRect = r.IsEmpty ? 0 : 1;
            if (!r.IsEmpty) trayCached = new PointF(r.X + r.Width / 2f, r.Y + r.Height / 2f);
            else
            {
                // With no icon rectangle and a taskbar at the bottom (working area ending above
                // the screen bottom), the point is 110 scaled px from the right edge, centred in
                // the taskbar. Otherwise it is 24 scaled px inside the working area's bottom-right
                // corner. Example: bounds 1920x1080, working bottom 1040, scale 1.0 gives (1810,
                // 1060).
                Screen s = Screen.PrimaryScreen;
                Rectangle b = s.Bounds, wa = s.WorkingArea;
                // Scale is taken at the screen's last pixel, bottom-right, where the tray usually
                // sits.
                float scale = (float)Native.ScaleAt(new Point(b.Right - 1, b.Bottom - 1));
                trayCached = wa.Bottom < b.Bottom
                    ? new PointF(b.Right - 110f * scale, (wa.Bottom + b.Bottom) / 2f)
                    : new PointF(wa.Right - 24f * scale, wa.Bottom - 24f * scale);
            }
            return trayCached;
        }

        // 조용히 해야 할 때인지(0.5초 캐시).
        private bool QuietNow(double now)
        {
            // Returns false at once when QuietFullscreen is off. Otherwise ScreenBusy is asked at
            // most every 0.5 s: calls at 3.0 s and 3.4 s share one result, and a call at 3.5 s
            // asks again.
            if (!settings.QuietFullscreen) return false;
            if (now - quietCheckedAt < 0.5) return quietCached;
            quietCheckedAt = now;
            quietCached = Native.ScreenBusy();
            return quietCached;
        }

        private void OnTick(double now)
        {
            // In quiet mode the courier is parked before it steps, so the step already sees it
            // parked; sounds the step queued are flushed right after.
            bool quiet = QuietNow(now);
            overlay.Quiet = quiet;
            if (quiet) courier.ParkNow(now);
            courier.Step(now);
            FlushSounds(quiet);
            tray.SetLoad(courier.TrayLoad, courier.TrayLoadBig, courier.TrayLoadCut);
            if (stats.Dirty && !saveTimer.Enabled) { saveTimer.Start(); }   // 통계가 바뀌었으면 저장을 예약한다
        }

        // 조작·복사·붙여넣기 뒤에 부르는 공통 마무리.
        private void AfterEvent()
        {
            // Unlike OnTick, this does not call courier.Step; it also kicks the overlay, refreshes
            // the tray and forces a status update.
            double now = Now;
            bool quiet = QuietNow(now);
            overlay.Quiet = quiet;
            FlushSounds(quiet);
            tray.SetLoad(courier.TrayLoad, courier.TrayLoadBig, courier.TrayLoadCut);
            overlay.Kick();
            if (stats.Dirty && !saveTimer.Enabled) { saveTimer.Start(); }
            tray.Refresh();
            UpdateStatus(true);
        }

        private void FlushSounds(bool quiet)
        {
            double now = Now;
            // Every queued sound is consumed. When sound is off, paused, quiet, volume 0 or gain
            // 0, the command is dropped rather than kept, since the list is cleared afterwards.
            foreach (SoundCmd c in courier.Sounds)
            {
                if (settings.Sound && !settings.Paused && !quiet && settings.Volume > 0 && c.Gain > 0f)
                {
                    if (c.Sound == Snd.Stamp || c.Sound == Snd.Tick)
                    {
                        // A throttled Stamp or Tick is skipped without moving lastThud.
                        if (now - lastThud < 0.15) continue;   // 도장·톡 소리는 0.15초에 한 번만
                        lastThud = now;
                    }
                    short[] pcm;
                    // Volume is a percentage scaled by the command's gain: volume 80 with gain 0.5
                    // plays at 0.4.
                    if (bank.TryGetValue(c.Sound, out pcm)) sound.Play(pcm, settings.Volume / 100.0 * c.Gain);
                }
            }
            courier.Sounds.Clear();
        }

        private void SaveNow()
        {
            // Dirty is cleared first so the next tick does not schedule another save; this also
            // runs on session end through SessionEnding.
            saveTimer.Stop();
            stats.Dirty = false;
            settings.Save();
        }

        private void UpdateStatus(bool force = false)
        {
            if (status == null) return;
            double now = Now;
            // Without force, updates run at most every 0.1 s.
            if (!force && now - lastStatus < 0.1) return;
            lastStatus = now;
            Parcel p = courier.Parcel;
            StatusData d = new StatusData();
            d.Fast = Program.FullSpeed;
            d.State = courier.State;
            if (p != null) { d.Kind = p.Kind; d.Cut = p.Cut; d.Sealed = p.Sealed; d.Big = p.Big; d.Shot = p.Shot; d.Seq = p.Seq; }
            d.Copies = courier.Copies; d.Dupes = courier.Dupes; d.Replaced = courier.Replaced; d.Recalled = courier.Recalled; d.Incoming = courier.Incoming;
            d.Parked = courier.Parked; d.Pastes = courier.Pastes; d.Delivered = courier.Delivered; d.Redelivered = courier.Redelivered; d.Express = courier.Express; d.QuietCount = courier.Quiet;
            d.Today = stats.Today; d.Total = stats.Total; d.Rank = stats.Rank;
            // The position shown is the carried parcel, else the newest delivery, else (-1,-1)
            // when neither exists.
            PointF pos = courier.Carry != null ? courier.Carry.Pos : (courier.Deliveries.Count > 0 ? courier.Deliveries[courier.Deliveries.Count - 1].Pos : new PointF(-1, -1));
            d.Px = (int)Math.Round(pos.X); d.Py = (int)Math.Round(pos.Y);
            d.Dx = (int)Math.Round(courier.LastTarget.X); d.Dy = (int)Math.Round(courier.LastTarget.Y);
            d.Src = courier.LastSrc;
            d.Pw = overlay.PeakSize.Width; d.Ph = overlay.PeakSize.Height; d.Frames = overlay.Frames; d.Renders = overlay.Renders; d.Shown = overlay.OnScreen; d.Alive = courier.Alive; d.Timer = overlay.Interval;
            d.Sounds = sound.Played;
            d.Err = Program.Errors;
            d.Paused = settings.Paused;
            d.Hidden = courier.Hidden(now);
            d.Phantoms = clip.Phantoms;
            d.TrayRect = trayRect;   // 태스크바 아이콘 좌표의 출처 — -1 미조회, 1 찾음, 0 폴백
            d.Hides = courier.Hides; d.PwBox = courier.PasswordBoxes; d.Capture = captureHidden; d.Uia = probe.UiaStarted; d.Listen = listening; d.UlwFail = overlay.PresentFailures;
            d.Diag = diag != null ? diag.Lines : 0;
            d.Raises = overlay.Raises;
            d.Sorts = courier.Sorts; d.Climbs = courier.Climbs; d.Throws = courier.Throws; d.SkitDrop = courier.SkitsDropped; d.Skits = courier.Skits.Count;
            status.Text = StatusLine.Compose(d);
        }

        // ---------------------------------------------------------------- Courier 가 부르는 화면 정보(UI 스레드 전용)
        private sealed class World : ICourierWorld
        {
            /// <summary>
            /// Forwards the courier's screen queries to native helpers, rounding points to whole
            /// pixels. TrayPoint goes through App's 2 s cache, and SameMonitor compares the monitor
            /// handles found at the two rounded points.
            /// </summary>
            private readonly App app;
            public World(App app) { this.app = app; }
            public PointF Cursor() => Native.Cursor();
            public PointF TrayPoint() => app.TrayPoint();
            public float ScaleAt(PointF p) => (float)Native.ScaleAt(Point.Round(p));
            public RectangleF WorkArea(PointF p) => Native.WorkAreaAt(Point.Round(p));
            public RectangleF MonitorAt(PointF p) => Native.MonitorAt(Point.Round(p));
            public bool SameMonitor(PointF a, PointF b) => Native.MonitorHandle(Point.Round(a)) == Native.MonitorHandle(Point.Round(b));
        }
    }

    // 상태 표시 창. WM_TEST 로 시험용 명령을 받는다.
    internal sealed class StatusWindow : Form
    {
        /// <summary>
        /// The WM_TEST handler matches this message number; WParam carries the command number
        /// passed to TestCommand.
        /// </summary>
        public const int WM_TEST = 0x8043;
        private readonly Action<int> command;
        public StatusWindow(Action<int> command) { this.command = command; ShowInTaskbar = false; }
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_TEST)
            {
                // 명령이 던진 예외가 데몬을 죽이지 않도록 여기서 기록하고 삼킨다.
                try { command((int)m.WParam); }
                catch (Exception e) { Program.Log(e); }
                // The sender sees a result of 1 whenever the message reached this handler, even if
                // the command threw.
                m.Result = new IntPtr(1);
                return;
            }
            base.WndProc(ref m);
        }
    }
}
