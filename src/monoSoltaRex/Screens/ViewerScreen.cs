/*
 * Runs the connected session each frame. Update polls the connection state and the inactivity
 * timer, copies the guest display and cursor into textures, and turns queued window key events
 * into scancodes. It also sends mouse motion, buttons and wheel to the guest, or hands input to
 * the ViewerMenu while it is open. Key events reach a concurrent queue from window callbacks and
 * are drained only in updateKeys, which keeps the order of presses and releases. When the
 * connection drops or the idle limit expires, endConnection disconnects once and its message shows
 * for three seconds before the exiting state. Draw paints the scaled display, the cursor, the
 * title bar, the help, the menu and any notice.
 */
using System;
using System.Collections.Concurrent;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using monoSoltaRex.gui;
using monoSoltaRex.Viewer;
using Strings = global::monoSoltaRex.Resources.Strings;

namespace monoSoltaRex.Screens {
	/// <summary>
	/// Shows the remote desktop scaled to the window with its cursor, and sends the keyboard and
	/// mouse to the guest. Shift+F8 hides the help notice, Shift+F9 opens the menu, Shift+F10
	/// toggles full screen.
	/// </summary>
	public class ViewerScreen {
		const int TitleBarHeight = 26;
		const double EndMessageSeconds = 3;

		private monoSoltaRex game;
		private bool isFullScreen, showFps, menuActivated, showHelp;
		private string title;
		internal DesktopSecurityConfiguration restrictions = new DesktopSecurityConfiguration();
		internal ViewerMenu menu;

		private Texture2D displayTexture;
		private int[] displayBuffer = new int[0];
		private int displayWidth, displayHeight;
		private Rectangle displayRect;

		private Texture2D cursorTexture;
		/// <summary>
		/// The glue writes cursor pixels here; its 65536 ints hold a cursor of up to 256 by 256.
		/// </summary>
		private int[] cursorBuffer = new int[256 * 256];
		/// <summary>
		/// Passed to the glue with each cursor request and replaced by the id it returns;
		/// enterScreen resets it to 0.
		/// </summary>
		private uint cursorId;
		private uint cursorShown;
		private SpiceGlue.SpiceGlibGlueCursorData cursorData = new SpiceGlue.SpiceGlibGlueCursorData();

		/// <summary>
		/// ConcurrentQueue lets the window handlers enqueue while Update dequeues.
		/// </summary>
		private readonly ConcurrentQueue<WindowsVKEvent> keyEvents = new ConcurrentQueue<WindowsVKEvent>();
		private MouseState previousMouse;
		private bool shiftDown;
		/// <summary>
		/// Hot keys pressed with Shift; their releases are swallowed too, so the guest never sees a
		/// lone release.
		/// </summary>
		private readonly System.Collections.Generic.HashSet<WindowsVirtualKey> hotKeysDown = new System.Collections.Generic.HashSet<WindowsVirtualKey>();
		private int frames, fps;
		private double fpsTime;

		// Set when the connection has ended: shown for a moment, then the exit screen follows.
		internal string endMessage;
		private double endMessageTime;
		private InactivityController.Phase idlePhase;
		private float idleOpacity;

		public ViewerScreen(monoSoltaRex game) {
			this.game = game;
			menu = new ViewerMenu(game, this);
		}

		public void Initialize() {
			// Events are only queued here, and updateKeys handles them during Update.
			game.Window.KeyDown += (s, e) => keyEvents.Enqueue(new WindowsVKEvent { vk = (WindowsVirtualKey)e.Key, isDown = true });
			game.Window.KeyUp += (s, e) => keyEvents.Enqueue(new WindowsVKEvent { vk = (WindowsVirtualKey)e.Key, isDown = false });
			// Focus changes are passed to the glue as they happen.
			game.Activated += (s, e) => SpiceGlue.SpiceGlibGlueOnGainFocus();
			game.Deactivated += (s, e) => SpiceGlue.SpiceGlibGlueOnLoseFocus();
		}

		public void LoadContent(ContentManager content) {
		}

		/// <summary>
		/// Called before the game runs: full screen is then taken when the device is made.
		/// </summary>
		public void configureScreen(bool pIsFullscreen, bool pShowFPS) {
			isFullScreen = pIsFullscreen;
			showFps = pShowFPS;
			if (pIsFullscreen)
				preferFullScreen(true);
		}

		/// <summary>
		/// Decides what the menu offers; the clipboard to the guest follows the restrictions.
		/// </summary>
		public void configureRestrictions(DesktopSecurityConfiguration secConf) {
			restrictions = secConf;
			SpiceGlue.InitClipboard(!secConf.disableClipboardToGuest, true);
		}

		public bool IsFullScreen {
			get { return isFullScreen; }
		}

