using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace CopyCourier
{
    /// <summary>
    /// Tray icon plus its right-click menu: today's deliveries on top, then pause, cursor
    /// following, skits, sound, parcel size, fullscreen quiet, capture hiding, a demo,
    /// autostart and quit.
    /// </summary>
    internal sealed class Tray : IDisposable
    {
        private readonly App app;
        private readonly Settings settings;
        private readonly NotifyIcon icon = new NotifyIcon();
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        private readonly System.Collections.Generic.Dictionary<string, Icon> icons =
            new System.Collections.Generic.Dictionary<string, Icon>();
        private readonly int iconSize = SystemInformation.SmallIconSize.Width;
        private ToolStripMenuItem head;   // 오늘 건수·랭크 — 메뉴를 열 때 새로 그린다
        private ToolStripMenuItem sub;
        private ParcelKind load;          // 트레이 아이콘이 어떤 상태를 맡아 두고 있는지
        private bool loadBig;
        private bool loadCut;
        private bool loadSet;             // 한 번도 반영하지 않았을 때만 거짓

        public Tray(App app, Settings settings)
        {
            this.app = app;
            this.settings = settings;

            icon.ContextMenuStrip = menu;
            menu.ShowImageMargin = false;
            menu.ShowCheckMargin = true;
            // Items are rebuilt on every opening, so check marks, counts and the autostart state
            // match the moment the menu appears.
            menu.Opening += delegate { Build(); UpdateText(); };
            // 왼쪽 클릭으로 시험 배달. 오른쪽 클릭은 Windows가 메뉴를 맡는다.
            icon.MouseClick += delegate(object sender, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) app.Demo();
            };

            // loadSet is still false here, so this first call always assigns an icon and tooltip
            // before the icon is made visible.
            SetLoad(ParcelKind.None, false, false);
            Build();
            UpdateText();
            // 자정에 맞춰 한 번, 시계가 바뀌거나 자고 깬 뒤 한 번 날짜를 넘긴다
            midnight.Tick += delegate { NewDay(); };
            ArmMidnight();
            Microsoft.Win32.SystemEvents.TimeChanged += OnTimeChanged;
            Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;

            // Shown last, once the icon, tooltip and midnight timer are in place.
            icon.Visible = true;
        }

        // 다음 자정 조금 뒤에 한 번 울리는 타이머. 울릴 때마다 간격을 다시 잰다
        private readonly Timer midnight = new Timer();

        private void ArmMidnight()
        {
            // Stopping first restarts the countdown from the new interval rather than keeping time
            // already elapsed.
            midnight.Stop();
            midnight.Interval = TrayText.MsUntilMidnight(DateTime.Now);
            midnight.Start();
        }

        private void NewDay()
        {
            app.Stats.Roll();
            Refresh();
            // Re-armed after every roll, since each interval covers only one night.
            ArmMidnight();
        }

        // 시계와 시간대가 바뀔 때는 타이머의 남은 시간을 믿지 않고 다시 잰다
        private void OnTimeChanged(object sender, EventArgs e)
        {
            NewDay();
        }

        // 자고 깨어나면 그동안 놓친 자정을 따라잡는다
        private void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            if (e.Mode == Microsoft.Win32.PowerModes.Resume) NewDay();
        }

        public void Dispose()
        {
            // SystemEvents are static, so these handlers must be removed or they keep this object
            // alive and keep firing after disposal.
            Microsoft.Win32.SystemEvents.TimeChanged -= OnTimeChanged;
            Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            midnight.Dispose();
            icon.Visible = false;
            icon.Dispose();
            menu.Dispose();
            // The cached icons belong to this class; the NotifyIcon only shows one of them at a
            // time.
            foreach (Icon i in icons.Values) i.Dispose();
        }

        // ---------------------------------------------------------------- load

        /// <summary>
        /// Show what the courier is carrying in the tray icon. Icons are cached per state, so
        /// repeated calls with the same state cost nothing.
        /// </summary>
        public void SetLoad(ParcelKind kind, bool big, bool cut)
        {
            // Same state as last shown: no new icon and no tooltip update.
            if (loadSet && kind == load && big == loadBig && cut == loadCut) return;
            load = kind;
            loadBig = big;
            loadCut = cut;
            loadSet = true;

            // One cache entry per state. For example, kind None with big and cut set gives the key
            // "None+x".
            string key = kind + (big ? "+" : "") + (cut ? "x" : "");
            Icon icon;
            if (!icons.TryGetValue(key, out icon))
            {
                icon = IconArt.TrayIcon(iconSize, kind, big, cut);
                icons[key] = icon;
            }
            // this.icon is the NotifyIcon; the local icon shadows it.
            this.icon.Icon = icon;
            UpdateText();
        }

        /// <summary>Repaint what the menu shows. Called when the day rolls over.</summary>
        public void Refresh()
        {
            UpdateText();
            // Only an open menu needs its two lines repainted. A closed one is rebuilt on its next
            // opening.
            if (menu.Visible && head != null)
            {
                head.Text = HeadText();
                sub.Text = SubText();
            }
        }

        // A balloon is a notification area feature, not a window — it needs no owner form.
        public void Balloon(string title, string text)
        {
            icon.BalloonTipTitle = title;
            icon.BalloonTipText = text;
            icon.BalloonTipIcon = ToolTipIcon.None;
            icon.ShowBalloonTip(6000);
        }

        private string HeadText()
        {
            Stats st = app.Stats;
            return "오늘 배달 " + st.Today.ToString("N0") + "건 · " + st.RankName;
        }

        private string SubText()
        {
            Stats st = app.Stats;
            return "배송 거리 " + Stats.FormatDistance(st.DistanceToday) + " · 최고 기록 " + st.Best.ToString("N0") + "건";
        }

        private void UpdateText()
        {
            icon.Text = TrayText.Tooltip(app.Stats, settings.Paused, load);
        }

        // ---------------------------------------------------------------- menu

        private void Build()
        {
            // Clear only detaches the items, so they are disposed here. The copy lets that happen
            // after they have left the menu.
            var old = new System.Collections.Generic.List<ToolStripItem>();
            foreach (ToolStripItem i in menu.Items) old.Add(i);
            menu.Items.Clear();
            foreach (ToolStripItem i in old) i.Dispose();

            head = new ToolStripMenuItem(HeadText()); head.Enabled = false;   // 오늘 건수와 랭크
            sub = new ToolStripMenuItem(SubText()); sub.Enabled = false;      // 오늘 거리와 최고 기록
            menu.Items.Add(head);
            menu.Items.Add(sub);
            menu.Items.Add(new ToolStripSeparator());

            Check("일시정지", settings.Paused, delegate
            {
                app.SetPaused(!settings.Paused);
                // The tooltip also shows the paused state.
                UpdateText();
            });
            Check("커서 따라다니기", settings.Follow, delegate { app.SetFollow(!settings.Follow); });
            Check("단축키 장면", settings.Skits, delegate { app.SetSkits(!settings.Skits); });

            var vol = new ToolStripMenuItem("소리");
            // Turning sound off leaves Volume untouched.
            var quiet = new ToolStripMenuItem("끄기", null, delegate { settings.Sound = false; Save(); });
            quiet.Checked = !settings.Sound;
            vol.DropDownItems.Add(quiet);
            // The same three labels serve volume and parcel size, so Settings.VolumeChoices needs
            // at least three entries.
            string[] labels = { "작게", "보통", "크게" };
            for (int i = 0; i < labels.Length; i++)
            {
                // Copied on each pass because the for variable i is a single variable shared by
                // every delegate. Capturing it would leave all items with i == 3.
                int v = Settings.VolumeChoices[i];
                var item = new ToolStripMenuItem(labels[i], null, delegate
                {
                    settings.Volume = v;
                    settings.Sound = true;
                    Save();
                });
                // A level is checked only while sound is on.
                item.Checked = settings.Sound && settings.Volume == v;
                vol.DropDownItems.Add(item);
            }
            menu.Items.Add(vol);

            var size = new ToolStripMenuItem("소포 크기");
            for (int i = 0; i < labels.Length; i++)
            {
                // Parcel sizes run from 1 to 3.
                int v = i + 1;
                var item = new ToolStripMenuItem(labels[i], null, delegate { app.SetSize(v); });
                item.Checked = settings.Size == v;
                size.DropDownItems.Add(item);
            }
            menu.Items.Add(size);

            Check("전체 화면에서 쉬기", settings.QuietFullscreen,
                delegate { settings.QuietFullscreen = !settings.QuietFullscreen; Save(); });
            Check("화면 공유·녹화에서 숨기기", settings.HideFromCapture,
                delegate { app.SetHideFromCapture(!settings.HideFromCapture); });

            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(new ToolStripMenuItem("시험 배달", null, delegate { app.Demo(); }));

            string exe = Application.ExecutablePath;
            Check("Windows 시작 시 실행", Autostart.IsEnabled(exe), delegate {
                AutostartDefault.Settle(settings);
                // The state is read again at click time rather than taken from the check mark
                // built earlier. A false return means the change did not take.
                if (!Autostart.Set(exe, !Autostart.IsEnabled(exe)))
                    MessageBox.Show("시작 프로그램 등록을 바꾸지 못했어요.", "복사 택배",
                        MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            });

            menu.Items.Add(new ToolStripMenuItem("종료", null, delegate { app.Quit(); }));
        }

        private void Check(string text, bool on, EventHandler click)
        {
            var item = new ToolStripMenuItem(text, null, click);
            item.Checked = on;
            menu.Items.Add(item);
        }

        private void Save()
        {
            settings.Save();
            UpdateText();
        }

        // ---------------------------------------------------------------- rect

        /// <summary>
        /// The tray icon's screen rectangle, or empty when it cannot be found.
        /// <para>
        /// NotifyIcon keeps its window and id private, so they are read by reflection and the
        /// shell is asked for the icon's position.
        /// </para>
        /// </summary>
        public Rectangle IconRect()
        {
            try
            {
                // Both fields are private to NotifyIcon. If either lookup comes back null, the
                // method gives Rectangle.Empty instead of failing.
                FieldInfo fw = typeof(NotifyIcon).GetField("window", BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo fi = typeof(NotifyIcon).GetField("id", BindingFlags.NonPublic | BindingFlags.Instance);
                NativeWindow w = fw == null ? null : fw.GetValue(icon) as NativeWindow;
                if (w == null || fi == null) return Rectangle.Empty;
                return NativeClip.TrayIconRect(w.Handle, (int)fi.GetValue(icon));
            }
            catch (Exception)
            {
                return Rectangle.Empty;
            }
        }
    }

    /// <summary>트레이 툴팁 문구와 다음 자정까지의 간격</summary>
    public static class TrayText
    {
        // 툴팁은 63자 안에 들어가야 한다
        public static string Tooltip(Stats st, bool paused, ParcelKind load)
        {
            string label = paused ? "복사 택배 (일시정지)" : "복사 택배 · 오늘 " + st.Today.ToString("N0") + "건";
            if (!paused && load != ParcelKind.None) label += " · 소포 보관 중";
            // NotifyIcon.Text rejects longer strings on .NET Framework, so the label is cut at 63
            // characters.
            return label.Length <= 63 ? label : label.Substring(0, 63);
        }

        // 자정 1초 뒤까지 남은 밀리초. 최소 1초, 최대 int.MaxValue
        public static int MsUntilMidnight(DateTime now)
        {
            // At 23:59:30 this gives 30,000 + 1,000 = 31,000 ms, and at exactly midnight
            // 86,401,000 ms. The extra second makes the tick land after the date has changed.
            double ms = (now.Date.AddDays(1) - now).TotalMilliseconds + 1000;
            // The difference is always above zero and under a day, so the clamps only guard the
            // int cast.
            return (int)Math.Max(1000, Math.Min(int.MaxValue, ms));
        }
    }
}
