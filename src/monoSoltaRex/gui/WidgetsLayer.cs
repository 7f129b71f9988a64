using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace monoSoltaRex.gui {
	/// <summary>
	/// A widget that reacts to a mouse click at a point inside it.
	/// </summary>
	public interface IClickable {
		void OnClick(Point p);
	}

	/// <summary>
	/// The widgets of one screen. Keeps the focused one, moves focus with Tab and the mouse among
	/// selectable enabled widgets, and hands it typed characters and pressed keys.
	/// </summary>
	public class WidgetsLayer {
		public List<Widget> widgets = new List<Widget>();
		public Widget FocusedWidget;
		private MouseState previousMouse;

		public T Add<T>(T w) where T : Widget {
			widgets.Add(w);
			if (FocusedWidget == null && canFocus(w))
				FocusedWidget = w;
			return w;
		}

		public void Clear() {
			widgets.Clear();
			FocusedWidget = null;
		}

		static bool canFocus(Widget w) {
			return w.IsSelectable && w.isEnabled;
		}

		/// <summary>
		/// Focus moves to the next (or previous) selectable enabled widget, wrapping around.
		/// </summary>
		public void FocusNext(bool backwards) {
			int n = widgets.Count, start = widgets.IndexOf(FocusedWidget);
			for (int i = 1; i <= n; i++) {
				Widget w = widgets[((start + (backwards ? -i : i)) % n + n) % n];
				if (canFocus(w)) {
					FocusedWidget = w;
					return;
				}
			}
		}

		/// <summary>
		/// Takes the mouse as already seen, so a button held while the screen was entered does
		/// not act on it.
		/// </summary>
		public void Reset() {
			previousMouse = Mouse.GetState();
		}

		/// <summary>
		/// Tab moves the focus (Shift+Tab back); other keys go to the focused widget.
		/// </summary>
		public void KeyPressed(Keys k) {
			KeyboardState keys = Keyboard.GetState();
			if (k == Keys.Tab)
				FocusNext(keys.IsKeyDown(Keys.LeftShift) || keys.IsKeyDown(Keys.RightShift));
			else if (FocusedWidget != null)
				FocusedWidget.OnKeyDown(k);
		}

		/// <summary>
		/// For the game window's KeyDown event.
		/// </summary>
		public void OnKeyDown(object sender, InputKeyEventArgs e) {
			KeyPressed(e.Key);
		}

		public void Update(MouseState mouse) {
			if (mouse.LeftButton == ButtonState.Pressed && previousMouse.LeftButton == ButtonState.Released) {
				foreach (Widget w in widgets.ToArray()) {
					if (!canFocus(w) || !w.rectangle.Contains(mouse.Position))
						continue;
					FocusedWidget = w;
					if (w is IClickable clickable)
						clickable.OnClick(mouse.Position);
					break;
				}
			}
			previousMouse = mouse;
		}

		/// <summary>
		/// For the game window's TextInput event.
		/// </summary>
		public void OnTextInput(object sender, TextInputEventArgs e) {
			if (FocusedWidget != null)
				FocusedWidget.OnCharEntered(e.Character);
		}

		public void Draw(SpriteBatch spriteBatch, GameTime gameTime) {
			foreach (Widget w in widgets)
				w.Draw(spriteBatch, gameTime);
		}

		public static void DrawBox(SpriteBatch spriteBatch, Rectangle r, Color fill, Color border) {
			spriteBatch.Draw(monoSoltaRex.WhiteTex, r, border);
			r.Inflate(-1, -1);
			spriteBatch.Draw(monoSoltaRex.WhiteTex, r, fill);
		}

		/// <summary>
		/// Draws text broken into lines no wider than width; returns the y below it.
		/// </summary>
		public static float drawWrapped(SpriteBatch spriteBatch, SpriteFont font, string text, Vector2 at, int width, Color color) {
			if (String.IsNullOrEmpty(text))
				return at.Y;
			foreach (string paragraph in text.Split('\n')) {
				string line = "";
				foreach (string word in paragraph.Split(' ')) {
					string longer = line.Length == 0 ? word : line + " " + word;
					if (line.Length > 0 && font.MeasureString(longer).X > width) {
						spriteBatch.DrawString(font, line, at, color);
						at.Y += font.LineSpacing;
						line = word;
					}
					else
						line = longer;
				}
				spriteBatch.DrawString(font, line, at, color);
				at.Y += font.LineSpacing;
			}
			return at.Y;
		}
	}
}
