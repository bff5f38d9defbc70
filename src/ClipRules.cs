using System.Collections.Generic;
using System.Windows.Forms;

namespace CopyCourier {
	public static class ClipRules {
		// Clipboard content is incoming only when another process, outside the
		// foreground window's process family, wrote it.
		public static bool IsIncoming(bool keyed, bool shot, int ownerPid, int fgPid, ICollection<int> fgFamily) {
			if (keyed || shot || ownerPid == 0 || fgPid == 0 || ownerPid == fgPid) return false;
			// A null family excludes only the foreground process itself. A zero pid never counts
			// as incoming.
			return fgFamily == null || !fgFamily.Contains(ownerPid);
		}
	}
}
