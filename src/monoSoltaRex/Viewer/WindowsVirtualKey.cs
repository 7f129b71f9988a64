/*
 * Lists the virtual-key codes the viewer handles and maps each one to the set 1 scancode that
 * ViewerScreen passes to SpiceKeyEvent. ToScancode handles the contiguous runs of the enum
 * (digits, letters, numpad, F1 to F10) by arithmetic or table lookup, and the other keys in a
 * switch. Extended keys come back with 0x100 added. Unlisted keys give 0, which updateKeys does
 * not send.
 */
namespace monoSoltaRex.Viewer {
	/// <summary>
	/// Windows virtual-key codes of the keys the viewer sends; MonoGame's Keys use the same numbers.
	/// </summary>
	public enum WindowsVirtualKey {
		Back = 0x08, Tab = 0x09, Enter = 0x0D, CapsLock = 0x14, Escape = 0x1B, Space = 0x20,
		PageUp = 0x21, PageDown = 0x22, End = 0x23, Home = 0x24, Left = 0x25, Up = 0x26, Right = 0x27, Down = 0x28,
		PrintScreen = 0x2C, Insert = 0x2D, Delete = 0x2E,
		/// <summary>
		/// Members after D0 follow one by one, so D1 is 0x31 and D9 is 0x39; the ranges in
		/// ToScancode depend on this.
		/// </summary>
		D0 = 0x30, D1, D2, D3, D4, D5, D6, D7, D8, D9,
		/// <summary>
		/// A to Z run from 0x41 to 0x5A and index the 26 entries of letters.
		/// </summary>
		A = 0x41, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		LeftWindows = 0x5B, RightWindows = 0x5C, Apps = 0x5D,
		NumPad0 = 0x60, NumPad1, NumPad2, NumPad3, NumPad4, NumPad5, NumPad6, NumPad7, NumPad8, NumPad9,
		Multiply = 0x6A, Add = 0x6B, Subtract = 0x6D, Decimal = 0x6E, Divide = 0x6F,
		/// <summary>
		/// F1 to F12 run from 0x70 to 0x7B, so F8, F9 and F10 are 0x77, 0x78 and 0x79.
		/// </summary>
		F1 = 0x70, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
		NumLock = 0x90, Scroll = 0x91,
		LeftShift = 0xA0, RightShift = 0xA1, LeftControl = 0xA2, RightControl = 0xA3, LeftAlt = 0xA4, RightAlt = 0xA5,
		OemSemicolon = 0xBA, OemPlus = 0xBB, OemComma = 0xBC, OemMinus = 0xBD, OemPeriod = 0xBE, OemQuestion = 0xBF,
		OemTilde = 0xC0, OemOpenBrackets = 0xDB, OemPipe = 0xDC, OemCloseBrackets = 0xDD, OemQuotes = 0xDE,
		OemBackslash = 0xE2,
	}

	/// <summary>
	/// PC XT (set 1) scancodes of the virtual keys; 0x100 is added for the 0xE0-prefixed keys.
	/// </summary>
	public static class WindowsVirtualKeyScancode {
		// Scancodes of A to Z, and of NumPad0 to NumPad9.
		static readonly int[] letters = { 0x1E, 0x30, 0x2E, 0x20, 0x12, 0x21, 0x22, 0x23, 0x17, 0x24, 0x25, 0x26, 0x32,
			0x31, 0x18, 0x19, 0x10, 0x13, 0x1F, 0x14, 0x16, 0x2F, 0x11, 0x2D, 0x15, 0x2C };
		/// <summary>
		/// The numpad keys share their scancodes with the navigation keys, which differ only by the
		/// 0x100 flag; e.g. NumPad8 is 0x48 and Up is 0x148.
		/// </summary>
		static readonly int[] numPad = { 0x52, 0x4F, 0x50, 0x51, 0x4B, 0x4C, 0x4D, 0x47, 0x48, 0x49 };

