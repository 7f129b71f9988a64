using Strings = global::monoSoltaRex.Resources.Strings;

namespace monoSoltaRex.Screens {
	/// <summary>
	/// Asks the manager its authentication mode: active_directory asks for user and password
	/// (unless -flexUser/-flexPassword gave them), none asks the desktop list as the terminal.
	/// </summary>
	public class ConnectingManagerScreen : FormScreen {
		public ConnectingManagerScreen(monoSoltaRex game, BaseDesignType design) : base(game, design) {
		}

		public override void enterScreen() {
			base.enterScreen();
			title = Strings.Connecting_server;
			message = Strings.msg_connecting_server;
			runInBackground(() => {
				authenticationType mode = ManagerClient.getAuthMode();
				return () => {
					game.AuthMode = mode;
					if (mode == authenticationType.none)
						requestDesktopList("", "");
					else
						game.goToScreenState(monoSoltaRex.ScreenState.userAuthentication);
				};
			});
		}

		protected override void showError(string error) {
			title = Strings.Error_connecting_server;
			base.showError(error);
		}
	}
}
