using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace CopyCourier
{
    /// <summary>
    /// 화면에 놓인 그림 하나: 스프라이트, 또는 X,Y를 원점으로 한 다각형(Poly)을 Fill로 채운 것.
    /// 각도는 라디안이며, Sx·Sy로 자기 축을 따라 늘인 뒤 돌린다.
    /// </summary>
    public sealed class Placed
    {
        // 다각형 테두리 굵기(자기 좌표). ParcelArt의 배율 1 선 굵기와 같다
        internal const float Edge = 1.6f;

        public Sprite Sprite;
        public PointF[] Poly;
        public Color Fill;
        public bool NoEdge;      // 테두리 없이 채우기만 한다
        public float X, Y, Angle, Sx, Sy;

        public static Placed Of(Sprite sprite, float x, float y, float angle, float scale)
        {
            return new Placed { Sprite = sprite, X = x, Y = y, Angle = angle, Sx = scale, Sy = scale };
        }

        // X,Y에서 어느 방향으로 돌아도 닿을 수 있는 가장 먼 거리
        public float Reach
        {
            get
            {
                float k = Math.Max(Math.Abs(Sx), Math.Abs(Sy));
                if (Sprite != null) return Sprite.Reach * k;
                double m = 0;
                foreach (var q in Poly) m = Math.Max(m, Math.Sqrt(q.X * q.X + q.Y * q.Y));
                return ((float)m + (NoEdge ? 0 : Edge / 2)) * k;
            }
        }
    }

    /// <summary>
    /// 장면을 그린다: 아래 더미, 조각들, 위 더미 순서로, 모두 (ox, oy)만큼 옮겨서.
    /// 붓·펜·투명도 설정을 한 번 만들어 두고 다시 쓴다.
    /// </summary>
    public sealed class Renderer : IDisposable
    {
        // 조각·비트·점은 수명의 마지막 이만큼 동안 흐려진다
        const double TailFade = 0.25;

        readonly SolidBrush brush = new SolidBrush(Color.White);
        readonly Pen pen = new Pen(Color.White) { LineJoin = LineJoin.Round };
        readonly ImageAttributes fade = new ImageAttributes();
        readonly ColorMatrix matrix = new ColorMatrix();

        public void Draw(Graphics g, List<Placed> under, World world, List<Placed> over, float ox, float oy)
        {
            var saved = g.Save();
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.Bilinear;
            // 픽셀 중심을 .5에 두어 돌리지 않은 스프라이트가 한 픽셀씩 그대로 옮겨지게 한다
            g.PixelOffsetMode = PixelOffsetMode.Half;
            try
            {
                foreach (var p in under) Draw(g, p, ox, oy);
                foreach (var q in world.Items) Draw(g, q, ox, oy);
                foreach (var p in over) Draw(g, p, ox, oy);
            }
            finally { g.Restore(saved); }
        }

        void Draw(Graphics g, Placed p, float ox, float oy)
        {
            // 크기 0은 보이지 않고, 그 변환은 되돌릴 수 없어 GDI+가 받지 않는다
            if (p.Sx == 0 || p.Sy == 0) return;
            var saved = g.Save();
            Place(g, p.X + ox, p.Y + oy, p.Angle);
            g.ScaleTransform(p.Sx, p.Sy);
            if (p.Sprite != null) Image(g, p.Sprite, 1);
            else Shape(g, p.Poly, p.Fill, p.NoEdge, 1);
            g.Restore(saved);
        }

        void Draw(Graphics g, Particle q, float ox, float oy)
        {
            double t = Ease.Clamp01(q.Age / q.Life);
            // 연기와 고리는 수명 내내, 나머지는 끝에서만 흐려진다
            double life = q.Kind == PKind.Puff || q.Kind == PKind.Ring ? 1 - t : Ease.Clamp01((1 - t) / TailFade);
            double a = q.Opacity * life;
            float x = (float)q.X + ox, y = (float)q.Y + oy;
            float r = (float)(q.Size + (q.Size2 - q.Size) * Ease.OutCubic(t));
            switch (q.Kind)
            {
                case PKind.Puff:
                case PKind.Dot:
                    brush.Color = Alpha(q.Color, a);
                    g.FillEllipse(brush, x - r, y - r, 2 * r, 2 * r);
                    break;
                case PKind.Ring:
                    pen.Color = Alpha(q.Color, a);
                    pen.Width = (float)q.Width;
                    g.DrawEllipse(pen, x - r, y - r, 2 * r, 2 * r);
                    break;
                case PKind.Chunk:
                {
                    var saved = g.Save();
                    Place(g, x, y, (float)q.Angle);
                    Shape(g, q.Poly, q.Color, q.NoEdge, a);
                    g.Restore(saved);
                    break;
                }
                default:
                {
                    var saved = g.Save();
                    Place(g, x, y, (float)q.Angle);
                    Image(g, q.Sprite, a);
                    g.Restore(saved);
                    break;
                }
            }
        }

        // 원점을 (x, y)로 옮기고 라디안 각도만큼 돌린다
        static void Place(Graphics g, float x, float y, float angle)
        {
            g.TranslateTransform(x, y);
            if (angle != 0) g.RotateTransform((float)(angle * 180 / Math.PI));
        }

        // 채운 다각형, 테두리는 ParcelArt의 잉크색
        void Shape(Graphics g, PointF[] poly, Color fill, bool noEdge, double a)
        {
            brush.Color = Alpha(fill, a);
            g.FillPolygon(brush, poly);
            if (noEdge) return;
            pen.Color = Alpha(ParcelArt.Ink, a);
            pen.Width = Placed.Edge;
            g.DrawPolygon(pen, poly);
        }

        // 앵커가 원점에 오도록 그린다. 1보다 흐리면 색 행렬로 알파만 줄인다
        void Image(Graphics g, Sprite s, double a)
        {
            var r = new RectangleF(-s.AnchorX, -s.AnchorY, s.Width, s.Height);
            if (a >= 1) { g.DrawImage(s.Bitmap, r); return; }
            matrix.Matrix33 = (float)a;
            fade.SetColorMatrix(matrix);
            // ImageAttributes를 받는 겹침 중 변환을 어디서나 따르는 것은 정수 사각형뿐이라 앵커만큼 먼저 옮긴다
            g.TranslateTransform(r.Left, r.Top);
            g.DrawImage(s.Bitmap, new Rectangle(0, 0, s.Width, s.Height), 0, 0, s.Width, s.Height, GraphicsUnit.Pixel, fade);
        }

        static Color Alpha(Color c, double a)
        {
            return Color.FromArgb((int)(c.A * a + 0.5), c);
        }

        public void Dispose()
        {
            brush.Dispose();
            pen.Dispose();
            fade.Dispose();
        }
    }
}
