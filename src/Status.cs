using System;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace CopyCourier {
    // 상태 창에 한 줄로 보여 줄 값들. App.UpdateStatus 가 채운다.
    public sealed class StatusData {
        public bool Fast;
        public CourierState State;
        public ParcelKind Kind;
        public bool Cut, Sealed, Big, Shot;
        public uint Seq;
        public int Copies, Dupes, Replaced, Recalled, Incoming;
        public int Parked, Pastes, Delivered, Redelivered, Express, QuietCount;
        public int Today, Total, Rank;
        public int Px, Py, Dx, Dy;
        public string Src;
        public int Pw, Ph, Frames, Renders;
        public bool Shown;
        public int Alive, Timer, Sounds, Err;
        public bool Paused, Hidden;
        public int Phantoms, TrayRect, Hides, PwBox;
        public bool Capture, Uia, Listen;
        public int UlwFail, Diag, Raises;
        public int Sorts, Climbs, Throws, SkitDrop, Skits;
    }

    public static class StatusLine {
        /// <summary>
        /// Every field of StatusData in declaration order as name=value, separated by spaces. Names
        /// start lower-case, truth values read true/false and numbers use the invariant culture,
        /// e.g. "fast=true state=Idle kind=None ...".
        /// </summary>
        public static string Compose(StatusData d) {
            StringBuilder sb = new StringBuilder();
            foreach (FieldInfo f in typeof(StatusData).GetFields()) {
                object v = f.GetValue(d);
                if (sb.Length > 0) sb.Append(' ');
                sb.Append(char.ToLowerInvariant(f.Name[0])).Append(f.Name, 1, f.Name.Length - 1).Append('=')
                  .Append(v is bool ? ((bool)v ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }
    }
}
