using System;

namespace CopyCourier
{
    public static class Startup
    {
        /// <summary>
        /// Runs start. If it throws, undo releases what start had taken, and the exception goes on
        /// to the caller.
        /// </summary>
        public static void Guard(Action start, Action undo)
        {
            try { start(); }
            catch { undo(); throw; }
        }
    }

    public static class Welcome
    {
        // 처음 켠 때만 true. 한 번 인사했다고 기록하고 바로 저장한다.
        public static bool Take(Settings s)
        {
            if (s.Welcomed) return false;
            s.Welcomed = true;
            s.Save();
            return true;
        }
    }
}