		/// <summary>
		/// The display's size in full screen, else the 800x600 window; taken at the next ApplyChanges
		/// or when the device is made.
		/// </summary>
		private void preferFullScreen(bool pIsFullscreen) {
			GraphicsDeviceManager g = game.graphics;
			DisplayMode mode = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode;
			g.PreferredBackBufferWidth = pIsFullscreen ? mode.Width : 800;
			g.PreferredBackBufferHeight = pIsFullscreen ? mode.Height : 600;
			g.IsFullScreen = pIsFullscreen;
		}

		public void setFullScreen(bool pIsFullscreen) {
			isFullScreen = pIsFullscreen;
			preferFullScreen(pIsFullscreen);
			// ApplyChanges makes the new size and mode take effect at once.
			game.graphics.ApplyChanges();
		}

		public void SetTitle(string value) {
			title = value;
		}

		public void setActivatedMenu(bool activated) {
			if (activated && !menuActivated) {
				// Keys held for Shift+F9 would stay down in the guest while the menu has them.
				SpiceGlue.SpiceGlibGlueOnLoseFocus();
				menu.open();
			}
			// Also set on closing. The mouse baseline is refreshed either way, so buttons held at
			// the switch are not replayed as new presses.
			menuActivated = activated;
			previousMouse = Mouse.GetState();
		}

		public void enterScreen() {
			showHelp = true;
			endMessage = null;
			cursorId = 0;
			// Entering counts as activity, so the idle timer starts from now.
			InactivityController.receiveEvent();
			WindowsVKEvent ignored;
			// Keys pressed before the screen was entered are dropped instead of reaching the
			// guest.
			while (keyEvents.TryDequeue(out ignored)) { }
			// Baseline so that buttons already held are not sent as new presses.
			previousMouse = Mouse.GetState();
		}

		public void leaveScreen() {
			game.IsMouseVisible = true;
		}

		/// <summary>
		/// Ends the connection and says why; the exit screen follows a moment later.
		/// </summary>
		internal void endConnection(string message, GameTime gameTime) {
			// Only the first reason is kept; later calls while the message shows do nothing.
			if (endMessage != null)
				return;
			SpiceGlue.SpiceGlibGlue_Disconnect();
			endMessage = message;
			endMessageTime = gameTime.TotalGameTime.TotalSeconds;
			Program.log.Info(message);
		}

		public void Update(GameTime gameTime) {
			if (endMessage != null) {
				// E.g. an end at 100.0 s moves to the exiting state at the first Update at or
				// after 103.0 s.
				if (gameTime.TotalGameTime.TotalSeconds - endMessageTime >= EndMessageSeconds)
					game.goToScreenState(monoSoltaRex.ScreenState.exiting);
				return;
			}
			short state = SpiceGlue.SpiceGlibGlue_isConnected();
			// 1 is the connected state; any other value becomes the end message through
			// ConnectingGuestScreen.stateMessage.
			if (state != 1) {
				endConnection(ConnectingGuestScreen.stateMessage(state), gameTime);
				return;
			}
			// The phase and opacity found here also drive the idle notice in Draw.
			idlePhase = InactivityController.check(DateTime.UtcNow, Global.maxIdleSeconds, Global.idleFadedSeconds, Global.idleFullySeconds, out idleOpacity);
			if (idlePhase == InactivityController.Phase.Expired) {
				endConnection(Strings.err_Program_closed_inactivity, gameTime);
				return;
			}
			// The display goes first, so updateMouse tests against this frame's displayRect.
			updateDisplay();
			updateKeys();
			// While the menu is open the mouse goes to it instead of the guest; updateMouse runs
			// only when the window is active.
			if (menuActivated)
				menu.Update(gameTime);
			else if (game.IsActive)
				updateMouse();
			updateFps(gameTime);
		}

