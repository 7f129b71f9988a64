/*
 * A clickable widget that calls its onClick action, if one is set, on a click or on Space or
 * Enter, and draws itself as a box with centred text.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace monoSoltaRex.gui {
	/// <summary>
	/// A push button: a click, Space or Enter calls onClick.
	/// </summary>
	public class Button : Widget, IClickable {
		public string text;
		public Action onClick;

		public Button(WidgetsLayer wl, string text, Action onClick) : base(wl) {
			this.text = text;
			this.onClick = onClick;
		}

		public void OnClick(Point p) {
			if (onClick != null)
				onClick();
		}

		public override void OnCharEntered(char c) {
		}

		public override void OnKeyDown(Keys k) {
			// Keys go through OnClick with Point.Zero, since the position is not used.
			if (k == Keys.Space || k == Keys.Enter)
				OnClick(Point.Zero);
		}

		public override void Draw(SpriteBatch pSpriteBatch, GameTime gameTime) {
			// The focused button is drawn in a different box colour.
			WidgetsLayer.DrawBox(pSpriteBatch, rectangle, isFocused() ? Color.RoyalBlue : Color.SteelBlue, Color.White);
			SpriteFont f = monoSoltaRex.FontButtonSmall;
			Vector2 size = f.MeasureString(text);
			// The text is centred on the rectangle using its measured size.
			pSpriteBatch.DrawString(f, text, new Vector2(rectangle.Center.X - size.X / 2, rectangle.Center.Y - size.Y / 2), Color.White);
		}
	}
}
