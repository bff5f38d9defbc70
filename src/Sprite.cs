/*
 * Holds a bitmap with an anchor point for placement, plus a half-intensity copy made on first use.
 * Dim builds that copy once with Fade and keeps it until Dispose, which releases both bitmaps.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace CopyCourier
{
    // 비트맵과 앵커(기본은 중앙). 픽셀은 프리멀티플라이드 ARGB.
    public sealed class Sprite : IDisposable
    {
        public readonly Bitmap Bitmap;
        public readonly int Width;
        public readonly int Height;
        public readonly float AnchorX;
        public readonly float AnchorY;
        /// <summary>
        /// Owned by this sprite and disposed with it.
        /// </summary>
        private Sprite dim;   // 흐려진 복사본(캐시)

        public Sprite(Bitmap b) : this(b, b.Width / 2f, b.Height / 2f) { }
        public Sprite(Bitmap b, float ax, float ay) { Bitmap = b; Width = b.Width; Height = b.Height; AnchorX = ax; AnchorY = ay; }

        public bool Disposed { get; private set; }

        // 앵커에서 가장 먼 모서리까지의 거리
        public float Reach
        {
            get
            {
                // Example: a 40x30 bitmap anchored at (10,15) gives dx=30 and dy=15, so the reach
                // is about 33.5.
                float dx = Math.Max(AnchorX, Width - AnchorX), dy = Math.Max(AnchorY, Height - AnchorY);
                return (float)Math.Sqrt(dx * dx + dy * dy);
            }
        }

        // 흐려진 복사본(캐시) — 모든 채널을 절반으로 줄인다
        public Sprite Dim { get { if (dim == null) dim = new Sprite(Fade(Bitmap, 0.5f), AnchorX, AnchorY); return dim; } }

        private static Bitmap Fade(Bitmap src, float k)
        {
            Bitmap outBm = new Bitmap(src.Width, src.Height, PixelFormat.Format32bppPArgb);
            Rectangle all = new Rectangle(0, 0, src.Width, src.Height);
            BitmapData si = src.LockBits(all, ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            BitmapData so = outBm.LockBits(all, ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
            try
            {
                // 한 행씩 복사해 관리 배열에서 연산한다
                byte[] row = new byte[src.Width * 4];
                for (int y = 0; y < src.Height; y++)
                {
                    // Stride can exceed Width*4, so each row's start comes from Stride and only
                    // Width*4 bytes are copied.
                    Marshal.Copy(si.Scan0 + y * si.Stride, row, 0, row.Length);
                    // With premultiplied pixels, scaling colour and alpha together halves opacity
                    // and keeps colours consistent; the +0.5 rounds, so 255 becomes 128 and 3
                    // becomes 2.
                    for (int i = 0; i < row.Length; i++) row[i] = (byte)(row[i] * k + 0.5f);
                    Marshal.Copy(row, 0, so.Scan0 + y * so.Stride, row.Length);
                }
            }
            finally { src.UnlockBits(si); outBm.UnlockBits(so); }
            return outBm;
        }

        public void Dispose()
        {
            if (Disposed) return;
            Disposed = true;
            Bitmap.Dispose();
            if (dim != null) dim.Dispose();
        }
    }
}
