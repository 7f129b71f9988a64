using Microsoft.Xna.Framework;
using Strings = global::monoSoltaRex.Resources.Strings;

namespace monoSoltaRex.Screens {
	/// <summary>
	/// Shows that the client is leaving while the connection is closed and, in manager mode, the
	/// user is logged out from the manager; then the program closes.
	/// </summary>
	public class ExitScreen : FormScreen {
		const double MinimumSeconds = 1.5;
		private double shownSince = -1;
		private volatile bool loggedOut;

		public ExitScreen(monoSoltaRex game, BaseDesignType design) : base(game, design) {
			title = "soltaRex";
		}

		public override void enterScreen() {
			base.enterScreen();
			message = Strings.err_Connection_closed;
			shownSince = -1;
			loggedOut = false;
			SpiceGlue.SpiceGlibGlue_Disconnect();
			if (game.getProgramMode() != ProgramModeType.soltaRex) {
				loggedOut = true;
				return;
			}
			string user = game.UserName;
			runInBackground(() => {
				try {
					ManagerClient.logout(user);
				}
				catch (System.Exception e) {
					Program.log.Warn("Logout from the manager failed: " + e.Message);
				}
				loggedOut = true;
				return null;
			});
		}

		public override void Update(GameTime gameTime) {
			base.Update(gameTime);
			if (shownSince < 0)
				shownSince = gameTime.TotalGameTime.TotalSeconds;
			if (loggedOut && gameTime.TotalGameTime.TotalSeconds - shownSince >= MinimumSeconds)
				game.Exit();
		}
	}
}
