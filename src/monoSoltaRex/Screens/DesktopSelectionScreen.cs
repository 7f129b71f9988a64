/*
 * Receives the desktop list through setDesktopList, shows one line per desktop, and on a choice
 * asks the manager in the background for that desktop's connection. connect then shows an error,
 * waits and asks again while the desktop boots, or hands the address, password and restrictions to
 * the game and moves to the guest connection. The choosing flag stops a second choice while a
 * request or boot retry runs, and showError clears it.
 */
using System;
using System.Threading;
using Microsoft.Xna.Framework;
using monoSoltaRex.gui;
using Strings = global::monoSoltaRex.Resources.Strings;

namespace monoSoltaRex.Screens {
	/// <summary>
	/// Lists the user's desktops; the chosen one is asked from the manager (again while it
	/// boots) and its SPICE address goes to the guest connection.
	/// </summary>
	public class DesktopSelectionScreen : FormScreen {
		/// <summary>
		/// Wait between two requests for a booting desktop; the number of retries has no limit.
		/// </summary>
		const int BootRetryMilliseconds = 2000;
		internal ListBox list;
		private Desktop[] desktops = new Desktop[0];
		private bool choosing;

		public DesktopSelectionScreen(monoSoltaRex game, BaseDesignType design) : base(game, design) {
			title = Strings.ChooseDesktop;
			list = layer.Add(new ListBox(layer) { rectangle = new Rectangle(30, 150, 740, 260) });
			layer.Add(new Button(layer, Strings.connect, chooseSelected) { rectangle = new Rectangle(30, 420, 200, 36) });
			list.onActivate = chooseSelected;
		}

		public void setDesktopList(Desktop[] d) {
			desktops = d;
			list.items.Clear();
			foreach (Desktop desktop in d)
				list.items.Add(desktop.id + "    " + desktop.name);
			// Set to 0 even for an empty list; chooseSelected then finds 0 not below Length and
			// does nothing.
			list.selectedIndex = 0;
		}

		/// <summary>
		/// With -virt_app the desktop of that name is chosen at once, as is the only one of a
		/// list of one.
		/// </summary>
		public override void enterScreen() {
			base.enterScreen();
			message = Strings.ID;
			choosing = false;
			layer.FocusedWidget = list;
			// With one desktop index is 0 whatever -virt_app says; with three desktops and
			// -virt_app naming the second it is 1; FindIndex gives -1 when no name matches, and
			// the user then chooses.
			int index = desktops.Length == 1 ? 0 : Array.FindIndex(desktops, d => d.name == Global.virtApp);
			if (index >= 0)
				choose(index);
		}

		private void chooseSelected() {
			if (!choosing && list.selectedIndex < desktops.Length)
				choose(list.selectedIndex);
		}

		internal void choose(int index) {
			choosing = true;
			errorMessage = "";
			message = Strings.msg_getting_desktop_data;
			Desktop desktop = desktops[index];
			runInBackground(() => {
				ManagerClient.DesktopConnection c = ManagerClient.getDesktop(game.UserName, game.UserPassword, desktop.id);
				return () => connect(index, c);
			});
		}

		private void connect(int index, ManagerClient.DesktopConnection c) {
			if (c.status == statusType.Error) {
				showError(c.message);
				return;
			}
			if (c.booting) {
				message = Strings.msg_desktop_is_booting;
				runInBackground(() => {
					Thread.Sleep(BootRetryMilliseconds);
					// The retry repeats choose with the same index, so choosing stays set and the
					// list stays blocked.
					return () => choose(index);
				});
				return;
			}
			if (!String.Equals(c.protocol, "spice", StringComparison.OrdinalIgnoreCase)) {
				// index + 1 shows the desktop's position counted from 1.
				showError(String.Format(Strings.err_unknown_desktop_protocol, index + 1, c.protocol));
				return;
			}
			// The WebSocket port is used only when WebSockets are on in the settings or through
			// -flexWebSocket, and comes from -websocketPort, so it may be null.
			string websocketPort = Global.useWebSockets || Global.paramUseWebSockets ? Global.websocketPort : null;
			game.configureGuestConnection(new SpiceConnectionParameters(c.host, c.port, c.password, websocketPort));
			// A missing restrictions object means the desktop adds no restrictions of its own.
			game.configureSecurityGuestConnection(c.restrictions ?? new DesktopSecurityConfiguration());
			game.goToScreenState(monoSoltaRex.ScreenState.connectingGuest);
		}

		protected override void showError(string error) {
			choosing = false;
			message = Strings.ChooseDesktop;
			base.showError(error);
		}
	}
}
