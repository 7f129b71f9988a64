using System;
using System.Threading;
using Microsoft.Xna.Framework;
using Strings = global::monoSoltaRex.Resources.Strings;

namespace monoSoltaRex.Screens {
	/// <summary>
	/// Connects to the SPICE server through SpiceGlue, the glue's main loop on a background
	/// thread; once connected the viewer follows, a failure is shown here.
	/// </summary>
	public class ConnectingGuestScreen : FormScreen {
		private SpiceConnectionParameters parameters;
		private bool connecting;

		public ConnectingGuestScreen(monoSoltaRex game, BaseDesignType design) : base(game, design) {
		}

		public void setConnectionParameters(SpiceConnectionParameters p) {
			parameters = p;
		}

		public override void enterScreen() {
			base.enterScreen();
			title = Strings.msg_connecting_desktop;
			message = parameters.host + ":" + parameters.port;
			connecting = true;
			// Connect only starts the connection; the main loop thread carries it on.
			short r = SpiceGlue.Connect(parameters.host, parameters.port, null, parameters.websocketPort, parameters.password, null, null, false);
			if (r != 0) {
				Program.log.ErrorFormat("SpiceGlue.Connect({0}:{1}) answered {2}", parameters.host, parameters.port, r);
				return;
			}
			Thread t = new Thread(SpiceGlue.MainLoop);
			t.IsBackground = true;
			t.Name = "SPICE main loop";
			t.Start();
		}

		/// <summary>
		/// The message for an ended connection state of the glue: -1 closed, -2 lost, -3 failed.
		/// </summary>
		internal static string stateMessage(short state) {
			return state == -2 ? Strings.err_Connection_lost : state == -3 ? Strings.Error_connecting_server : Strings.err_Connection_closed;
		}

		public override void Update(GameTime gameTime) {
			base.Update(gameTime);
			if (!connecting)
				return;
			short state = SpiceGlue.SpiceGlibGlue_isConnected();
			if (state == 1) {
				connecting = false;
				game.goToScreenState(monoSoltaRex.ScreenState.main);
			}
			else if (state < 0) {
				connecting = false;
				title = Strings.Error;
				errorMessage = stateMessage(state);
			}
		}
	}
}
