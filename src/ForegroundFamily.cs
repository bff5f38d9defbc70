using System;
using System.Collections.Generic;

namespace CopyCourier {
	public static class ForegroundFamily {
		// The pids that count as the foreground window's own: its process, and the clipboard owner
		// when both run the same executable (a browser or editor split into several processes).
		public static ICollection<int> Of(IntPtr fg, int fgPid, int ownerPid) {
			List<int> family = new List<int> { fgPid };
			string exe = Native.ExeName(fgPid);
			if (exe != null && string.Equals(exe, Native.ExeName(ownerPid), StringComparison.OrdinalIgnoreCase)) family.Add(ownerPid);
			return family;
		}
	}
}
