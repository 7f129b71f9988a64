using System;

namespace monoSoltaRex.Viewer {
	/// <summary>
	/// Tracks the user's last key or mouse event (SpiceGlue's wrappers report each one) and tells
	/// how close the connection is to being closed for inactivity.
	/// </summary>
	public static class InactivityController {
		public enum Phase { Active, NoticeFaded, NoticeFully, Expired }

		private static DateTime lastEvent = DateTime.UtcNow;

		public static void receiveEvent() {
			lastEvent = DateTime.UtcNow;
		}

		/// <summary>
		/// With no maxIdleSeconds the connection waits forever. Before the limit the notice shows
		/// for fadedSeconds over a background fading out (opacity from 0 to 1), then for
		/// fullySeconds over a hidden one (opacity 1).
		/// </summary>
		public static Phase check(DateTime now, int? maxIdleSeconds, int fadedSeconds, int fullySeconds, out float opacity) {
			opacity = 0;
			if (!maxIdleSeconds.HasValue)
				return Phase.Active;
			double left = maxIdleSeconds.Value - (now - lastEvent).TotalSeconds;
			if (left <= 0) {
				opacity = 1;
				return Phase.Expired;
			}
			if (left <= fullySeconds) {
				opacity = 1;
				return Phase.NoticeFully;
			}
			if (left <= fullySeconds + fadedSeconds) {
				opacity = (float)((fullySeconds + fadedSeconds - left) / fadedSeconds);
				return Phase.NoticeFaded;
			}
			return Phase.Active;
		}
	}
}
