/*
 * Declares cdecl P/Invoke bindings to the native glue library and wraps some of them in helpers
 * that turn managed values into the native forms. Outgoing strings become NUL-terminated UTF-8
 * arrays pinned with fixed for the length of one call, and text the library writes into fixed-size
 * byte buffers is decoded as UTF-8 and cut at the first NUL. Integer flags from native code become
 * bools, and bools going out become 1 or 0. The key, button, motion and scroll wrappers notify
 * Viewer.InactivityController before forwarding. The handle that GetNextUsbDevice returns is what
 * ShareUsbDevice and UnshareUsbDevice take.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace monoSoltaRex
{
	/* This file provides the interface from C# into Spice client glue library libspiceglue.so
	 * used by the Windows&Linux version of the rensaRia client.
	 */
	public static class SpiceGlue
	{
		/// <summary>
		/// The name has no file extension, so the runtime's library probing supplies the
		/// platform-specific form when an import is first called.
		/// </summary>
		private const string GLUE_LIB = "libspiceglue-0";

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		public static extern void SpiceGlibGlue_InitializeLogging(int verbosityLevel);

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		static extern void SpiceGlibGlue_MainLoop();

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern short SpiceGlibGlue_Connect(byte* h, byte* p, byte* tp, byte* ws, byte* pw, byte* cf, byte* cs, int sound);

		/// <summary>
		/// Starts the connection; 0 when it has started. Null or empty strings are not used.
		/// </summary>
		public static unsafe short Connect(string host, string port, string tlsPort, string wsPort, string password, string caFile, string certSubject, bool sound) {
			// Each string is pinned only until this block exits, so the pointers are valid only
			// for the native call. A null string becomes a null pointer. An empty string still
			// yields a one-byte array holding only the terminator, so its pointer is not null.
			fixed (byte* h = toUTF8NullTerminatedBytes(host), p = toUTF8NullTerminatedBytes(port), tp = toUTF8NullTerminatedBytes(tlsPort),
				ws = toUTF8NullTerminatedBytes(wsPort), pw = toUTF8NullTerminatedBytes(password), cf = toUTF8NullTerminatedBytes(caFile),
				cs = toUTF8NullTerminatedBytes(certSubject)) {
				// The bool goes over as an int, 1 for true and 0 for false.
				return SpiceGlibGlue_Connect(h, p, tp, ws, pw, cf, cs, sound ? 1 : 0);
			}
		}

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		public static extern void SpiceGlibGlue_Disconnect();

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		public static extern short SpiceGlibGlueGetCursor(uint previousCursorId, ref uint currentCursorId, ref uint showInClient, [In, Out, MarshalAs(UnmanagedType.LPStruct)]SpiceGlibGlueCursorData cursor, int[] buffer);


		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		public static extern void SpiceGlibSetWindowHwnd([In] IntPtr hwnd);

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		public static extern short SpiceGlibGlue_isConnected();

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		public static extern int SpiceGlibRecalcGeometry(int x, int y, int w, int h);

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		public static extern short SpiceGlibGlueUpdateDisplayData(int[] buffer, ref int width, ref int height);

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		public static extern void SpiceGlibGlueSetDisplayBuffer(IntPtr display_buffer, int width, int height);

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		public static extern short SpiceGlibGlueLockDisplayBuffer(ref int width, ref int height);

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		public static extern void SpiceGlibGlueUnlockDisplayBuffer();

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		public static extern short SpiceGlibGlueIsDisplayBufferUpdated(int width, int height);


		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		public static extern short SpiceGlibGlueGetCursorPosition(ref int x, ref int y);

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		public static extern short SpiceGlibGlueOnGainFocus();

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		public static extern short SpiceGlibGlueOnLoseFocus();

		[DllImport(GLUE_LIB, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		extern static short SpiceGlibGlueButtonEvent(int eventX, int eventY, short buttonId, short buttonState, short isDown);
	
		[DllImport(GLUE_LIB, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		extern static short SpiceGlibGlueMotionEvent(int eventX, int eventY, short buttonState);
	
		[DllImport(GLUE_LIB, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		extern static short SpiceGlibGlueScrollEvent(short buttonState, short isDown);

		/// <summary>
		/// Records activity before the event reaches the library, so every routed click counts
		/// against inactivity whatever the native result.
		/// </summary>
		public static short SpiceButtonEvent(int eventX, int eventY, short buttonId, short buttonState, short isDown) {
			Viewer.InactivityController.receiveEvent ();
			return SpiceGlibGlueButtonEvent (eventX, eventY, buttonId, buttonState, isDown);
		}
		/// <summary>
		/// Motion resets the inactivity tracking exactly like a button press.
		/// </summary>
		public static short SpiceMotionEvent(int eventX, int eventY, short buttonState) {
			Viewer.InactivityController.receiveEvent ();
			return SpiceGlibGlueMotionEvent (eventX, eventY, buttonState);
		}
		/// <summary>
		/// Scroll carries no coordinates, unlike button and motion events.
		/// </summary>
		public static short SpiceScrollEvent(short buttonState, short isDown) {
			Viewer.InactivityController.receiveEvent ();
			return SpiceGlibGlueScrollEvent (buttonState, isDown);
		}
		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		static extern void SpiceGlibGlue_SpiceKeyEvent(short isDown, int hardware_keycode);

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		static extern void SpiceGlibGlue_SendPowerEvent(short powerEvent);

		/// <summary>
		/// Values for SendPowerEvent, which passes them through unchanged.
		/// </summary>
		public const short SPICE_POWER_EVENT_RESET = 0;
		public const short SPICE_POWER_EVENT_SHUTDOWN = 1;
		public const short SPICE_POWER_EVENT_POWERDOWN = 2;


		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		public static extern void SpiceGlibGlueInitializeGlue();



		public static void MainLoop()
		{
			SpiceGlibGlue_MainLoop();
		}

		/// <summary>
		/// Unlike the power and focus calls, key input goes through the inactivity notification
		/// first.
		/// </summary>
		public static void SpiceKeyEvent(short isDown, int hardware_keycode) {
			Viewer.InactivityController.receiveEvent ();
			SpiceGlibGlue_SpiceKeyEvent (isDown, hardware_keycode);
		}

		public static void SendPowerEvent(short powerEvent)
		{
			SpiceGlibGlue_SendPowerEvent(powerEvent);
		}

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		public static extern void SpiceGlibGlueGetLocalPrinterList();

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern void SpiceGlibGlueGetNextLocalPrinter(byte* printerName, out int isShared);

		public static unsafe void getNextLocalPrinter(out string printerName, out int isShared) {
			Program.log.DebugFormat("SpiceGlue.getNextLocalPrinter()");
			// The library writes the name into this 1024-byte buffer, which is allocated
			// zero-filled.
			byte[] printerNameBuf = new byte[1024];
			int zeroPos;
			fixed (byte* printerNamePtr = printerNameBuf) {
				SpiceGlibGlueGetNextLocalPrinter(printerNamePtr, out isShared);
			}
			// The whole buffer is decoded, so trailing zero bytes become '\0' characters. For
			// example, a written "HP" gives "HP" plus 1022 '\0' characters until the cut below.
			printerName = System.Text.Encoding.UTF8.GetString(printerNameBuf);

			zeroPos = printerName.IndexOf('\0');
			// If no NUL is found, all 1024 decoded bytes are kept as the name.
			if ( zeroPos >= 0) {
				printerName = printerName.Substring(0, zeroPos);
			}
		}

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern int SpiceGlibGlueSharePrinter(byte* printerName);


		public static unsafe int sharePrinter(string printerName) {
			Program.log.DebugFormat("SpiceGlue.sharePrinter()");
			// A null name reaches the library as a null pointer, because fixed over a null array
			// yields null.
			fixed (byte* printerNameBuf = toUTF8NullTerminatedBytes(printerName)) {
				return SpiceGlibGlueSharePrinter(printerNameBuf);
			}
		}

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern int SpiceGlibGlueUnsharePrinter(byte* printerName);

		public static unsafe int unsharePrinter(string printerName) {
			Program.log.DebugFormat("SpiceGlue.unsharePrinter()");
			fixed (byte* printerNameBuf = toUTF8NullTerminatedBytes(printerName)) {
				return SpiceGlibGlueUnsharePrinter(printerNameBuf);
			}
		}

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		public static extern int SpiceGlibGlueRensaRiaIsAgentConnected();

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		static extern void SpiceGlibGlue_GetUsbDeviceList();

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern IntPtr SpiceGlibGlue_GetNextUsbDevice(byte* devName, byte* devId, out int isShared, out int isEnabled, out int isOpPending);

		public class UsbDeviceInfo {
			public bool isShared;
			public bool isEnabled;
			public bool isOpPending;
			public string name;
			public string id;
			public IntPtr devHandler;
		};

		public static void GetUsbDeviceList() {
			SpiceGlibGlue_GetUsbDeviceList();
		}

		public static unsafe void GetNextUsbDevice(out UsbDeviceInfo dev) {
			// The name gets 1024 bytes and the id only 32. Both are zero-filled, so a shorter
			// written string is followed by NULs.
			byte[] nameBuf = new byte[1024];
			byte[] idBuf = new byte[32];
			int isShared;
			int isEnabled;
			int isOpPending;
			IntPtr devHandler;

			fixed (byte* namePtr = nameBuf, idPtr = idBuf) {
				// The returned IntPtr is kept as given. It is the value later passed to
				// ShareUsbDevice and UnshareUsbDevice.
				devHandler = SpiceGlibGlue_GetNextUsbDevice(namePtr, idPtr, out isShared, out isEnabled, out isOpPending);
			}

			dev = new UsbDeviceInfo();
			// Each string is trimmed at its first NUL in the same way as the printer name. For
			// example, an id written as "1-2" into the 32-byte buffer decodes to "1-2" followed by
			// 29 '\0' characters, and the cut leaves "1-2".
			dev.name = System.Text.Encoding.UTF8.GetString(nameBuf);
			int zeroPos = dev.name.IndexOf('\0');
			if (zeroPos >= 0) {
				dev.name = dev.name.Substring(0, zeroPos);
			}
			dev.id = System.Text.Encoding.UTF8.GetString(idBuf);
			zeroPos = dev.id.IndexOf('\0');
			if (zeroPos >= 0) {
				dev.id = dev.id.Substring(0, zeroPos);
			}
			dev.devHandler = devHandler;
			// Any nonzero int counts as true, not just 1.
			dev.isShared = (isShared != 0);
			dev.isEnabled = (isEnabled != 0);
			dev.isOpPending = (isOpPending != 0);
		}

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		static extern int SpiceGlibGlue_isUsbDeviceListChanged();

		public static bool IsUsbDeviceListChanged() {
			// Converts the library's int to a bool, so any nonzero result reports a change.
			return (SpiceGlibGlue_isUsbDeviceListChanged() != 0);
		}

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		static extern void SpiceGlibGlue_ShareUsbDevice(IntPtr devHandler);

		public static void ShareUsbDevice(IntPtr devHandler) {
			SpiceGlibGlue_ShareUsbDevice(devHandler);
		}

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		static extern void SpiceGlibGlue_UnshareUsbDevice(IntPtr devHandler);

		public static void UnshareUsbDevice(IntPtr devHandler) {
			SpiceGlibGlue_UnshareUsbDevice(devHandler);
		}

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		static extern int SpiceGlibGlue_isUsbErrMsgChanged();

		public static bool IsUsbErrMsgChanged() {
			return (SpiceGlibGlue_isUsbErrMsgChanged() != 0);
		}

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		static unsafe extern void SpiceGlibGlue_GetUsbErrMsg(byte* errMsg);

		public static unsafe void GetUsbErrMsg(out string errMsg) {
			Program.log.DebugFormat("SpiceGlue.GetUsbErrMsg()");
			// Filled the same way as the printer buffer: zero-filled, 1024 bytes, decoded and then
			// cut at the first NUL.
			byte[] buf = new byte[1024];

			fixed (byte* bufptr = buf) {
				SpiceGlibGlue_GetUsbErrMsg(bufptr);
			}

			errMsg = System.Text.Encoding.UTF8.GetString(buf);
			int zeroPos = errMsg.IndexOf('\0');
			if (zeroPos >= 0) {
				errMsg = errMsg.Substring(0, zeroPos);
			}
		}

		/// <summary>
		/// Returns null for null input, which fixed turns into a null pointer at the call sites.
		/// </summary>
		private static byte[] toUTF8NullTerminatedBytes(string s) {
			if (s == null) {
				return null;
			} else {
				// One extra byte is reserved beyond the encoded length, and new arrays are
				// zero-filled, so the final byte is the terminator. For example, "é" encodes to 2
				// bytes, giving a 3-byte array whose last byte is 0.
				byte[] result = new byte[System.Text.Encoding.UTF8.GetByteCount(s) + 1];
				// GetBytes takes a character count, s.Length, while the array is sized by byte
				// count. The encoder writes exactly GetByteCount bytes, which leaves the
				// terminator untouched.
				System.Text.Encoding.UTF8.GetBytes(s, 0, s.Length, result, 0);
				return result;
			}
		}

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		static extern void SpiceGlibGlue_InitWindowsEvents();

		public static void InitWindowsEvents() {
			SpiceGlibGlue_InitWindowsEvents();
		}

		[DllImport(GLUE_LIB, CallingConvention = CallingConvention.Cdecl)]
		static extern void SpiceGlibGlue_InitClipboard(short enableClipboardToGuest, short enableClipboardToClient);

		public static void InitClipboard(bool enableClipboardToGuest, bool enableClipboardToClient) {
			// Each bool is converted separately to a short of 1 or 0.
			SpiceGlibGlue_InitClipboard(enableClipboardToGuest ? (short)1 : (short)0, enableClipboardToClient ? (short)1 : (short)0);
		}

		[DllImport(GLUE_LIB, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern void SpiceGlibGlue_GrabGuestClipboard();

		[DllImport(GLUE_LIB, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
		public static extern void SpiceGlibGlue_ReleaseGuestClipboard();

		/// <summary>
		/// Sequential layout keeps the fields in declaration order, four consecutive 32-bit
		/// unsigned values. Reordering or adding fields changes what the library writes into
		/// GetCursor's cursor argument.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public class SpiceGlibGlueCursorData
		{
			public uint width;
			public uint height;
			public uint hot_x;
			public uint hot_y;
		}
	}
}
