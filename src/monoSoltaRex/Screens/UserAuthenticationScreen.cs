/*
 * Builds a login form on the FormScreen layer and passes the trimmed user name and the password to
 * requestDesktopList. Enter in the user field moves focus to the password, and Enter there logs
 * in. setParameterCredentials fills both fields and sets a flag that the next enterScreen
 * consumes. An unauthorised reply clears and refocuses the password, and other errors go to the
 * base class.
 */
using Microsoft.Xna.Framework;
using monoSoltaRex.gui;
using Strings = global::monoSoltaRex.Resources.Strings;

namespace monoSoltaRex.Screens {
	/// <summary>
	/// Takes the user and password and asks the manager for the user's desktops. Credentials
	/// from the command line log in at once.
	/// </summary>
	public class UserAuthenticationScreen : FormScreen {
		internal TextField user, password;
		private bool loginAtOnce;

		public UserAuthenticationScreen(monoSoltaRex game, BaseDesignType design) : base(game, design) {
			title = Strings.login;
			layer.Add(new Label(layer, Strings.User, Color.Black) { rectangle = new Rectangle(30, 164, 200, 26) });
			user = layer.Add(new TextField(layer) { rectangle = new Rectangle(240, 160, 300, 28) });
			layer.Add(new Label(layer, Strings.Password, Color.Black) { rectangle = new Rectangle(30, 204, 200, 26) });
			password = layer.Add(new TextField(layer, true) { rectangle = new Rectangle(240, 200, 300, 28) });
			layer.Add(new Button(layer, Strings.login, login) { rectangle = new Rectangle(240, 250, 200, 36) });
			user.onEnter = () => layer.FocusedWidget = password;
			password.onEnter = login;
		}

		public void setParameterCredentials(string flexUser, string flexPassword) {
			user.text = flexUser;
			password.text = flexPassword;
			// Acted on by the next enterScreen, which clears it before logging in so later entries
			// do not log in again.
			loginAtOnce = true;
		}

		public override void enterScreen() {
			base.enterScreen();
			message = "";
			// With a user name already filled, focus goes straight to the password.
			layer.FocusedWidget = user.text.Length == 0 ? user : password;
			if (loginAtOnce) {
				loginAtOnce = false;
				login();
			}
		}

		internal void login() {
			// A blank or whitespace-only name sends no request, while an empty password is
			// allowed.
			if (user.text.Trim().Length == 0) {
				layer.FocusedWidget = user;
				return;
			}
			errorMessage = "";
			requestDesktopList(user.text.Trim(), password.text);
		}

		protected override void showError(string error) {
			message = "";
			if (error == Strings.err_requesting_desktop_list_unauth) {
				errorMessage = error;
				password.text = "";
				layer.FocusedWidget = password;
			}
			else
				base.showError(error);
		}
	}
}
