/*
 * Declares enums for the program mode, the authentication kind, the desktop-selection state and
 * OK/Error status.
 */
namespace monoSoltaRex {

	public enum ProgramModeType {
		spiceClient,
		soltaRex,
		config
	}

	public enum authenticationType {
		none,
		active_directory
	}

	public enum desktopsStatusType {
		SelectDesktop,
		Error
	}

	public enum statusType {
		OK,
		Error
	}
}
