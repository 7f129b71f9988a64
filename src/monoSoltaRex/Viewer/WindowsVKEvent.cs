/*
 * Pairs a Windows virtual key with whether it went down or up.
 */
using System.Windows.Forms;

namespace monoSoltaRex.Viewer {
	public struct WindowsVKEvent {
		public WindowsVirtualKey vk;
		public bool isDown;
	};
}
