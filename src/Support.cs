using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;

namespace CopyCourier
{
    // Start with Windows through the per-user Run key.
    public static class Autostart
    {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public const string ValueName = "CopyCourier";

        // Whether a Run value exists at all. If the key can't be read, answer true: leaving autostart
        // alone is safer than a wrong first-run enable.
        public static bool HasValue()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                    return k != null && k.GetValue(ValueName) != null;
            }
            catch (Exception) { return true; }
        }

        // Our own exe, nothing else. So a second app with the same name is someone else's.
        public static bool IsEnabled(string exePath)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
                {
                    object v = k == null ? null : k.GetValue(ValueName);
                    // Set stores the path in quotes, so they are trimmed before the
                    // case-insensitive compare.
                    return v != null && string.Equals(v.ToString().Trim('"'), exePath, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception) { return false; }
        }

        public static bool Set(string exePath, bool on)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    // Quoted so a path with spaces launches as a single program path.
                    if (on) k.SetValue(ValueName, "\"" + exePath + "\"");
                    else k.DeleteValue(ValueName, false);
                }
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public static class AutostartMarks
    {
        /// <summary>
        /// None is stored as the empty string. Parse maps that, and any unknown text, back to None.
        /// </summary>
        public static string Key(AutostartMark m) { return m == AutostartMark.Done ? "done" : (m == AutostartMark.Pending ? "pending" : ""); }
        public static AutostartMark Parse(string value)
        {
            return value == "done" ? AutostartMark.Done : (value == "pending" ? AutostartMark.Pending : AutostartMark.None);
        }
    }

    // The whole first-run decision, away from the UI. The mark and the Run value live in two separate
    // stores and aren't written atomically:
    //
    //   pending + Run missing   enable now.
    //   pending + Run found     leave the existing value alone.
    //   done    + Run found     nothing to do.
    //   done    + Run missing   nothing to do; the user or a failed enable removed it.
    public static class AutostartDefault
    {
        public static bool RealApp(Options o)
        {
            return o != null && o.Plain && o.Instance == "main" && o.SettingsPath == null
                && !o.Status && !o.Diag && o.RenderDir == null && o.IconPath == null && o.OnlyTitles == null;
        }

        public static bool FirstRun(bool realApp, bool fresh, AutostartMark mark)
        {
            // Pending always means first run. None means first run only together with fresh, and
            // Done never does.
            return realApp && (mark == AutostartMark.Pending || (fresh && mark == AutostartMark.None));
        }

        public static bool ShouldEnable(bool firstRun, bool markSaved, bool runValueExists)
        {
            return firstRun && markSaved && !runValueExists;
        }

        // Whether the exe sits under one of the temp folders.
        public static bool InTemp(string exe, string[] tempDirs)
        {
            if (string.IsNullOrEmpty(exe) || tempDirs == null) return false;
            foreach (string d in tempDirs)
            {
                // Unset TEMP or TMP variables come through as null and are skipped.
                if (string.IsNullOrEmpty(d)) continue;
                try
                {
                    // Trimming and re-adding one separator stops "C:\Temp" matching
                    // "C:\Temp2\x.exe". The length check drops drive roots such as "C:\" (3
                    // characters), which would otherwise match every path on that drive.
                    string root = Path.GetFullPath(d).TrimEnd('\\', '/') + "\\";
                    if (root.Length > 3 && Path.GetFullPath(exe).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (Exception) { }
            }
            return false;
        }

        public static string[] TempDirs()
        {
            // If any lookup throws, the list is empty and InTemp answers false.
            try { return new[] { Path.GetTempPath(), Environment.GetEnvironmentVariable("TEMP"), Environment.GetEnvironmentVariable("TMP"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp") }; }
            catch (Exception) { return new string[0]; }
        }

        // True only when the Run value was written just now. Done is recorded first, so a run cut off
        // mid-way doesn't get enabled again on the next launch.
        public static bool Apply(Settings s, bool realApp, bool fromTemp, Func<bool> runValueExists, Func<bool> enable)
        {
            if (s == null) return false;
            // Fresh counts only when the settings file is also absent on disk, so an existing file
            // never looks like a first run.
            bool fresh = s.Fresh && !File.Exists(s.FilePath);
            if (!FirstRun(realApp, fresh, s.AutostartState)) return false;

            // A copy started from a temp folder only records Pending and returns. The enable waits
            // for a launch from somewhere else, since Pending counts as first run whatever the
            // fresh flag says.
            if (fromTemp)
            {
                if (s.AutostartState != AutostartMark.Pending) { s.AutostartState = AutostartMark.Pending; s.Save(); }
                return false;
            }

            // Done is saved before enable() runs, and ShouldEnable needs that save to have
            // succeeded. If the mark can't be stored, the Run value is never written, so a later
            // launch can't enable it a second time.
            s.AutostartState = AutostartMark.Done;
            bool saved = s.Save();
            // && short-circuits, so enable() is only called when the mark was saved and no Run
            // value exists.
            return ShouldEnable(true, saved, runValueExists()) && enable();
        }
        public static void Settle(Settings s)
        {
            if (s != null && s.AutostartState != AutostartMark.Done) { s.AutostartState = AutostartMark.Done; s.Save(); }
        }
    }

    // The sounds, made apart from playback, so each can be checked without opening a device.
    public static class SoundBank
    {
        /// <summary>
        /// Sample counts below are seconds × 44100, for example 0.22 s → 9702 and 0.16 s → 7056.
        /// </summary>
        public const int Rate = 44100;

        public static short[] Make(Snd s) { return Finish(Raw(s), PeakOf(s)); }

        public static double[] Raw(Snd s)
        {
            switch (s)
            {
                case Snd.Pickup: return Pickup();
                case Snd.Snip: return Snip();
                case Snd.Shutter: return Shutter();
                case Snd.Stamp: return Stamp();
                case Snd.Tick: return Tick();
                default: return Doorbell();
            }
        }
        public static double PeakOf(Snd s)
        {
            switch (s) { case Snd.Stamp: return 0.9; case Snd.Pickup: return 0.75; case Snd.Doorbell: return 0.5; default: return 0.6; }
        }

        static double Noise(Random r) { return (r.NextDouble() * 2.0) - 1.0; }

        // The moment the copy lands: a pebble into water.
        //
        // A bright click, then a tone whose pitch falls fast, and a band-passed noise swish whose
        // centre climbs, coming in before the tone has faded so the two overlap.
        static double[] Pickup()
        {
            int n = 9702;   // ~0.22 s
            double[] b = new double[n];
            // Fixed seeds make each sound come out the same on every call.
            Random r = new Random(21);
            double bubblePhase = 0;
            double swLp = 0, swBp = 0;
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / Rate;

                // -- the bubble: a tone falling fast toward 450 Hz --
                if (t < 0.075)
                {
                    // The pitch starts at 900 Hz and falls to about 615 Hz after 20 ms. Because it
                    // changes, the phase is accumulated per sample rather than computed as f·t.
                    double f = 450 + 450 * Math.Exp(-t / 0.020);
                    bubblePhase += 2 * Math.PI * f / Rate;
                    double attack = Math.Min(1.0, t / 0.002) * Math.Exp(-t / 0.025);
                    b[i] += attack * (0.85 * Math.Sin(bubblePhase) + 0.15 * Math.Sin(2 * bubblePhase));
                    if (t < 0.003) b[i] += Noise(r) * 0.4 * (1.0 - t / 0.003);
                }

                // -- the swish: band-passed noise whose centre climbs --
                double u = t - 0.060;
                // The swish starts at 60 ms, while the bubble runs to 75 ms, so the two overlap
                // for 15 ms.
                if (u > 0)
                {
                    // The centre climbs from 800 Hz to 4000 Hz over 140 ms, then holds.
                    double bpF = 800 + 3200 * Math.Min(1.0, u / 0.140);
                    // This is a state-variable filter. swLp holds the low-pass state, swBp is the
                    // band-pass output, and 0.5 sets the damping. bpW is about 0.11 at 800 Hz and
                    // 0.56 at 4000 Hz.
                    double bpW = 2 * Math.Sin(Math.PI * bpF / Rate);
                    swLp += bpW * swBp;
                    double hp = Noise(r) - swLp - 0.5 * swBp;
                    swBp += bpW * hp;
                    // There is a 15 ms rise, and the swish reaches zero at u = 160 ms, i.e. t =
                    // 220 ms, the end of the buffer.
                    double env = Math.Min(1.0, u / 0.015) * Math.Max(0.0, 1.0 - u / 0.160);
                    // A 90 Hz wobble swings the level between 0.4 and 1.0.
                    double chop = 0.7 + 0.3 * Math.Sin(2 * Math.PI * 90 * u);
                    b[i] += swBp * env * chop * 0.9;
                }
            }
            return b;
        }

        // Scissors: two quick snips, the second a little softer. It's what a cut to the clipboard is.
        static double[] Snip()
        {
            int n = 5733;   // ~0.13 s
            double[] b = new double[n];
            Random r = new Random(31);
            double[] times = { 0.0, 0.035 };
            foreach (double t0 in times)
            {
                double hp = 0;
                // The second snip starts at sample 1543 (0.035 × 44100). Each snip is cut off
                // after 60 ms, so the second ends near 95 ms.
                for (int i = (int)(t0 * Rate); i < n; i++)
                {
                    double t = (double)i / Rate - t0;
                    if (t > 0.060) break;
                    double noise = Noise(r);
                    // The difference of successive noise samples is a crude high-pass, and it
                    // fades with a 4 ms time constant.
                    double hpw = (noise - hp) * Math.Exp(-t / 0.004);
                    hp = noise;
                    double click = Math.Sin(2 * Math.PI * 3400 * t) * Math.Exp(-t / 0.012) * 0.5;
                    b[i] += (hpw + click) * (t0 > 0 ? 0.85 : 1.0);
                }
            }
            return b;
        }

        // A camera shutter: two light steps with a soft low thud under them.
        static double[] Shutter()
        {
            int n = 4851;   // ~0.11 s
            double[] b = new double[n];
            Random r = new Random(41);
            double lp = 0;
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / Rate;
                double noise = Noise(r);
                // This is a one-pole low-pass of the same noise, used for the softer body.
                lp += 0.40 * (noise - lp);
                if (t < 0.004)
                    b[i] += noise * (1.0 - t / 0.004);
                if (t < 0.035)
                    b[i] += lp * 0.6 * Math.Min(1.0, t / 0.003) * (1.0 - t / 0.035);
                // The second step comes at 70 ms.
                double t2 = t - 0.070;
                if (t2 > 0 && t2 < 0.004)
                    b[i] += noise * 0.6 * (1.0 - t2 / 0.004);
                b[i] += Math.Sin(2 * Math.PI * 1900 * t) * Math.Exp(-t / 0.010) * 0.3;
            }
            return b;
        }

        // A rubber stamp: a body thud, a press, and a short crack at the start.
        static double[] Stamp()
        {
            int n = 11466;   // ~0.26 s
            double[] b = new double[n];
            Random r = new Random(51);
            double lp = 0;
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / Rate;
                // The instantaneous frequency is 170 − 900·t Hz, which falls to about 8 Hz at 0.18
                // s, where the fade below begins.
                double thud = Math.Sin(2 * Math.PI * (170 * t - 450 * t * t)) * Math.Min(1.0, t / 0.002) * Math.Exp(-t / 0.070);
                // The fade runs over 50 ms, reaching zero at 0.23 s.
                if (t > 0.180) thud *= Math.Max(0.0, 1.0 - (t - 0.180) / 0.050);
                double noise = Noise(r);
                lp += 0.12 * (noise - lp);
                double press = t < 0.060 ? lp * 2.4 * (1.0 - t / 0.060) : 0;
                double crack = t < 0.003 ? noise * (1.0 - t / 0.003) : 0;
                b[i] = thud + 0.6 * press + 0.5 * crack;
            }
            return b;
        }

        // A muted tick: a crisp noise accent plus two tones.
        static double[] Tick()
        {
            int n = 1984;   // ~0.045 s
            double[] b = new double[n];
            Random r = new Random(61);
            double prev = 0;
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / Rate;
                double noise = Noise(r);
                b[i] = (noise - prev) * 0.6 * Math.Exp(-t / 0.005)
                     + Math.Sin(2 * Math.PI * 1300 * t) * Math.Exp(-t / 0.009) * 0.7
                     + Math.Sin(2 * Math.PI * 240 * t) * Math.Exp(-t / 0.012) * 0.5;
                prev = noise;
            }
            return b;
        }

        // A doorbell: two bell tones, the second struck 0.16 s after the first.
        static double[] Doorbell()
        {
            int n = 27342;   // ~0.62 s
            double[] b = new double[n];
            double[] freqs = { 659.25, 523.25 };   // E5 then C5
            for (int k = 0; k < 2; k++)
            {
                int start = 7056 * k;   // the second joins 0.16 s in and the two ring together
                for (int i = start; i < n; i++)
                {
                    double t = (double)(i - start) / Rate;
                    double env = Math.Min(1.0, t / 0.004) * Math.Exp(-t / 0.16);
                    b[i] += env * (0.7 * Math.Sin(2 * Math.PI * freqs[k] * t)
                                 + 0.2 * Math.Sin(2 * Math.PI * freqs[k] * 2.0 * t)
                                 + 0.1 * Math.Sin(2 * Math.PI * freqs[k] * 3.01 * t) * Math.Exp(-t / 0.05));
                }
            }
            return b;
        }

        // Scale so the loudest sample sits at the sound's own peak, then fade it out over the last 220
        // samples so nothing ends with a click.
        public static short[] Finish(double[] s, double peak)
        {
            // The 1e-9 floor avoids dividing by zero on a silent buffer. An empty input returns an
            // empty array.
            double max = 1e-9;
            foreach (double x in s) max = Math.Max(max, Math.Abs(x));
            // The fade is capped at the sound's length, so very short sounds fade across all of
            // it.
            int fade = Math.Min(s.Length, 220);
            short[] w = new short[s.Length];
            for (int i = 0; i < s.Length; i++)
            {
                double v = (s[i] / max) * peak;
                int fromEnd = s.Length - 1 - i;
                // The last sample gets 0 and the one 110 from the end gets half.
                if (fromEnd < fade) v *= (double)fromEnd / fade;
                // The clamp keeps the cast inside the short range.
                w[i] = (short)Math.Round(Math.Max(-1.0, Math.Min(1.0, v)) * 32767.0);
            }
            return w;
        }
    }

    // After enough failures, stop retrying a dead device for a while, then try again on its own,
    // so a headset plugged in later is still heard.
    public sealed class FailureLatch
    {
        public const int Limit = 3;
        public const double RetryAfter = 30.0;

        private readonly object gate = new object();
        private int failures;
        private double brokenAt;

        public bool Broken(double now)
        {
            lock (gate)
            {
                if (failures < Limit) return false;
                if (now - brokenAt < RetryAfter) return true;
                // Once RetryAfter seconds have passed, the count restarts. It takes another Limit
                // failures to block again.
                failures = 0;   // cool off, then try again
                return false;
            }
        }
        /// <summary>
        /// brokenAt is set only when the count reaches exactly Limit, so failures past it don't
        /// extend the cool-off.
        /// </summary>
        public void Fail(double now) { lock (gate) { failures++; if (failures == Limit) brokenAt = now; } }
        public void Ok() { lock (gate) failures = 0; }
    }

    // Sounds through waveOut. Each voice opens its own device handle, so overlapping sounds are
    // mixed by the system.
    //
    // Everything that touches the device happens on one thread. waveOutUnprepareHeader can't
    // run while the same buffer is still queued, and a reset from another thread would race
    // the buffers it hands back.
    public sealed class SoundEngine : IDisposable
    {
        const int Voices = 4;
        const double IdleClose = 4.0;

        private readonly Thread thread;
        private readonly Queue<Request> queue = new Queue<Request>();
        private readonly AutoResetEvent wake = new AutoResetEvent(false);
        private readonly Voice[] voices = new Voice[Voices];
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly int headerSize = Marshal.SizeOf(typeof(Native.WAVEHDR));
        /// <summary>
        /// dwFlags is read straight from unmanaged memory because the driver sets WHDR_DONE there,
        /// not in any managed copy.
        /// </summary>
        private readonly int flagsOffset = (int)Marshal.OffsetOf(typeof(Native.WAVEHDR), "dwFlags");
        private readonly FailureLatch latch = new FailureLatch();
        private volatile bool stopping;
        private int played;

        public int Played { get { return played; } }
        private double Now { get { return clock.Elapsed.TotalSeconds; } }

        public SoundEngine()
        {
            for (int i = 0; i < Voices; i++) voices[i] = new Voice();
            thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Name = "sound";
            thread.Start();
        }

        public void Play(short[] samples, double gain)
        {
            if (samples == null || gain <= 0) return;
            // While the latch is broken, requests are dropped here and never reach the sound
            // thread.
            if (latch.Broken(Now)) return;
            lock (queue)
            {
                // At most 9 requests wait; when a tenth arrives, the oldest is discarded.
                if (queue.Count > 8) queue.Dequeue();   // a burst of copies still finishes sooner than it plays
                queue.Enqueue(new Request { Samples = samples, Gain = gain });
            }
            wake.Set();
        }

        void Run()
        {
            while (!stopping)
            {
                bool pending = false;
                foreach (Voice v in voices) if (v.Handle != IntPtr.Zero) pending = true;
                // While any device is open, wake every 500 ms so CloseIdle can run. With nothing
                // open, sleep until Play signals.
                wake.WaitOne(pending ? 500 : Timeout.Infinite);

                Request r;
                while (true)
                {
                    lock (queue)
                    {
                        if (queue.Count == 0) break;
                        r = queue.Dequeue();
                    }
                    try { Start(r); }
                    catch (Exception) { latch.Fail(Now); }
                }
                CloseIdle();
            }
            foreach (Voice v in voices) Close(v);
        }

        void Start(Request r)
        {
            double now = Now;
            Voice v = null;
            // A voice is free if it is closed, holds no queued buffer, or its buffer has finished.
            foreach (Voice c in voices) if (c.Handle == IntPtr.Zero || !c.Written || Done(c)) { v = c; break; }
            if (v == null)   // all four busy: take the oldest
            {
                v = voices[0];
                foreach (Voice c in voices) if (c.Started < v.Started) v = c;
            }

            if (!Open(v)) { latch.Fail(now); return; }
            // The buffer may still be queued from an earlier sound. It must be reset and
            // unprepared before it is overwritten or resized.
            Release(v);

            int n = r.Samples.Length;
            if (n * 2 > v.Capacity)
            {
                if (v.Buffer != IntPtr.Zero) Marshal.FreeHGlobal(v.Buffer);
                // Capacity is in bytes, 2 per sample. The floor of 88200 bytes is 1 s of 16-bit
                // mono at 44100 Hz, so most sounds reuse the buffer.
                v.Capacity = Math.Max(n * 2, 88200);
                v.Buffer = Marshal.AllocHGlobal(v.Capacity);
            }

            short[] pcm = new short[n];
            // Gain is capped at 1, so scaling can't push a sample past the short range.
            double g = Math.Min(1.0, r.Gain);
            for (int i = 0; i < n; i++)
                pcm[i] = (short)(r.Samples[i] * g);
            Marshal.Copy(pcm, 0, v.Buffer, n);

            // A new header has dwFlags zero, so Done reads false until the driver marks this
            // buffer finished.
            Native.WAVEHDR h = new Native.WAVEHDR();
            h.lpData = v.Buffer;
            h.dwBufferLength = (uint)(n * 2);
            Marshal.StructureToPtr(h, v.Header, false);
            if (Native.waveOutPrepareHeader(v.Handle, v.Header, (uint)headerSize) != 0) { latch.Fail(now); return; }
            if (Native.waveOutWrite(v.Handle, v.Header, (uint)headerSize) != 0)
            {
                // Unprepared again so a failed write doesn't leave the header prepared.
                Native.waveOutUnprepareHeader(v.Handle, v.Header, (uint)headerSize);
                latch.Fail(now);
                return;
            }
            v.Written = true;
            v.Started = now;
            // Idle time counts from when the sound started. CloseIdle skips voices that are still
            // playing.
            v.LastUse = now;
            latch.Ok();
            Interlocked.Increment(ref played);
        }

        bool Open(Voice v)
        {
            if (v.Handle != IntPtr.Zero) return true;
            Native.WAVEFORMATEX fmt = new Native.WAVEFORMATEX();
            fmt.wFormatTag = 1;           // PCM
            fmt.nChannels = 1;
            fmt.nSamplesPerSec = SoundBank.Rate;
            fmt.nAvgBytesPerSec = SoundBank.Rate * 2;
            fmt.nBlockAlign = 2;
            fmt.wBitsPerSample = 16;
            fmt.cbSize = 0;

            IntPtr h;
            // uint.MaxValue is the wave mapper; 0 asks for no callback.
            if (Native.waveOutOpen(out h, uint.MaxValue, ref fmt, IntPtr.Zero, IntPtr.Zero, 0u) != 0)
                return false;
            v.Handle = h;
            if (v.Header == IntPtr.Zero) v.Header = Marshal.AllocHGlobal(headerSize);
            v.Written = false;
            return true;
        }

        // Bit 1 of dwFlags is WHDR_DONE.
        bool Done(Voice v) { return (Marshal.ReadInt32(v.Header, flagsOffset) & 1) != 0; }

        // Only this thread touches the device, so resetting a voice here can't race a caller.
        void Release(Voice v)
        {
            if (!v.Written) return;
            // waveOutReset stops playback and hands the buffer back, which lets the unprepare
            // succeed.
            if (!Done(v)) Native.waveOutReset(v.Handle);
            Native.waveOutUnprepareHeader(v.Handle, v.Header, (uint)headerSize);
            v.Written = false;
        }

        void CloseIdle()
        {
            double now = clock.Elapsed.TotalSeconds;
            foreach (Voice v in voices)
            {
                if (v.Handle == IntPtr.Zero) continue;
                if (v.Written && !Done(v)) continue;
                if (now - v.LastUse > IdleClose) Close(v);
            }
        }

        void Close(Voice v)
        {
            if (v.Handle == IntPtr.Zero) return;
            Release(v);
            Native.waveOutClose(v.Handle);
            v.Handle = IntPtr.Zero;
            // The header block is kept and reused by Open; only the sample buffer is freed.
            if (v.Buffer != IntPtr.Zero) Marshal.FreeHGlobal(v.Buffer);
            v.Buffer = IntPtr.Zero;
            v.Capacity = 0;
        }

        public void Dispose()
        {
            stopping = true;
            wake.Set();
            // Run closes every voice after its loop ends. Join waits at most 1 s for that.
            thread.Join(1000);
        }

        private sealed class Voice
        {
            public IntPtr Handle;     // HWAVEOUT
            public IntPtr Header;     // WAVEHDR, unmanaged
            public IntPtr Buffer;
            public int Capacity;
            public bool Written;
            public double Started;
            public double LastUse;
        }

        private sealed class Request
        {
            public short[] Samples;
            public double Gain;
        }
    }
}
