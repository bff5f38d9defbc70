namespace CopyCourier {
	// What NativeClip reads of the clipboard: its sequence number, the format ids (never the
	// contents), how many there are and the owner's process id.
	public sealed class ClipSnapshot {
		public uint Seq;
		public uint[] Formats;
		public int Count;
		public int OwnerPid;
	}

	public struct ClipClass {
		public ParcelKind Kind;
		public bool Big;
	}

	public sealed class ClipDecision {
		public ClipEventType Type;
		public uint Seq;
		public double BatchStart;
		public ClipClass Class;
		public int OwnerPid;
	}

	// The registered clipboard format ids that ClipKinds needs; 0 where a name is not registered.
	public sealed class KnownFormats {
		public uint Html, Rtf, Png, ExcludeFromMonitor, ViewerIgnore;
	}

	// What kind of parcel a copy makes, read from its format ids alone: a sealed copy's names and
	// contents are never looked at.
	public static class ClipKinds {
		const uint CF_TEXT = 1, CF_BITMAP = 2, CF_OEMTEXT = 7, CF_DIB = 8, CF_UNICODETEXT = 13, CF_HDROP = 15, CF_DIBV5 = 17;
		// A copy offered in this many formats or more (an office document, a spreadsheet) is a big
		// parcel; a plain text or picture copy offers a handful.
		const int BigCount = 10;
		static readonly string[] Names = { "", "글", "서식 글", "그림", "파일", "알 수 없음", "등기" };

		// A picture without text is an image; a document that also carries a rendered picture is
		// rich or plain text by its text formats.
		public static ClipClass Classify(uint[] formats, int count, KnownFormats known) {
			ClipClass c = new ClipClass { Big = count >= BigCount };
			if (count == 0) return c;
			bool sealed_ = false, files = false, image = false, rich = false, text = false;
			if (formats != null) foreach (uint f in formats) {
				if (f == known.ExcludeFromMonitor || f == known.ViewerIgnore) sealed_ = true;
				else if (f == CF_HDROP) files = true;
				else if (f == CF_BITMAP || f == CF_DIB || f == CF_DIBV5 || f == known.Png) image = true;
				else if (f == known.Html || f == known.Rtf) rich = true;
				else if (f == CF_TEXT || f == CF_OEMTEXT || f == CF_UNICODETEXT) text = true;
			}
			c.Kind = sealed_ ? ParcelKind.Sealed : files ? ParcelKind.Files : image && !text ? ParcelKind.Image
				: rich ? ParcelKind.Rich : text ? ParcelKind.Text : ParcelKind.Mystery;
			return c;
		}

		// The caption under each tray icon in the art sheet.
		public static string Name(ParcelKind k) { return Names[(int)k]; }
	}
}