		private void updateDisplay() {
			int w = displayWidth, h = displayHeight;
			short r = SpiceGlue.SpiceGlibGlueUpdateDisplayData(displayBuffer, ref w, ref h);
			// The code treats 2 as a size change, with the new size in w and h, and 1 as new
			// pixels in the buffer; other values leave the texture unchanged.
			if (r == 2) {
				// The surface changed size: a new buffer and texture, filled on the next call.
				displayWidth = w;
				displayHeight = h;
				displayBuffer = new int[w * h];
				if (displayTexture != null)
					displayTexture.Dispose();
				displayTexture = new Texture2D(game.GraphicsDevice, w, h, false, SurfaceFormat.Color);
				// The result of this second call decides whether the new buffer is uploaded below.
				r = SpiceGlue.SpiceGlibGlueUpdateDisplayData(displayBuffer, ref w, ref h);
			}
			if (r == 1)
				displayTexture.SetData(displayBuffer);
			Rectangle area = game.GraphicsDevice.Viewport.Bounds;
			// A title bar takes 26 pixels off the top of the area the display is fitted into.
			if (!String.IsNullOrEmpty(title)) {
				area.Y += TitleBarHeight;
				area.Height -= TitleBarHeight;
			}
			Rectangle fit = fitInto(area, displayWidth, displayHeight);
			// The glue hears of the display's place and size only when they change, e.g. after a
			// resize or a full-screen switch.
			if (fit != displayRect) {
				displayRect = fit;
				SpiceGlue.SpiceGlibRecalcGeometry(fit.X, fit.Y, fit.Width, fit.Height);
			}
			uint current = 0, show = 0;
			// A return of 1 brings new cursor pixels and size; current and show are kept whatever
			// it returns.
			if (SpiceGlue.SpiceGlibGlueGetCursor(cursorId, ref current, ref show, cursorData, cursorBuffer) == 1) {
				if (cursorTexture != null)
					cursorTexture.Dispose();
				cursorTexture = new Texture2D(game.GraphicsDevice, (int)cursorData.width, (int)cursorData.height, false, SurfaceFormat.Color);
				// Only width*height pixels of the buffer are uploaded.
				cursorTexture.SetData(cursorBuffer, 0, (int)(cursorData.width * cursorData.height));
			}
			cursorId = current;
			cursorShown = show;
		}

