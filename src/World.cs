using System;
using System.Collections.Generic;
using System.Drawing;

namespace CopyCourier
{
    /// <summary>
    /// 잠깐 살다 사라지는 조각 하나. 좌표는 화면 픽셀, 각도는 라디안, 시간은 초.
    /// Puff·Ring은 Life 동안 Size에서 Size2로 커지며 흐려지고, Chunk는 Poly를, Bit은 Sprite를,
    /// Dot은 반지름 Size의 작은 원을 그린다.
    /// </summary>
    public sealed class Particle
    {
        public PKind Kind;
        public double X, Y, Vx, Vy;
        public double Gravity;   // 초당 Vy에 더해지는 값
        public double Drag;      // 초당 감속률: 속도에 e^(−Drag·dt)를 곱한다
        public double Angle, Spin;
        public double Life;
        public double Size, Size2, Width;
        public Color Color;
        public double Opacity = 1;
        public PointF[] Poly;
        public bool NoEdge;
        public Sprite Sprite;
        internal double Age;     // 태어난 뒤 흐른 시간. Life에 닿으면 사라진다

        // X,Y에서 그림이 닿는 가장 먼 거리
        internal double Reach
        {
            get
            {
                switch (Kind)
                {
                    case PKind.Bit: return Sprite.Reach;
                    case PKind.Chunk: return Size;
                    case PKind.Ring: return Math.Max(Size, Size2) + Width / 2;
                    default: return Math.Max(Size, Size2);
                }
            }
        }
    }

    /// <summary>
    /// 떠다니는 조각들과 화면 전체의 멈춤(히트스톱)·흔들림.
    /// 멈춘 동안에는 조각이 그대로 서 있고, 멈춤과 흔들림은 실제 시간으로 줄어든다.
    /// </summary>
    public sealed class World
    {
        readonly List<Particle> items = new List<Particle>();
        readonly Random rnd = new Random(7);   // 흔들림 방향. 고정해 두어 같은 입력은 같은 그림이 된다
        double freeze;
        float shakeAmp;
        double shakeTime, shakeLeft;
        PointF shake;

        public double Clock { get; private set; }
        public bool Empty { get { return items.Count == 0; } }
        public bool Frozen { get { return freeze > 0; } }
        public bool Shaking { get { return shakeLeft > 0; } }
        internal List<Particle> Items { get { return items; } }

        // 흔들림이 밀어낼 수 있는 최대 거리. 겹그림 창은 사방으로 이만큼 여유를 둔다
        public float ShakeMargin { get { return Shaking ? shakeAmp : 0; } }

        public void Add(Particle p) { items.Add(p); }

        // 조각과 함께 멈춤·흔들림도 지운다: 숨은 동안에는 Step이 돌지 않아 저절로 풀리지 않는다
        public void Clear()
        {
            items.Clear();
            freeze = shakeLeft = 0;
            shake = PointF.Empty;
        }

        // 이미 더 길게 멈춰 있으면 그대로 둔다
        public void Freeze(double seconds) { freeze = Math.Max(freeze, seconds); }

        // 새 흔들림이 진행 중인 흔들림을 대신한다
        public void Shake(float amplitude, double seconds)
        {
            shakeAmp = amplitude;
            shakeTime = shakeLeft = seconds;
        }

        public PointF ShakeOffset() { return shake; }

        public void Step(double dt)
        {
            Clock += dt;
            if (shakeLeft > 0)
            {
                shakeLeft -= dt;
                // 무작위 방향, 남은 시간에 비례해 줄어드는 크기
                float k = shakeLeft > 0 ? (float)(shakeAmp * shakeLeft / shakeTime) : 0;
                shake = new PointF(k * (float)(rnd.NextDouble() * 2 - 1), k * (float)(rnd.NextDouble() * 2 - 1));
            }
            if (freeze > 0) { freeze -= dt; return; }
            for (int i = items.Count - 1; i >= 0; i--)
            {
                var p = items[i];
                p.Age += dt;
                if (p.Age >= p.Life) { items.RemoveAt(i); continue; }
                p.Vy += p.Gravity * dt;
                if (p.Drag != 0)
                {
                    double k = Math.Exp(-p.Drag * dt);
                    p.Vx *= k;
                    p.Vy *= k;
                }
                p.X += p.Vx * dt;
                p.Y += p.Vy * dt;
                p.Angle += p.Spin * dt;
            }
        }

        // 모든 조각을 감싸는 상자. 조각이 없으면 빈 사각형
        public RectangleF Reach()
        {
            RectangleF b = RectangleF.Empty;
            foreach (var p in items)
            {
                float r = (float)p.Reach;
                var q = new RectangleF((float)p.X - r, (float)p.Y - r, 2 * r, 2 * r);
                b = b.IsEmpty ? q : RectangleF.Union(b, q);
            }
            return b;
        }
    }
}
