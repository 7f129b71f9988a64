/*
 * Builds a form of labelled fields stacked downward, fills it from Global each time the screen is
 * entered, and on save validates with Global.ValidateConfig, stores the values in Global and
 * writes the settings file. Where it goes next depends on the mode: the configuration mode exits
 * the program, and the manager mode moves on to connecting to the manager. Discard puts the saved
 * values back and, outside the configuration mode, leaves only when Global.CheckConfig accepts
 * them. Pressing Enter in any field saves.
 */
using System;
using Microsoft.Xna.Framework;
using monoSoltaRex.gui;
using Strings = global::monoSoltaRex.Resources.Strings;

namespace monoSoltaRex.Screens {
	/// <summary>
	/// Edits the manager server, port, WebSockets and web proxy settings; saves them through
	/// Global or discards them.
	/// </summary>
	public class ConfigurationScreen : FormScreen {
		internal TextField server, port, proxyName, proxyPort, proxyUser, proxyPassword;
		internal CheckBox webSockets, webProxy;

		public ConfigurationScreen(monoSoltaRex game, BaseDesignType design) : base(game, design) {
			title = Strings.Server;
			// y is the top of the next row: field adds 36 and the check box row 34, so server sits
			// at 90, port at 126, the check boxes at 162 and the proxy name at 196.
			int y = 90;
			server = field(Strings.Name_or_IP, ref y, 400, false);
			port = field(Strings.Port, ref y, 100, false);
			webSockets = layer.Add(new CheckBox(layer, Strings.WebSockets) { rectangle = new Rectangle(30, y, 300, 26) });
			webProxy = layer.Add(new CheckBox(layer, Strings.WebProxy) { rectangle = new Rectangle(330, y, 300, 26) });
			y += 34;
			proxyName = field(Strings.Proxy_name, ref y, 400, false);
			proxyPort = field(Strings.Port, ref y, 100, false);
			proxyUser = field(Strings.proxy_user, ref y, 250, false);
			proxyPassword = field(Strings.proxy_password, ref y, 250, true);
			layer.Add(new Button(layer, Strings.save_changes, save) { rectangle = new Rectangle(30, y + 6, 220, 36) });
			layer.Add(new Button(layer, Strings.discard_changes, discard) { rectangle = new Rectangle(270, y + 6, 220, 36) });
			// The proxy fields get their first enabled state in fillFromGlobal, called on every
			// enterScreen.
			webProxy.onChanged = enableProxyFields;
		}

		private TextField field(string label, ref int y, int width, bool masked) {
			layer.Add(new Label(layer, label, Color.Black) { rectangle = new Rectangle(30, y + 4, 250, 26) });
			TextField f = layer.Add(new TextField(layer, masked) { rectangle = new Rectangle(290, y, width, 28) });
			f.onEnter = save;
			y += 36;
			return f;
		}

		private void enableProxyFields() {
			proxyName.isEnabled = proxyPort.isEnabled = proxyUser.isEnabled = proxyPassword.isEnabled = webProxy.isChecked;
		}

		/// <summary>
		/// Shows the saved settings.
		/// </summary>
		private void fillFromGlobal() {
			server.text = Global.managerServer;
			// A stored 0 shows as an empty field; saving it empty gives -1, which validation
			// rejects.
			port.text = Global.managerPort == 0 ? "" : Global.managerPort.ToString();
			webSockets.isChecked = Global.useWebSockets;
			webProxy.isChecked = Global.useWebProxy;
			proxyName.text = Global.proxyName;
			proxyPort.text = Global.proxyPort == 0 ? "" : Global.proxyPort.ToString();
			proxyUser.text = Global.proxyUser;
			proxyPassword.text = Global.proxyPassword;
			enableProxyFields();
		}

		public override void enterScreen() {
			base.enterScreen();
			fillFromGlobal();
			layer.FocusedWidget = server;
		}

		/// <summary>
		/// A blank or non-numeric text gives -1, outside 1 to 65535, so ValidateConfig rejects it;
		/// " 8080 " gives 8080.
		/// </summary>
		static int number(string s) {
			int n;
			return int.TryParse(s.Trim(), out n) ? n : -1;
		}

		/// <summary>
		/// Checks the values, stores and saves them; then the config mode ends and the manager
		/// mode goes on to the manager.
		/// </summary>
		internal void save() {
			int p = number(port.text), pp = number(proxyPort.text);
			// The proxy port is only checked when the web proxy is ticked, so pp may still be -1
			// here.
			string error = Global.ValidateConfig(server.text, p, webProxy.isChecked, proxyName.text, pp);
			if (error != null) {
				errorMessage = error;
				return;
			}
			Global.managerServer = server.text.Trim();
			Global.managerPort = p;
			Global.useWebSockets = webSockets.isChecked;
			Global.useWebProxy = webProxy.isChecked;
			Global.proxyName = proxyName.text.Trim();
			// An empty proxy port gives -1 when the proxy is off; it is stored as 0, which the
			// form shows as empty.
			Global.proxyPort = Math.Max(pp, 0);
			Global.proxyUser = proxyUser.text;
			Global.proxyPassword = proxyPassword.text;
			// If writing fails, Global already holds the new values for this run, the file keeps
			// the old ones and the screen stays open.
			try {
				Global.SaveConfigToFile();
			}
			catch (Exception e) {
				Program.log.Error(e);
				errorMessage = Strings.err_Save_config;
				return;
			}
			leaveForNext();
		}

		/// <summary>
		/// The settings stay as they were saved.
		/// </summary>
		internal void discard() {
			fillFromGlobal();
			// In the configuration mode discard always exits, whatever the saved values are.
			if (game.getProgramMode() == ProgramModeType.config || Global.CheckConfig())
				leaveForNext();
			else
				errorMessage = Strings.err_enter_valid_config;
		}

		private void leaveForNext() {
			if (game.getProgramMode() == ProgramModeType.config)
				game.Exit();
			else
				game.goToScreenState(monoSoltaRex.ScreenState.connectingManager);
		}
	}
}
