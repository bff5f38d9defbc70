/*
 * Keeps user options and daily delivery stats in a flat key=value file and round-trips them. Load
 * starts from field defaults, applies each recognised line and clamps values with Normalize. Save
 * clamps again, writes every key in a fixed order and swaps the file in through a temporary copy.
 * Read and write failures are absorbed: Load falls back to defaults and Save reports false.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace CopyCourier {
    // 설정 파일 — %APPDATA%\CopyCourier\settings.ini.
    // 형식은 "key=value" 한 줄씩.
    public sealed class Settings {
        public bool Paused;
        public bool Sound = true;
        public int Volume = 45;
        public bool Follow = true;
        public int Size = 2;              // 1~3
        public bool QuietFullscreen = true;
        public bool HideFromCapture;
        public bool Skits = true;
        public bool Welcomed;
        public AutostartMark AutostartState;

        /// <summary>
        /// Readonly reference; Load fills this instance in place and Save writes from it.
        /// </summary>
        public readonly StatsData Stats = new StatsData();

        /// <summary>
        /// Set only by Load and used as Save's target, so an instance that is to be saved comes
        /// from Load.
        /// </summary>
        public string FilePath { get; private set; }
        // 설정 파일이 없던 시작(첫 실행 또는 사용자가 지운 경우)
        public bool Fresh { get; private set; }

        /// <summary>
        /// Offered volume steps; Normalize clamps only to 0–100, so a loaded volume need not be one
        /// of these.
        /// </summary>
        public static readonly int[] VolumeChoices = { 20, 45, 80 };

        public static string DefaultPath() {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "CopyCourier", "settings.ini");
        }

        public static Settings Load(string path) {
            Settings s = new Settings();
            s.FilePath = path;
            try {
                // 없으면 첫 실행(또는 사용자가 지운 경우) — 같은 기본값이다
                if (!File.Exists(path)) { s.Fresh = true; }
                // 파일이 있어도 비정상적으로 크면 버린다
                else if (new FileInfo(path).Length < 64 * 1024) {
                    // A file of 64 KiB or more is skipped whole while Fresh stays false;
                    // ReadAllLines reads everything first, so a read error applies no line at all.
                    string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                    foreach (string line in lines) {
                        int eq = line.IndexOf('=');
                        // Skips lines with no '=' and lines with an empty key such as "=5";
                        // splitting at the first '=' keeps any later '=' in the value.
                        if (eq <= 0) continue;
                        // Later duplicate lines win; unknown keys are ignored.
                        s.Apply(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
                    }
                }
            } catch (IOException) { } catch (UnauthorizedAccessException) { }
            // Runs even after a caught exception, so values are in range either way.
            s.Normalize();
            return s;
        }

        /// <summary>
        /// An unparsable value leaves the field unchanged; bool.TryParse ignores case, so "True"
        /// works.
        /// </summary>
        void Apply(string key, string value) {
            switch (key) {
            case "paused": { bool b; if (bool.TryParse(value, out b)) Paused = b; break; }
            case "sound": { bool b; if (bool.TryParse(value, out b)) Sound = b; break; }
            case "follow": { bool b; if (bool.TryParse(value, out b)) Follow = b; break; }
            case "quietFullscreen": { bool b; if (bool.TryParse(value, out b)) QuietFullscreen = b; break; }
            case "hideFromCapture": { bool b; if (bool.TryParse(value, out b)) HideFromCapture = b; break; }
            case "skits": { bool b; if (bool.TryParse(value, out b)) Skits = b; break; }
            case "welcomed": { bool b; if (bool.TryParse(value, out b)) Welcomed = b; break; }
            case "autostartDefault": AutostartState = AutostartMarks.Parse(value); break;
            case "volume": { int n; if (Int(value, out n)) Volume = n; break; }
            case "size": { int n; if (Int(value, out n)) Size = n; break; }
            case "statsDay": Stats.Day = value; break;
            case "copiesToday": { int n; if (Int(value, out n)) Stats.Copies = n; break; }
            case "deliveriesToday": { int n; if (Int(value, out n)) Stats.Deliveries = n; break; }
            // Invariant culture, so "2.5" parses under any system locale, matching how Save writes
            // it.
            case "distanceToday": { double d; if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) Stats.Distance = d; break; }
            case "yesterday": { int n; if (Int(value, out n)) Stats.Yesterday = n; break; }
            case "totalDeliveries": { int n; if (Int(value, out n)) Stats.Total = n; break; }
            case "bestCount": { int n; if (Int(value, out n)) Stats.BestCount = n; break; }
            case "bestDay": Stats.BestDay = value; break;
            case "rankShown": { int n; if (Int(value, out n)) Stats.RankShown = n; break; }
            }
        }

        /// <summary>
        /// Integer style with invariant culture allows surrounding whitespace and a leading sign,
        /// so "-3" parses and is clamped later.
        /// </summary>
        static bool Int(string s, out int n) { return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n); }

        public void Normalize() {
            // e.g. volume 150 becomes 100, and size 0 becomes 1.
            Volume = Math.Max(0, Math.Min(100, Volume));
            Size = Math.Max(1, Math.Min(3, Size));
            Stats.Normalize();
        }

        // 저장이 실패해도 예외를 밖으로 내지 않고 false를 돌려준다.
        // 쓰기 전에 한 번 다듬어 범위 밖 값이 파일에 남지 않게 한다
        public bool Save() {
            // Clamping here also fixes the live fields, not just the written text.
            Normalize();
            StringBuilder sb = new StringBuilder();
            Line(sb, "paused", Paused);
            Line(sb, "sound", Sound);
            Line(sb, "volume", Volume);
            Line(sb, "follow", Follow);
            Line(sb, "size", Size);
            Line(sb, "quietFullscreen", QuietFullscreen);
            Line(sb, "hideFromCapture", HideFromCapture);
            Line(sb, "skits", Skits);
            Line(sb, "welcomed", Welcomed);
            // None is not written, so the next Load leaves the field at its default.
            if (AutostartState != AutostartMark.None) sb.Append("autostartDefault=").Append(AutostartMarks.Key(AutostartState)).Append("\r\n");
            sb.Append("statsDay=").Append(Stats.Day).Append("\r\n");
            Line(sb, "copiesToday", Stats.Copies);
            Line(sb, "deliveriesToday", Stats.Deliveries);
            // At most three decimals, invariant: 12.34567 is written as "12.346" and 3.0 as "3".
            sb.Append("distanceToday=").Append(Stats.Distance.ToString("0.###", CultureInfo.InvariantCulture)).Append("\r\n");
            Line(sb, "yesterday", Stats.Yesterday);
            Line(sb, "totalDeliveries", Stats.Total);
            Line(sb, "bestCount", Stats.BestCount);
            sb.Append("bestDay=").Append(Stats.BestDay).Append("\r\n");
            Line(sb, "rankShown", Stats.RankShown);
            try {
                string dir = Path.GetDirectoryName(FilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // 쓰다 만 파일이 남지 않게, 임시 파일에 쓰고 바꿔 치운다
                string tmp = FilePath + ".tmp";
                // UTF-8 without a BOM; Load's Encoding.UTF8 reads files with or without one.
                File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
                try {
                    // File.Replace swaps the temporary file over an existing target; with no
                    // target yet, Move renames it into place.
                    if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
                    else File.Move(tmp, FilePath);
                } catch (IOException) {
                    // If the swap throws an IOException, the text is written straight to the
                    // target and the temporary file is removed; a failure here reaches the outer
                    // catch and returns false.
                    File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
                    File.Delete(tmp);
                }
                return true;
            } catch (IOException) {
                return false;
            } catch (UnauthorizedAccessException) {
                return false;
            }
        }

        /// <summary>
        /// Writes lowercase true/false, which bool.TryParse in Apply reads back.
        /// </summary>
        static void Line(StringBuilder sb, string key, bool value) { sb.Append(key).Append('=').Append(value ? "true" : "false").Append("\r\n"); }
        static void Line(StringBuilder sb, string key, int value) { sb.Append(key).Append('=').Append(value.ToString(CultureInfo.InvariantCulture)).Append("\r\n"); }
    }
}