		/// <summary>
		/// The largest rectangle of the display's proportions centred in area.
		/// </summary>
		internal static Rectangle fitInto(Rectangle area, int width, int height) {
			// Without a display size yet, the whole area is used.
			if (width <= 0 || height <= 0)
				return area;
			// E.g. a 1280x720 display in an 800x574 area at y 26: scale = min(0.625, 0.797) =
			// 0.625, so 800x450 at y 26 + (574 - 450) / 2 = 88.
			float scale = Math.Min((float)area.Width / width, (float)area.Height / height);
			int w = (int)(width * scale), h = (int)(height * scale);
			return new Rectangle(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
		}

		private void updateKeys() {
			WindowsVKEvent e;
			while (keyEvents.TryDequeue(out e)) {
				// Shift is followed through the events themselves, which may all arrive in one frame.
				if (e.vk == WindowsVirtualKey.LeftShift || e.vk == WindowsVirtualKey.RightShift)
					shiftDown = e.isDown;
				// Shift with F8, F9 or F10 is handled here and never sent to the guest or the
				// menu.
				bool hot = e.vk == WindowsVirtualKey.F8 || e.vk == WindowsVirtualKey.F9 || e.vk == WindowsVirtualKey.F10;
				if (hot && e.isDown && shiftDown) {
					hotKeysDown.Add(e.vk);
					hotKey(e.vk);
					continue;
				}
				// The release of a hot key taken with Shift is dropped too; F8 to F10 pressed
				// without Shift pass on normally.
				if (hot && !e.isDown && hotKeysDown.Remove(e.vk))
					continue;
				// With the menu open only presses reach it, as MonoGame keys of the same number;
				// releases are dropped.
				if (menuActivated) {
					if (e.isDown)
						menu.KeyPressed((Keys)e.vk);
					continue;
				}
				int scancode = e.vk.ToScancode();
				// Keys without a scancode are not sent; Shift itself is, so the guest sees Shift
				// around a hot key.
				if (scancode != 0)
					SpiceGlue.SpiceKeyEvent(e.isDown ? (short)1 : (short)0, scancode);
			}
		}

		private void hotKey(WindowsVirtualKey vk) {
			if (vk == WindowsVirtualKey.F8)
				showHelp = false;
			else if (vk == WindowsVirtualKey.F9)
				game.goToScreenState(menuActivated ? monoSoltaRex.ScreenState.main : monoSoltaRex.ScreenState.menuOnMain);
			else
				setFullScreen(!isFullScreen);
		}

		/// <summary>
		/// Bits 1, 2 and 4 stand for left, middle and right; e.g. left and right held gives 5.
		/// </summary>
		static short buttonMask(MouseState m) {
			return (short)((m.LeftButton == ButtonState.Pressed ? 1 : 0) | (m.MiddleButton == ButtonState.Pressed ? 2 : 0)
				| (m.RightButton == ButtonState.Pressed ? 4 : 0));
		}

		private void updateMouse() {
			MouseState m = Mouse.GetState();
			short mask = buttonMask(m);
			bool inside = displayRect.Contains(m.Position);
			// Motion is sent in window coordinates, only when the pointer moved inside the
			// display; updateDisplay has given the glue the display rectangle.
			if (inside && m.Position != previousMouse.Position)
				SpiceGlue.SpiceMotionEvent(m.X, m.Y, mask);
			ButtonState[] now = { m.LeftButton, m.MiddleButton, m.RightButton };
			ButtonState[] before = { previousMouse.LeftButton, previousMouse.MiddleButton, previousMouse.RightButton };
			// The guest gets buttons numbered 1 for left, 2 for middle and 3 for right.
			for (short i = 0; i < 3; i++) {
				// A press counts only inside the display; a release always reaches the guest.
				if (now[i] != before[i] && (inside || now[i] == ButtonState.Released))
					SpiceGlue.SpiceButtonEvent(m.X, m.Y, (short)(i + 1), mask, now[i] == ButtonState.Pressed ? (short)1 : (short)0);
			}
			// Each 120 units of wheel is one step: e.g. -240 sends two steps with 1, +120 one with
			// 0. A remainder below 120 is lost because previousMouse moves on.
			int wheel = m.ScrollWheelValue - previousMouse.ScrollWheelValue;
			for (int step = 0; inside && step < Math.Abs(wheel) / 120; step++)
				SpiceGlue.SpiceScrollEvent(mask, wheel < 0 ? (short)1 : (short)0);
			// The system pointer shows outside the display, or when there is no guest cursor to
			// draw.
			game.IsMouseVisible = !inside || cursorShown == 0 || cursorTexture == null;
			previousMouse = m;
		}

		private void updateFps(GameTime gameTime) {
			frames++;
			// fps holds the frame count of the last span of one second or more.
			if (gameTime.TotalGameTime.TotalSeconds - fpsTime >= 1) {
				fps = frames;
				frames = 0;
				fpsTime = gameTime.TotalGameTime.TotalSeconds;
			}
		}

		public void Draw(SpriteBatch spriteBatch, GameTime gameTime) {
			Rectangle screen = game.GraphicsDevice.Viewport.Bounds;
			spriteBatch.Draw(monoSoltaRex.BlackTex, screen, Color.White);
			if (displayTexture != null)
				spriteBatch.Draw(displayTexture, displayRect, Color.White);
			drawCursor(spriteBatch);
			if (!String.IsNullOrEmpty(title)) {
				spriteBatch.Draw(monoSoltaRex.WhiteTex, new Rectangle(0, 0, screen.Width, TitleBarHeight), new Color(0, 70, 140));
				spriteBatch.DrawString(monoSoltaRex.FontBottomLine, title, new Vector2(10, 3), Color.White);
			}
			if (showFps)
				spriteBatch.DrawString(monoSoltaRex.FontBottomLine, fps + " fps", new Vector2(screen.Width - 80, screen.Height - 24), Color.Yellow);
			if (showHelp && !menuActivated) {
				string help = Strings.notif_shiftF9_show_menu + "\n" + Strings.uihelp_ShiftF8 + "\n" + Strings.uihelp_ShiftF9 + "\n"
					+ Strings.uihelp_ShiftF10 + "\n" + Strings.uihelp_KeyPresses;
				spriteBatch.Draw(monoSoltaRex.BlackTex, new Rectangle(20, screen.Height - 150, screen.Width - 40, 130), Color.White * 0.7f);
				WidgetsLayer.drawWrapped(spriteBatch, monoSoltaRex.FontHelpText, help, new Vector2(30, screen.Height - 145), screen.Width - 60, Color.White);
			}
			if (menuActivated)
				menu.Draw(spriteBatch, gameTime);
			// The end message takes precedence over the idle notice and covers the screen fully;
			// the idle notice covers it at idleOpacity.
			string notice = endMessage ?? (idlePhase != InactivityController.Phase.Active ? Strings.notif_connection_close_inactivity : null);
			if (notice != null) {
				spriteBatch.Draw(monoSoltaRex.BlackTex, screen, Color.White * (endMessage != null ? 1f : idleOpacity));
				Vector2 size = monoSoltaRex.FontShutdownNotification.MeasureString(notice);
				spriteBatch.DrawString(monoSoltaRex.FontShutdownNotification, notice, new Vector2((screen.Width - size.X) / 2, (screen.Height - size.Y) / 2),
					endMessage != null ? Color.White : Color.LightGreen);
			}
		}

		private void drawCursor(SpriteBatch spriteBatch) {
			if (cursorShown == 0 || cursorTexture == null || menuActivated)
				return;
			int x = 0, y = 0;
			// When the glue returns 0 for the position, the local pointer is used, but only inside
			// the display.
			if (SpiceGlue.SpiceGlibGlueGetCursorPosition(ref x, ref y) == 0) {
				MouseState m = Mouse.GetState();
				if (!displayRect.Contains(m.Position))
					return;
				x = m.X;
				y = m.Y;
			}
			// The cursor is scaled like the display, with its hot spot too; e.g. at scale 0.5 a
			// hot spot of (10, 10) is drawn 5 pixels up and left of the position.
			float scale = displayWidth > 0 ? (float)displayRect.Width / displayWidth : 1;
			spriteBatch.Draw(cursorTexture, new Vector2(x - cursorData.hot_x * scale, y - cursorData.hot_y * scale), null, Color.White, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
		}
	}
}
