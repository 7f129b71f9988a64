namespace monoSoltaRex {
	/// <summary>
	/// Restrictions on a connection, from the -disable_* options or a desktop's own settings.
	/// </summary>
	public class DesktopSecurityConfiguration {
		public bool disableUSB;
		public bool disablePowerEvents;
		public bool disableClipboardToGuest;
		public bool disableFMP;

		/// <summary>
		/// Adds the other's restrictions to this one's; none is taken away.
		/// </summary>
		public void addRestrictions(DesktopSecurityConfiguration other) {
			disableUSB |= other.disableUSB;
			disablePowerEvents |= other.disablePowerEvents;
			disableClipboardToGuest |= other.disableClipboardToGuest;
			disableFMP |= other.disableFMP;
		}

		public bool hasRestrictions() {
			return disableUSB || disablePowerEvents || disableClipboardToGuest || disableFMP;
		}
	}
}
