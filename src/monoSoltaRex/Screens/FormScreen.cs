using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using monoSoltaRex.gui;
using Strings = global::monoSoltaRex.Resources.Strings;

namespace monoSoltaRex.Screens {
	/// <summary>
	/// Shared base of the form screens: a title, a message line, an error line and a layer of
	/// widgets on a blue or white background.
	/// </summary>
	public abstract class FormScreen {
		public enum BaseDesignType { BlueBase, WhiteBase }

		protected monoSoltaRex game;
		protected BaseDesignType design;
		internal WidgetsLayer layer = new WidgetsLayer();
		internal string title = "";
		internal string message = "";
		internal string errorMessage = "";
		private Action pendingOnGameThread;
		private readonly object pendingLock = new object();

		public FormScreen(monoSoltaRex game, BaseDesignType design) {
			this.game = game;
			this.design = design;
		}

		public virtual void LoadContent(ContentManager content) {
		}

		public virtual void enterScreen() {
			errorMessage = "";
			layer.Reset();
			game.Window.TextInput += layer.OnTextInput;
			game.Window.KeyDown += layer.OnKeyDown;
		}

		public virtual void leaveScreen() {
			game.Window.TextInput -= layer.OnTextInput;
			game.Window.KeyDown -= layer.OnKeyDown;
		}

		public void setErrorMessage(string m) {
			errorMessage = m;
		}

		/// <summary>
		/// Runs work off the game thread; the action it returns runs on the game thread in the
		/// next Update. An exception becomes the message for its case.
		/// </summary>
		protected void runInBackground(Func<Action> work) {
			Task.Run(() => {
				Action then;
				try {
					then = work();
				}
				catch (Exception e) {
					Program.log.Error(e);
					then = () => showError(errorText(e));
				}
				lock (pendingLock)
					pendingOnGameThread = then;
			});
		}

		/// <summary>
		/// A manager that can't be reached, wrong credentials (401) or another failure.
		/// </summary>
		internal static string errorText(Exception e) {
			if (e is UnauthorizedAccessException)
				return Strings.err_requesting_desktop_list_unauth;
			if ((e is HttpRequestException h && h.StatusCode == null) || e is TaskCanceledException)
				return Strings.Error_connecting_server;
			return String.Format(Strings.err_requesting_manager, e.Message);
		}

		/// <summary>
		/// Asks the manager for the user's desktops; the list goes to the desktop selection,
		/// which picks one itself for -virt_app or a list of one.
		/// </summary>
		protected void requestDesktopList(string user, string password) {
			message = Strings.msg_Requesting_desktop_list;
			runInBackground(() => {
				ManagerClient.DesktopList list = ManagerClient.getDesktopList(user, password);
				return () => {
					if (list.status == desktopsStatusType.Error || list.desktops == null || list.desktops.Length == 0) {
						bool terminal = game.AuthMode == authenticationType.none && list.status != desktopsStatusType.Error;
						showError(terminal ? Strings.err_Zero_desktops_terminal : list.message);
						return;
					}
					game.UserName = user;
					game.UserPassword = password;
					game.setDesktopList(list.desktops);
					game.goToScreenState(monoSoltaRex.ScreenState.desktopSelection);
				};
			});
		}

		/// <summary>
		/// Shows an error the user can only report; the screen's widgets stay as they are.
		/// </summary>
		protected virtual void showError(string error) {
			errorMessage = error + "\n" + Strings.msg_contact_admin;
		}

		/// <summary>
		/// Runs the action a finished background job left, if any.
		/// </summary>
		internal void runPending() {
			Action a;
			lock (pendingLock) {
				a = pendingOnGameThread;
				pendingOnGameThread = null;
			}
			if (a != null)
				a();
		}

		public virtual void Update(GameTime gameTime) {
			runPending();
			if (game.IsActive)
				layer.Update(Mouse.GetState());
		}

		public virtual void Draw(SpriteBatch spriteBatch, GameTime gameTime) {
			Rectangle screen = game.GraphicsDevice.Viewport.Bounds;
			bool blue = design == BaseDesignType.BlueBase;
			Color text = blue ? Color.White : Color.Black;
			spriteBatch.Draw(monoSoltaRex.WhiteTex, screen, blue ? new Color(0, 70, 140) : Color.White);
			if (!blue)
				spriteBatch.Draw(monoSoltaRex.WhiteTex, new Rectangle(0, 0, screen.Width, 70), new Color(0, 70, 140));
			spriteBatch.DrawString(monoSoltaRex.FontButton, title, new Vector2(30, 20), Color.White);
			float y = WidgetsLayer.drawWrapped(spriteBatch, monoSoltaRex.FontNotification, message, new Vector2(30, blue ? 120 : 85), screen.Width - 60, text);
			WidgetsLayer.drawWrapped(spriteBatch, monoSoltaRex.FontHelpText, errorMessage, new Vector2(30, Math.Max(y, screen.Height - 140)), screen.Width - 60, blue ? Color.Orange : Color.Red);
			spriteBatch.DrawString(monoSoltaRex.FontBottomLine, "soltaRex " + Strings.version, new Vector2(10, screen.Height - 24), blue ? Color.LightGray : Color.Gray);
			layer.Draw(spriteBatch, gameTime);
		}
	}
}
