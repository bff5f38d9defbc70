using System;

namespace CopyCourier
{
    /// <summary>움직임 곡선. 호출하는 쪽은 날 비율을 넘기므로 입력은 먼저 0..1로 자른다.</summary>
    public static class Ease
    {
        public static double Clamp01(double t)
        {
            return t < 0 ? 0 : t > 1 ? 1 : t;
        }

        // 천천히 출발해 빨라진다
        public static double InQuad(double t)
        {
            t = Clamp01(t);
            return t * t;
        }

        // 빨리 출발해 부드럽게 멈춘다
        public static double OutCubic(double t)
        {
            double u = 1 - Clamp01(t);
            return 1 - u * u * u;
        }

        // 목표를 10%쯤 넘었다가 되돌아온다: 0에서 0, 1에서 1, 최고 약 1.1
        public static double OutBack(double t)
        {
            // 1 + (c+1)u³ + cu² (u = t − 1)를 1 + u³ + cu²t로 풀어 써서 양 끝이 정확히 0과 1이 된다
            const double c = 1.70158;
            t = Clamp01(t);
            double u = t - 1;
            return 1 + u * u * u + c * u * u * t;
        }
    }
}