		/// <summary>
		/// The scancode, or 0 for a key that has none here.
		/// </summary>
		public static int ToScancode(this WindowsVirtualKey vk) {
			int v = (int)vk;
			// D1 to D9 take 0x02 to 0x0A in order; e.g. D5 (0x35) gives 0x02 + 4 = 0x06. D0 comes
			// first among virtual keys but last among scancodes, so the switch handles it.
			if (vk >= WindowsVirtualKey.D1 && vk <= WindowsVirtualKey.D9) return 0x02 + v - (int)WindowsVirtualKey.D1;
			// E.g. C (0x43) gives letters[2] = 0x2E.
			if (vk >= WindowsVirtualKey.A && vk <= WindowsVirtualKey.Z) return letters[v - (int)WindowsVirtualKey.A];
			if (vk >= WindowsVirtualKey.NumPad0 && vk <= WindowsVirtualKey.NumPad9) return numPad[v - (int)WindowsVirtualKey.NumPad0];
			// E.g. F10 gives 0x3B + 9 = 0x44; F11 and F12 do not follow on (0x57, 0x58), so the
			// switch handles them.
			if (vk >= WindowsVirtualKey.F1 && vk <= WindowsVirtualKey.F10) return 0x3B + v - (int)WindowsVirtualKey.F1;
			switch (vk) {
				case WindowsVirtualKey.Escape: return 0x01;
				case WindowsVirtualKey.D0: return 0x0B;
				case WindowsVirtualKey.OemMinus: return 0x0C;
				case WindowsVirtualKey.OemPlus: return 0x0D;
				case WindowsVirtualKey.Back: return 0x0E;
				case WindowsVirtualKey.Tab: return 0x0F;
				case WindowsVirtualKey.OemOpenBrackets: return 0x1A;
				case WindowsVirtualKey.OemCloseBrackets: return 0x1B;
				case WindowsVirtualKey.Enter: return 0x1C;
				case WindowsVirtualKey.LeftControl: return 0x1D;
				case WindowsVirtualKey.OemSemicolon: return 0x27;
				case WindowsVirtualKey.OemQuotes: return 0x28;
				case WindowsVirtualKey.OemTilde: return 0x29;
				case WindowsVirtualKey.LeftShift: return 0x2A;
				case WindowsVirtualKey.OemPipe: return 0x2B;
				case WindowsVirtualKey.OemComma: return 0x33;
				case WindowsVirtualKey.OemPeriod: return 0x34;
				case WindowsVirtualKey.OemQuestion: return 0x35;
				case WindowsVirtualKey.RightShift: return 0x36;
				case WindowsVirtualKey.Multiply: return 0x37;
				case WindowsVirtualKey.LeftAlt: return 0x38;
				case WindowsVirtualKey.Space: return 0x39;
				case WindowsVirtualKey.CapsLock: return 0x3A;
				case WindowsVirtualKey.NumLock: return 0x45;
				case WindowsVirtualKey.Scroll: return 0x46;
				case WindowsVirtualKey.Subtract: return 0x4A;
				case WindowsVirtualKey.Add: return 0x4E;
				case WindowsVirtualKey.Decimal: return 0x53;
				case WindowsVirtualKey.OemBackslash: return 0x56;
				case WindowsVirtualKey.F11: return 0x57;
				case WindowsVirtualKey.F12: return 0x58;
				// From here on the extended keys carry 0x100; e.g. RightControl is LeftControl's
				// 0x1D plus 0x100.
				case WindowsVirtualKey.RightControl: return 0x11D;
				case WindowsVirtualKey.Divide: return 0x135;
				case WindowsVirtualKey.PrintScreen: return 0x137;
				case WindowsVirtualKey.RightAlt: return 0x138;
				case WindowsVirtualKey.Home: return 0x147;
				case WindowsVirtualKey.Up: return 0x148;
				case WindowsVirtualKey.PageUp: return 0x149;
				case WindowsVirtualKey.Left: return 0x14B;
				case WindowsVirtualKey.Right: return 0x14D;
				case WindowsVirtualKey.End: return 0x14F;
				case WindowsVirtualKey.Down: return 0x150;
				case WindowsVirtualKey.PageDown: return 0x151;
				case WindowsVirtualKey.Insert: return 0x152;
				case WindowsVirtualKey.Delete: return 0x153;
				case WindowsVirtualKey.LeftWindows: return 0x15B;
				case WindowsVirtualKey.RightWindows: return 0x15C;
				case WindowsVirtualKey.Apps: return 0x15D;
			}
			// Any other key gives 0, including values cast from outside the enum.
			return 0;
		}
	}
}
