/*
 * Holds one string edited through OnCharEntered, where backspace drops the last character and
 * other control characters are ignored; Enter reaching OnKeyDown calls onEnter. Draw shows the
 * text, or one star per character when masked, followed by a bar while focused.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace monoSoltaRex.gui {
	/// <summary>
	/// One line of typed text; masked shows a star for each character (passwords).
	/// Enter calls onEnter.
	/// </summary>
	public class TextField : Widget {
		public string text = "";
		public bool masked;
		public Action onEnter;

		public TextField(WidgetsLayer wl, bool masked = false) : base(wl) {
			this.masked = masked;
		}

		public override void OnCharEntered(char c) {
			if (c == '\b') {
				// Backspace on empty text leaves it empty.
				if (text.Length > 0)
					text = text.Substring(0, text.Length - 1);
			}
			else if (!char.IsControl(c))
				text += c;
		}

		public override void OnKeyDown(Keys k) {
			if (k == Keys.Enter && onEnter != null)
				onEnter();
		}

		public override void Draw(SpriteBatch pSpriteBatch, GameTime gameTime) {
			WidgetsLayer.DrawBox(pSpriteBatch, rectangle, isEnabled ? Color.White : Color.LightGray, isFocused() ? Color.RoyalBlue : Color.Gray);
			string shown = (masked ? new string('*', text.Length) : text) + (isFocused() ? "|" : "");
			pSpriteBatch.DrawString(monoSoltaRex.FontInput, shown, new Vector2(rectangle.X + 6, rectangle.Y + 4), Color.Black);
		}
	}
}
