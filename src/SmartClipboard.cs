/*
 * Holds the helpers for a clipboard courier: a size-capped diagnostic log, GDI drawing of the
 * parcel, truck and app icons plus a multi-size .ico writer, key classification with side-aware
 * modifier tracking, a reusable DIB surface for layered windows, and the motion and sizing math
 * for parcels. DiagLog.Clean cleans every evt, owner and format name before ClipLine writes it,
 * and Write rotates the file before it appends. ModifierTracker turns raw key events into
 * KeyStroke objects that KeyRules.Classify maps to a ChordKind. LayeredSurface is used in the
 * order Ensure, Clear, draw through Graphics, Present, and SurfaceRules sets its capacity. Spring,
 * Motion and Look give per-frame positions, tilt and shape sizes in pixels.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace CopyCourier {
  // 持久诊断日志: 事后无法重现用户的路径, 只能让他贴出这些事件行.
  // 上限只防文件无限增长: 超过后轮换到 diag.old.log.
  public sealed class DiagLog {
    /// <summary>
    /// 262144 bytes. Write checks the size before appending, so the file can pass this by one line
    /// before it rotates on the next write.
    /// </summary>
    public const long MaxBytes = 256 * 1024;

    /// <summary>
    /// Clean counts only the characters it keeps against this limit, so dropped characters use none
    /// of it.
    /// </summary>
    public const int MaxName = 64;

    readonly string path;

    public DiagLog(string path) { this.path = path; }

    public string FilePath { get { return path; } }
    /// <summary>
    /// The rotated file always goes in the log's own directory as diag.old.log, whatever the log
    /// itself is named.
    /// </summary>
    public string OldPath { get { return OldOf(path); } }
    /// <summary>
    /// Counts only the appends this instance made; it starts at zero and is not read back from the
    /// file.
    /// </summary>
    public int Lines { get; private set; }

    public static string OldOf(string path) {
      // GetDirectoryName gives null for a root path, and "" then makes Combine return the bare
      // relative name.
      return Path.Combine(Path.GetDirectoryName(path) ?? "", "diag.old.log"); }

    // 跟设置文件同目录: 用户能在一个地方找到两个文件.
    public static string NextTo(string settingsPath) {
      string dir = Path.GetDirectoryName(settingsPath);
      // A settings path with no directory, such as "settings.ini", gives the log path
      // ".\diag.log".
      return Path.Combine(string.IsNullOrEmpty(dir) ? "." : dir, "diag.log"); }

    static string Time(DateTime t) {
      // The fixed format and invariant culture keep timestamps the same shape and sortable
      // whatever the user's locale.
      return t.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture); }

    // 一行一个事件: 时刻, 类型, seq, 拥有者进程名, 格式数量和格式名.
    // sealed 的那一次只有这一个词, 没有任何可用于判断内容的信息.
    public static string ClipLine(DateTime at, string evt, uint seq, string owner, string[] formats, bool sealedCopy) {
      // Returns before any other argument is read, so the time, seq, owner and formats never reach
      // the line.
      if (sealedCopy) return "sealed";
      StringBuilder b = new StringBuilder(Time(at));
      b.Append(' ').Append(Clean(evt));
      b.Append(" seq=").Append(seq.ToString(System.Globalization.CultureInfo.InvariantCulture));
      // A null or empty owner is written as "?". An owner that Clean strips to nothing is written
      // as "owner=" with no value, so the two cases stay apart.
      b.Append(" owner=").Append(string.IsNullOrEmpty(owner) ? "?" : Clean(owner));
      // A null array is logged like an empty one. For example, owner "notepad" with formats
      // {"Text", "Unicode Text"} gives "<time> update seq=7 owner=notepad formats=2 [Text, Unicode
      // Text] markers=none".
      int n = formats == null ? 0 : formats.Length;
      b.Append(" formats=").Append(n.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(" [");
      for (int i = 0; i < n; ++i) {
        if (i > 0) b.Append(", ");
        b.Append(Clean(formats[i])); }
      b.Append("] markers=none");
      return b.ToString(); }

    public static string PasteLine(DateTime at, uint seq, bool sealedParcel) {
      if (sealedParcel) return "sealed";
      // For example, seq 12 gives "<time> paste seq=12".
      return Time(at) + " paste seq=" + seq.ToString(System.Globalization.CultureInfo.InvariantCulture); }

    // 格式名可以很长, 也可能是别的程序任意构造的: 它只是被读来的数据, 先裁长度再落盘.
    // 控制字符、代理项、方括号和逗号逐个丢弃, 一行之内只有 ", " 与 "[ ]" 两种分隔.
    // UnicodeCategory.Format 覆盖零宽字符与双向控制符: 它们会让读日志的人看错这一行.
    public static string Clean(string s) {
      if (string.IsNullOrEmpty(s)) return "";
      StringBuilder b = new StringBuilder(Math.Min(s.Length, MaxName));
      foreach (char ch in s) {
        // This check runs before each character, so the output is never longer than 64. A
        // 100-letter name keeps its first 64 letters.
        if (b.Length >= MaxName) break;
        // Surrogates are dropped one at a time, so a character outside the BMP, such as an emoji,
        // disappears whole and leaves no half pair. 127 is DEL.
        if (ch < 32 || ch == 127 || ch == '[' || ch == ']' || ch == ',' || char.IsSurrogate(ch)) continue;
        if (char.GetUnicodeCategory(ch) == System.Globalization.UnicodeCategory.Format) continue;
        b.Append(ch); }
      return b.ToString(); }

    // 任何失败都咽掉: 这是旁路记录, 不能把应用拖成崩溃.
    public void Write(string line) {
      try {
        FileInfo f = new FileInfo(path);
        // The old file is deleted first because File.Move throws when the destination already
        // exists.
        if (f.Exists && f.Length >= MaxBytes) {
          string old = OldPath;
          if (File.Exists(old)) File.Delete(old);
          File.Move(path, old); }
        string dir = Path.GetDirectoryName(path);
        // CreateDirectory does nothing if the directory exists. It lets the first write succeed in
        // a folder that is missing.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // UTF8Encoding(false) writes no BOM, so a new file starts with plain text. Lines end in
        // CRLF.
        File.AppendAllText(path, line + "\r\n", new UTF8Encoding(false));
        // Only IOException and UnauthorizedAccessException are swallowed below, and both skip this
        // count.
        Lines += 1;
      } catch (IOException) {
      } catch (UnauthorizedAccessException) {
      }
    }
  }

  // 全部用 GDI 画. 绘制方法只画到 Graphics 上, 位图与图标入口在其上包一层.
  public static class IconArt {
    /// <summary>
    /// Opaque blue used for the truck frame.
    /// </summary>
    static readonly Color Steel = Color.FromArgb(0xFF, 0x4F, 0x8F, 0xD6);

    // 托盘图标反映载物, 共 7 张; 索引顺序 = 下表顺序.
    public static readonly ParcelKind[] TrayLoads = {
      ParcelKind.None, ParcelKind.Text, ParcelKind.Rich, ParcelKind.Image, ParcelKind.Files, ParcelKind.Mystery, ParcelKind.Sealed };

    // 信封形状不贴标签; 其余形状按载物种类贴.
    public static void DrawParcel(Graphics g, RectangleF r, ParcelKind k, bool big, bool cut) {
      Shape sh = Look.ShapeOf(k, big, cut);
      Sticker st = sh == Shape.Envelope || sh == Shape.Registered ? Sticker.None : ParcelArt.StickerOf(k, false);
      // The line width scales with the rect height at one unit per 40 px, with a floor of 0.5. A
      // 7.28-high tray envelope gets 0.182, which rises to 0.5. The cut flag is passed only for
      // shapes other than Registered.
      ParcelArt.Draw(g, r, sh, st, cut && sh != Shape.Registered, false, Math.Max(0.5f, r.Height / 40f)); }

    public static void DrawTruck(Graphics g, int s, ParcelKind load, bool big) {
      DrawTruck(g, s, load, big, false); }

    // 手推车: 载物先画, 车架与车轮画在上面.
    public static void DrawTruck(Graphics g, int s, ParcelKind load, bool big, bool cut) {
      g.SmoothingMode = SmoothingMode.AntiAlias;
      // Coordinates are on a 16-unit grid, so at s=32 one unit is 2 px.
      float u = s / 16f;
      if (load != ParcelKind.None) {
        Shape sh = Look.ShapeOf(load, big, cut);
        SizeF ls = Look.ShapeSize(sh);
        // The parcel spans x 5.4 to 15.8 units and reaches a little past the base line's end at
        // 15.0.
        float w = 10.4f * u;
        // The height keeps the shape's aspect. At s=16 an envelope (40x28) is 10.4 by 7.28, with
        // its bottom at 12.4, one unit above the base line at 13.4.
        float h = w * ls.Height / ls.Width;
        DrawParcel(g, new RectangleF(5.4f * u, 12.4f * u - h, w, h), load, big, cut); }
      // The minimum widths keep the frame visible at 16 px. The wider dark halo is drawn under the
      // blue stroke to outline it against any tray background.
      using (Pen truck = new Pen(Steel, Math.Max(1.4f, 1.9f * u)))
      using (Pen halo = new Pen(Color.FromArgb(0xDC, 20, 30, 45), Math.Max(2.4f, 3.3f * u)))
      using (SolidBrush hub = new SolidBrush(Color.FromArgb(0xFF, 40, 44, 52)))
      using (SolidBrush dot = new SolidBrush(Color.FromArgb(0xFF, 200, 205, 215))) {
        truck.StartCap = truck.EndCap = halo.StartCap = halo.EndCap = LineCap.Round;
        // Handle at the top left, down the upright at x=4.6, then along the base at y=13.4.
        PointF[] leg = { new PointF(2.2f * u, 1.6f * u), new PointF(4.6f * u, 1.6f * u),
          new PointF(4.6f * u, 13.4f * u), new PointF(15.0f * u, 13.4f * u) };
        g.DrawLines(halo, leg);
        g.DrawLines(truck, leg);
        // The wheel is centred on the corner of the frame. The hub dot's diameter hr/1.3 equals
        // twice its radius hr/2.6.
        float hr = 2.4f * u;
        g.FillEllipse(hub, 4.8f * u - hr, 13.4f * u - hr, 2 * hr, 2 * hr);
        // 车轮的浅色描边.
        using (Pen stroke = new Pen(Color.FromArgb(0xFF, 150, 158, 172), Math.Max(0.8f, 0.55f * u)))
          g.DrawEllipse(stroke, 4.8f * u - hr, 13.4f * u - hr, 2 * hr, 2 * hr);
        g.FillEllipse(dot, 4.8f * u - hr / 2.6f, 13.4f * u - hr / 2.6f, hr / 1.3f, hr / 1.3f); } }

    // 应用图标: 一个包裹, 右下角一个红圈.
    public static void DrawApp(Graphics g, int s) {
      g.SmoothingMode = SmoothingMode.AntiAlias;
      // Covers 6% to 92% of the width and 14% to 86% of the height, a ratio of about 1.19 that
      // matches the Box shape (48x40) that ShapeOf gives for Rich.
      RectangleF box = new RectangleF(s * 0.06f, s * 0.14f, s * 0.86f, s * 0.72f);
      DrawParcel(g, box, ParcelKind.Rich, false, false);
      // A mostly opaque red ring spanning 0.56 to 0.86 of the size, with a pen at least 1 px wide.
      using (Pen p = new Pen(Color.FromArgb(0xE6, 0xD3, 0x2F, 0x2F), Math.Max(1f, s * 0.06f)))
        g.DrawEllipse(p, s * 0.56f, s * 0.48f, s * 0.30f, s * 0.30f);
    }

    static Bitmap Canvas(int s, Action<Graphics> draw) {
      // The caller owns the returned bitmap. Clearing to Transparent leaves undrawn pixels at
      // alpha 0.
      Bitmap bmp = new Bitmap(s, s, PixelFormat.Format32bppArgb);
      using (Graphics g = Graphics.FromImage(bmp)) {
        g.Clear(Color.Transparent);
        draw(g); }
      return bmp; }

    public static Bitmap AppImage(int s) {
      return Canvas(s, g => DrawApp(g, s)); }

    public static Bitmap TruckImage(int s, ParcelKind load, bool big) {
      return TruckImage(s, load, big, false); }

    public static Bitmap TruckImage(int s, ParcelKind load, bool big, bool cut) {
      return Canvas(s, g => DrawTruck(g, s, load, big, cut)); }

    public static Icon TrayIcon(int size, ParcelKind load, bool big) {
      return TrayIcon(size, load, big, false); }

    // GetHicon 的句柄不归 Icon 所有: 克隆出独立的图标后立即销毁句柄.
    public static Icon TrayIcon(int size, ParcelKind load, bool big, bool cut) {
      // Sizes under 16 are raised to 16. The bitmap is disposed once the clone exists, and the
      // caller must dispose the returned Icon.
      using (Bitmap bmp = TruckImage(Math.Max(16, size), load, big, cut)) {
        IntPtr h = bmp.GetHicon();
        try {
          using (Icon icon = Icon.FromHandle(h))
            return (Icon)icon.Clone();
        } finally {
          Native.DestroyIcon(h); } } }

    // 多尺寸 .ico: 每个尺寸一张 PNG, 256 在目录项里记为 0.
    public static void WriteIcon(string path) {
      int[] sizes = { 16, 24, 32, 48, 64, 256 };
      byte[][] pngs = new byte[sizes.Length][];
      for (int i = 0; i < sizes.Length; ++i) {
        using (Bitmap bmp = AppImage(sizes[i]))
        using (MemoryStream ms = new MemoryStream()) {
          bmp.Save(ms, ImageFormat.Png);
          pngs[i] = ms.ToArray(); } }
      using (FileStream fs = File.Create(path))
      using (BinaryWriter w = new BinaryWriter(fs)) {
        // ICONDIR header: reserved 0, type 1 for an icon, then the image count.
        w.Write((ushort)0);
        w.Write((ushort)1);
        w.Write((ushort)sizes.Length);
        // Image data starts after the 6-byte header and one 16-byte entry per size: 6 + 16*6 =
        // 102.
        int offset = 6 + 16 * sizes.Length;
        for (int i = 0; i < sizes.Length; ++i) {
          // Each entry holds width and height, colour count 0, reserved 0, planes 1, 32 bpp, the
          // PNG byte length and its offset. The offsets add up from 102 in the same order the PNGs
          // are written below.
          byte dim = (byte)(sizes[i] >= 256 ? 0 : sizes[i]);
          w.Write(dim);
          w.Write(dim);
          w.Write((byte)0);
          w.Write((byte)0);
          w.Write((ushort)1);
          w.Write((ushort)32);
          w.Write(pngs[i].Length);
          w.Write(offset);
          offset += pngs[i].Length; }
        foreach (byte[] png in pngs) w.Write(png); } }
  }

  /// <summary>
  /// Plain data from ModifierTracker.Feed. Time is the caller's now value, and Repeat is set when
  /// the key was already held.
  /// </summary>
  public sealed class KeyStroke {
    public int Vk;
    public int Scan;
    public bool Extended;
    public bool Shift;
    public bool Ctrl;
    public bool Alt;
    public bool Win;
    public bool Repeat;
    public double Time;
  }

  public static class KeyRules {
    // Shift/Ctrl/Alt、CapsLock、Win、NumLock、ScrollLock 及其左右专用码.
    public static bool IsModifier(int vk) {
      // Lock keys count too, so pressing them is never classed as Typing.
      switch (vk) {
        case VK.Shift: case VK.Control: case VK.Menu: case VK.Capital: case VK.LWin: case VK.RWin:
        case VK.NumLock: case VK.Scroll:
        case VK.LShift: case VK.RShift: case VK.LControl: case VK.RControl: case VK.LMenu: case VK.RMenu:
          return true;
        default:
          return false; } }

    /// <summary>
    /// Order matters. Modifiers come first, then PrintScreen with any modifiers, then Win chords,
    /// then any Alt chord is None. So Ctrl+Alt+V, which AltGr produces, is not Paste.
    /// </summary>
    public static ChordKind Classify(KeyStroke k) {
      int vk = k.Vk;
      if (IsModifier(vk)) return ChordKind.Modifier;
      if (vk == VK.Snapshot) return ChordKind.Screenshot; // PrintScreen
      if (k.Win) {
        // Win+Shift+S
        if (vk != VK.S || !k.Shift || k.Ctrl || k.Alt) return ChordKind.None;
        return ChordKind.Screenshot; }
      if (k.Alt) return ChordKind.None;
      if (k.Ctrl) {
        if (vk == VK.V) return ChordKind.Paste;
        if (vk == VK.C) return ChordKind.Copy;
        // Ctrl+Shift+X falls through to Typing, while Ctrl+Shift+C is still Copy because Shift is
        // not checked for C.
        if (vk == VK.X && !k.Shift) return ChordKind.Cut;
        // Requiring the extended flag keeps numpad 0 with NumLock off, which shares VK.Insert,
        // from counting as Copy.
        if (vk == VK.Insert && k.Extended && !k.Shift) return ChordKind.Copy;
        if (vk == VK.F) return ChordKind.Sort;
        if (vk == VK.Up) return ChordKind.ClimbUp;
        if (vk == VK.Down) return ChordKind.ClimbDown;
        if (vk == VK.Return) return ChordKind.Throw; // Enter
        return ChordKind.Typing; }
      // Reached only without Ctrl. The extended flag keeps numpad 0 and the numpad decimal key,
      // with NumLock off, from counting.
      if (k.Shift && k.Extended && vk == VK.Insert) return ChordKind.Paste;
      if (k.Shift && k.Extended && vk == VK.Delete) return ChordKind.Cut;
      // Ctrl+Enter was already handled above. Extended is not checked, so numpad Enter also
      // throws.
      if (vk == VK.Return) return ChordKind.Throw;
      return ChordKind.Typing; }

    // 剪切之后若又有一次普通复制落在窗口内, 这次就不算剪切.
    public static bool IsCut(double at, double lastCut, double lastPlainCopy, double window) {
      // The negated form also returns false when a value is NaN. Example with window 1: at=10 and
      // lastCut=9.5 is inside the window.
      if (!(at - lastCut <= window)) return false;
      // Continuing the example, lastPlainCopy=9.8 lies after the cut and by at, so the result is
      // not a cut. lastPlainCopy=9.0 gives a cut.
      return !(lastPlainCopy > lastCut) || !(lastPlainCopy <= at); }
  }

  // 按左右专用码记住按下的修饰键, 据此给每次按键标上修饰状态.
  public sealed class ModifierTracker {
    /// <summary>
    /// Side-specific key mapped to its first-press time. An entry stays until its key-up or until
    /// Reconcile drops it.
    /// </summary>
    readonly Dictionary<int, double> down = new Dictionary<int, double>();

    public static int Specific(int vk, int scan, bool e0) {
      switch (vk) {
        // Scan code 54 maps to RShift and every other code to LShift. Ctrl and Alt use the
        // extended flag instead.
        case VK.Shift: return scan == 54 ? VK.RShift : VK.LShift;
        case VK.Control: return e0 ? VK.RControl : VK.LControl;
        case VK.Menu: return e0 ? VK.RMenu : VK.LMenu;
        // Keys that are already side-specific, such as LWin, are returned unchanged.
        default: return vk; } }

    public KeyStroke Feed(int vk, int scan, bool e0, bool up, double now) {
      int key = Specific(vk, scan, e0);
      // Key-ups produce no stroke. Removing a key that is not present is harmless.
      if (up) { down.Remove(key); return null; }
      bool repeat = down.ContainsKey(key);
      // Auto-repeats keep the first-press time, so Reconcile measures from the original press.
      if (!repeat) down[key] = now;
      // The key is recorded before the flags are read, so pressing Shift alone reports Shift=true.
      // Example: LCtrl down at 0.0, then C at 0.3, gives Ctrl=true and Repeat=false.
      return new KeyStroke {
        Vk = vk, Scan = scan, Extended = e0, Repeat = repeat, Time = now,
        Shift = IsDown(VK.LShift) || IsDown(VK.RShift),
        Ctrl = IsDown(VK.LControl) || IsDown(VK.RControl),
        Alt = IsDown(VK.LMenu) || IsDown(VK.RMenu),
        Win = IsDown(VK.LWin) || IsDown(VK.RWin) }; }

    public KeyStroke FeedReconciled(int vk, int scan, bool e0, bool up, double now, Func<int, bool> reallyDown) {
      // Reconciling only on key-down, before Feed, keeps a modifier whose release was missed from
      // tagging the new stroke. A null callback skips it.
      if (!up && reallyDown != null) Reconcile(reallyDown, now);
      return Feed(vk, scan, e0, up, now); }

    public bool IsDown(int specificVk) { return down.ContainsKey(specificVk); }

    public int HeldCount { get { return down.Count; } }

    public void Clear() { down.Clear(); }

    // 丢掉按下超过一秒、实际已松开的键 (松开事件被别处吞掉的情形).
    public void Reconcile(Func<int, bool> reallyDown, double now) {
      // Keys are collected first because removing from a Dictionary during foreach breaks the
      // enumeration.
      List<int> stale = null;
      foreach (KeyValuePair<int, double> kv in down) {
        // Example: LShift recorded at 5.0 with its key-up lost. At 6.2, if reallyDown is false, it
        // is removed. At 5.8 it stays even if released.
        if (now - kv.Value > 1.0 && !reallyDown(kv.Key)) {
          if (stale == null) stale = new List<int>();
          stale.Add(kv.Key); } }
      if (stale != null)
        foreach (int key in stale) down.Remove(key); }
  }

  // 托管面容量按 256 步长向上取整; 只有纯携带时才允许回缩.
  public static class SurfaceRules {
    public const int Step = 256;

    public static Size RoundUp(Size wanted) {
      // (w+255)/256*256 per axis: 300 becomes 512, 256 stays 256, and 0 stays 0.
      return new Size((wanted.Width + Step - 1) / Step * Step, (wanted.Height + Step - 1) / Step * Step); }

    public static Size Grow(Size capacity, Size wanted) {
      // An empty capacity always rebuilds. Example: capacity 512x256 with wanted 300x400 takes the
      // per-axis max 512x400 and rounds to 512x512.
      if (!capacity.IsEmpty && wanted.Width <= capacity.Width && wanted.Height <= capacity.Height) return capacity;
      return RoundUp(new Size(Math.Max(wanted.Width, capacity.Width), Math.Max(wanted.Height, capacity.Height))); }

    public static bool ShouldShrink(Size capacity, Size wanted, bool onlyCarry) {
      if (!onlyCarry || capacity.IsEmpty || wanted.Width <= 0 || wanted.Height <= 0) return false;
      Size r = RoundUp(wanted);
      // The long maths avoids int overflow. Example: capacity 1024x512 (524288) against wanted
      // 200x200, rounded to 256x256 (65536 doubled is 131072), so it shrinks.
      return (long)capacity.Width * capacity.Height > 2L * r.Width * r.Height; }

    public static Size Next(Size capacity, Size wanted, bool onlyCarry) {
      // A shrink grows from Empty, which is just RoundUp(wanted), 256x256 in the example above.
      return Grow(ShouldShrink(capacity, wanted, onlyCarry) ? Size.Empty : capacity, wanted); }
  }

  // 分层窗口逐帧复用的托管面.
  // 缓冲区不够大才重建, 容量足够时只换内容 —— 不能每帧新建 DIB.
  // 托管位图 (PixelFormat.Format32bppPArgb) 的每个像素恒为预乘.
  internal sealed class LayeredSurface : IDisposable {
    readonly SolidBrush clear = new SolidBrush(Color.Transparent);
    /// <summary>
    /// oldBitmap is the DC's original bitmap, which is put back before the DIB is deleted.
    /// </summary>
    IntPtr memDc, dib, oldBitmap;
    Bitmap bitmap;
    Graphics graphics;
    Size capacity;

    public Graphics Graphics { get { return graphics; } }
    public Size Capacity { get { return capacity; } }

    // 容量不足时按步长向上重建; 足够时不动.
    public void Ensure(Size wanted) {
      // Rejecting empty sizes means Grow never yields an empty capacity.
      if (wanted.Width <= 0 || wanted.Height <= 0) throw new ArgumentException("empty surface");
      if (graphics != null && wanted.Width <= capacity.Width && wanted.Height <= capacity.Height) return;
      // Ensure uses Grow, so it never shrinks the surface.
      Size grown = SurfaceRules.Grow(capacity, wanted);
      // Old handles are freed first. If creation then fails, the object is left released with
      // capacity Empty.
      Release();
      memDc = Native.CreateCompatibleDC(IntPtr.Zero);
      Native.BITMAPINFOHEADER h = new Native.BITMAPINFOHEADER();
      // 40 is the BITMAPINFOHEADER size. Compression stays 0, uncompressed RGB.
      h.biSize = 40; h.biWidth = grown.Width; h.biHeight = -grown.Height; h.biPlanes = 1; h.biBitCount = 32; // 负高: 自上而下
      IntPtr bits;
      // Usage 0 is DIB_RGB_COLORS. bits receives the pixel memory that the Bitmap below wraps.
      dib = Native.CreateDIBSection(memDc, ref h, 0, out bits, IntPtr.Zero, 0);
      if (dib == IntPtr.Zero || bits == IntPtr.Zero) { Release(); throw new OutOfMemoryException("CreateDIBSection failed"); }
      // The previous bitmap returned here is kept for Release.
      oldBitmap = Native.SelectObject(memDc, dib);
      // 32 位像素的 stride 恰为 width*4.
      bitmap = new Bitmap(grown.Width, grown.Height, grown.Width * 4, PixelFormat.Format32bppPArgb, bits);
      graphics = Graphics.FromImage(bitmap);
      capacity = grown;
    }

    public void Clear(Size area) {
      if (graphics == null) return;
      // SourceCopy 让透明色直接覆盖像素, 而不是与旧内容混合.
      graphics.ResetTransform();
      graphics.CompositingMode = CompositingMode.SourceCopy;
      // ResetTransform makes this rect device pixels. The area is clipped to the capacity, and
      // SourceOver is restored for later drawing.
      graphics.FillRectangle(clear, 0, 0, Math.Min(area.Width, capacity.Width), Math.Min(area.Height, capacity.Height));
      graphics.CompositingMode = CompositingMode.SourceOver;
    }

    // 呈现面积不超过容量.
    public bool Present(IntPtr hwnd, Point location, Size size) {
      if (graphics == null) return false;
      graphics.Flush(FlushIntention.Sync); // DIB 是共享内存: 先刷入再合成
      Native.POINT dst = new Native.POINT { X = location.X, Y = location.Y }, src = new Native.POINT();
      // Clamping to capacity keeps UpdateLayeredWindow from reading past the DIB.
      Native.SIZE sz = new Native.SIZE { cx = Math.Min(size.Width, capacity.Width), cy = Math.Min(size.Height, capacity.Height) };
      // SourceConstantAlpha 255 leaves the per-pixel alpha in sole control.
      Native.BLENDFUNCTION blend = new Native.BLENDFUNCTION { BlendOp = Native.AC_SRC_OVER, SourceConstantAlpha = 255, AlphaFormat = Native.AC_SRC_ALPHA };
      return Native.UpdateLayeredWindow(hwnd, IntPtr.Zero, ref dst, ref sz, memDc, ref src, 0, ref blend, Native.ULW_ALPHA);
    }

    public void Release() {
      if (graphics != null) { graphics.Dispose(); graphics = null; }
      if (bitmap != null) { bitmap.Dispose(); bitmap = null; }
      // Puts the original bitmap back in the DC before the DIB is deleted, since a selected bitmap
      // must not be deleted.
      if (memDc != IntPtr.Zero && oldBitmap != IntPtr.Zero) Native.SelectObject(memDc, oldBitmap);
      if (dib != IntPtr.Zero) { Native.DeleteObject(dib); dib = IntPtr.Zero; }
      if (memDc != IntPtr.Zero) { Native.DeleteDC(memDc); memDc = IntPtr.Zero; }
      // Capacity Empty forces the next Ensure to rebuild. A second Release finds nothing to free.
      oldBitmap = IntPtr.Zero; capacity = Size.Empty;
    }

    public void Dispose() { Release(); clear.Dispose(); }
  }

  // 随动阻尼弹簧: a = ω²(x*−x) − 2ζω·v, 固定 8ms 子步, 单位像素.
  public sealed class Spring {
    public const float MaxTiltDeg = 14f;

    /// <summary>
    /// Look.Omega supplies per-shape rates. With zeta below 1 the motion overshoots slightly before
    /// settling.
    /// </summary>
    public float Omega = 14f;
    public float Zeta = 0.65f;
    public PointF Pos;
    public PointF Vel;
    public bool Settled = true;

    public void Snap(PointF p) { Pos = p; Vel = PointF.Empty; Settled = true; }

    public void Step(PointF target, double dt) {
      if (dt <= 0) return;
      // A non-positive dt, or a settled spring already at the target, does nothing. A new target
      // wakes it.
      if (Settled && Pos == target) return;
      Settled = false;
      // Example: dt=0.033 gives ceil(4.125)=5 substeps of 0.0066 s. Velocity is updated before
      // position, so each position step uses the new velocity.
      int sub = Math.Max(1, (int)Math.Ceiling(dt / 0.008));
      float h = (float)(dt / sub), o = Omega, z = Zeta;
      for (int i = 0; i < sub; ++i) {
        float ax = o * o * (target.X - Pos.X) - 2f * z * o * Vel.X;
        float ay = o * o * (target.Y - Pos.Y) - 2f * z * o * Vel.Y;
        Vel = new PointF(Vel.X + ax * h, Vel.Y + ay * h);
        Pos = new PointF(Pos.X + Vel.X * h, Pos.Y + Vel.Y * h); }
      // 收敛判据: 位置 1px 内、速度低于 15 px/s —— 否则静止的物体会微微抖.
      float dx = target.X - Pos.X, dy = target.Y - Pos.Y;
      if (dx * dx + dy * dy < 1f && Vel.X * Vel.X + Vel.Y * Vel.Y < 15f * 15f) Snap(target);
    }

    public float Tilt {
      get {
        if (Settled) return 0;
        // One degree per 70 px/s horizontal: 700 px/s gives 10 degrees, and 1400 px/s is capped at
        // 14. The result is returned in radians.
        float deg = Math.Max(-MaxTiltDeg, Math.Min(MaxTiltDeg, Vel.X / 70f));
        if (Math.Abs(deg) < 1f && Vel.X * Vel.X + Vel.Y * Vel.Y < 30f * 30f) return 0; // 小角度且慢速时不倾斜
        return deg * (float)(Math.PI / 180);
      }
    }
  }

  // 投递弧线.
  public static class Motion {
    public const float Gravity = 2400f;

    // T = clamp(0.18 + d/2400, 0.25, 0.55).
    public static double FlightTime(double distance) {
      // Example: d=600 gives 0.18+0.25=0.43. d=0 gives 0.25, and d=1000 clamps 0.597 to 0.55.
      return Math.Max(0.25, Math.Min(0.55, 0.18 + distance / 2400)); }

    // 起飞速度: 水平匀速, 竖直方向抵消重力使 T 时刻落在终点.
    public static PointF Launch(PointF from, PointF to, double T, float g) {
      if (T <= 0) return PointF.Empty;
      // Solves to.Y = from.Y + vy*T + g*T*T/2 with y pointing down. Example: (0,0) to (300,0),
      // T=0.4, g=2400 gives vx=750, vy=-480, and At at t=0.4 lands on y=0.
      return new PointF((float)((to.X - from.X) / T),
                        (float)((to.Y - from.Y) / T - g * T / 2)); }

    public static PointF At(PointF from, PointF v0, float g, double t) {
      return new PointF((float)(from.X + v0.X * t), (float)(from.Y + v0.Y * t + g * t * t / 2));
    }

    public static double Distance(PointF a, PointF b) {
      double dx = b.X - a.X, dy = b.Y - a.Y;
      return Math.Sqrt(dx * dx + dy * dy);
    }

    public static PointF Lerp(PointF a, PointF b, double t) {
      return new PointF((float)(a.X + (b.X - a.X) * t), (float)(a.Y + (b.Y - a.Y) * t));
    }

    public static double EaseInOut(double t) {
      t = Math.Max(0, Math.Min(1, t));
      // Example: t=0.25 gives 0.0625*2.5 = 0.15625.
      return t * t * (3 - 2 * t); // smoothstep 缓入缓出
    }

    // 跟随光标的位置; 靠近工作区右缘或下缘 4px 内时翻到光标另一侧.
    public static PointF FollowPoint(PointF cursor, SizeF parcel, float scale, RectangleF work) {
      float ofsX = 24 * scale + parcel.Width / 2;
      float ofsY = 26 * scale + parcel.Height / 2;
      // The parcel centre sits below-right of the cursor. Each axis flips on its own, and an empty
      // work area never flips.
      float x = cursor.X + ofsX, y = cursor.Y + ofsY;
      if (!work.IsEmpty) {
        // Example at scale 1 with a 40x28 parcel: ofsX=44. With the cursor at x=1000 and
        // work.Right=1050, the right edge 1064 passes 1046, so x becomes 1000-44+8 = 964.
        if (x + parcel.Width / 2 > work.Right - 4) x = cursor.X - ofsX + 8 * scale;
        if (y + parcel.Height / 2 > work.Bottom - 4) y = cursor.Y - ofsY + 4 * scale;
      }
      return new PointF(x, y);
    }
  }

  // 包裹外观的数值: 形状、尺寸与弹簧转速.
  public static class Look {
    public static Shape ShapeOf(ParcelKind k, bool big, bool cut) {
      // Checked in order. A big Files parcel stays a Crate, a big Text parcel is a BigBox, and a
      // cut Text parcel is a Box.
      if (k == ParcelKind.Sealed) return Shape.Registered;      // 登记件: 永远是登记信封
      if (k == ParcelKind.Files) return Shape.Crate;
      if (big) return Shape.BigBox;
      return k == ParcelKind.Text && !cut ? Shape.Envelope : Shape.Box; }

    public static SizeF ShapeSize(Shape s) {
      switch (s) {
        case Shape.Envelope: case Shape.Registered: return new SizeF(40, 28);
        case Shape.BigBox: return new SizeF(60, 50);
        case Shape.Crate: return new SizeF(60, 52);
        default: return new SizeF(48, 40); // Box
      }
    }

    public static SizeF ParcelSize(ParcelKind k, bool big, float scale) {
      return ParcelSize(k, big, false, scale); }

    public static SizeF ParcelSize(ParcelKind k, bool big, bool cut, float scale) {
      SizeF b = ShapeSize(ShapeOf(k, big, cut));
      // Example: Text at scale 1.25 is 50x35.
      return new SizeF(b.Width * scale, b.Height * scale);
    }

    // 弹簧转速由形状决定: 越轻的形状跟得越快.
    public static float Omega(ParcelKind k, bool big) {
      // cut is passed as false, so a Text parcel that is not big gets the Envelope rate of 16.
      return Omega(ShapeOf(k, big, false)); }

    public static float Omega(Shape s) {
      switch (s) { case Shape.Envelope: case Shape.Registered: return 16; case Shape.BigBox: return 12; case Shape.Crate: return 10; default: return 14; }
    }

    public static float SizeFactor(int sizeSetting) {
      // Setting 3 gives 1.25 and 1 gives 0.8. Any other value, 2 included, gives 1.
      switch (sizeSetting) { case 3: return 1.25f; case 1: return 0.8f; default: return 1f; }
    }
  }
}
