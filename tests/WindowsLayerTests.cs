using Xunit;

namespace CopyCourier.Tests {
	// The parts of RawKeyboard and NativeClip that decide something without calling Windows.
	public class WindowsLayerTests {
		// RAWINPUTHEADER.dwType 1 is a keyboard (0 mouse, 2 HID); RAWKEYBOARD.Flags bit 0 is
		// RI_KEY_BREAK (a release), bit 1 RI_KEY_E0 (an extended key such as the right Ctrl).
		[Theory]
		[InlineData(1u, 0x41, 0x1E, 0, true, false, false)]
		[InlineData(1u, 0x41, 0x1E, 1, true, false, true)]
		[InlineData(1u, 0x2E, 0x53, 2, true, true, false)]
		[InlineData(0u, 0x41, 0x1E, 0, false, false, false)]
		[InlineData(2u, 0x41, 0x1E, 0, false, false, false)]
		public void MapTakesOnlyKeyboardRecordsWithTheirFlags(uint type, int vk, int make, int flags, bool ok, bool e0, bool up) {
			RawKey k;
			Assert.Equal(ok, RawKeyboard.Map(type, (ushort)vk, (ushort)make, (ushort)flags, out k));
			Assert.Equal(ok ? new RawKey { VKey = vk, MakeCode = make, E0 = e0, Break = up } : default(RawKey), k);
		}

		// The predefined CF_ ids 1 to 17 by name, the ends of the table included; others as "#id".
		[Theory]
		[InlineData(1u, "CF_TEXT")]
		[InlineData(8u, "CF_DIB")]
		[InlineData(13u, "CF_UNICODETEXT")]
		[InlineData(15u, "CF_HDROP")]
		[InlineData(17u, "CF_DIBV5")]
		[InlineData(0u, "#0")]
		[InlineData(18u, "#18")]
		public void StandardNameNamesThePredefinedFormats(uint id, string name) {
			Assert.Equal(name, NativeClip.StandardName(id));
		}
	}
}
