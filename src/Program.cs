/*
 * Parses the command line and starts the app, one process per instance name. Two one-shot modes
 * write files and exit before any instance check. Otherwise a pair of named events decides whether
 * this process runs the tray app or only signals the running one to show itself or to quit.
 * Exceptions caught anywhere are passed to Log, which counts them and writes them to standard
 * error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace CopyCourier
{
    // 명령줄 스위치. 아무 스위치 없이 켠 것이 Plain 이다.
    public sealed class Options
    {
        /// <summary>
        /// Parse replaces this default with whether there were no arguments, so only an Options
        /// built directly keeps it true.
        /// </summary>
        public bool Plain = true;
        public string Instance = "main";
        public string SettingsPath;
        public bool Status;
        public bool Diag;
        public string RenderDir;
        public string IconPath;
        /// <summary>
        /// Null when no --only was given; each --only adds one title fragment.
        /// </summary>
        public List<string> OnlyTitles;
        public bool Demo;
        public bool Quit;

        public static Options Parse(string[] args)
        {
            // Any argument at all, even an unknown one, makes the start not Plain.
            Options o = new Options { Plain = args.Length == 0 };
            for (int i = 0; i < args.Length; i++)
            {
                // A switch that needs a value and has none at the end of the line is ignored.
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--status": o.Status = true; break;
                    case "--diag": o.Diag = true; break;
                    case "--demo": o.Demo = true; break;
                    case "--quit": o.Quit = true; break;
                    case "--settings": if (value != null) { o.SettingsPath = value; i++; } break;
                    case "--instance": if (value != null) { o.Instance = value; i++; } break;
                    case "--render": if (value != null) { o.RenderDir = value; i++; } break;
                    case "--icon": if (value != null) { o.IconPath = value; i++; } break;
                    case "--only":
                        // The list is created on the first --only, so it stays null when none is
                        // given.
                        if (value != null) { (o.OnlyTitles ?? (o.OnlyTitles = new List<string>())).Add(value); i++; }
                        break;
                }
            }
            return o;
        }
    }

    internal static class Program
    {
        private static int errors;

        // 잡은 예외의 수(상태 줄에 보인다).
        public static int Errors { get { return errors; } }
        // 고해상도 시계로 돌고 있는지(상태 줄에만 쓴다).
        public static bool FullSpeed { get { return Stopwatch.IsHighResolution; } }

        public static void Log(Exception e)
        {
            // Interlocked keeps the count exact when several threads log at once.
            Interlocked.Increment(ref errors);
            // Writing to standard error is wrapped so that logging itself never throws back into
            // the caller.
            try { Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + e); }
            catch (Exception) { }
        }

        [STAThread]
        private static int Main(string[] args)
        {
            Options options = Options.Parse(args);
            // These modes return before the named events are opened, so they also work while an
            // instance is running.
            if (options.RenderDir != null) { ArtSheet.Render(options.RenderDir); return 0; }
            if (options.IconPath != null) { IconArt.WriteIcon(options.IconPath); return 0; }

            // 인스턴스 이름마다 하나만 돈다. 두 번째 실행은 표시 이벤트를, --quit 은 종료 이벤트를 올린다.
            string name = @"Local\CopyCourier." + options.Instance;
            bool created;
            // created is true only for the process that made the show event; the Local\ prefix
            // limits the name to the current session.
            using (EventWaitHandle show = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".show", out created))
            using (EventWaitHandle quit = new EventWaitHandle(false, EventResetMode.AutoReset, name + ".quit"))
            {
                // With no running instance, --quit simply exits, because this process made the
                // event itself.
                if (options.Quit) { if (!created) quit.Set(); return 0; }
                if (!created) { show.Set(); return 0; }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // An explicit --settings path takes priority over the default location.
                Settings settings = Settings.Load(options.SettingsPath ?? Settings.DefaultPath());
                App app = new App(settings, options, quit, show);
                // Demo runs before the message loop starts.
                if (options.Demo) app.Demo();
                Application.Run(app);
            }
            return 0;
        }
    }
}
