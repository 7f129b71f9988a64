/*
 * Draws an 18-pixel square box with the text to its right, and flips isChecked on a mouse click or
 * on Space or Enter; both routes go through OnClick, so onChanged runs after every flip.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace monoSoltaRex.gui {
	/// <summary>
	/// A box with a label, toggled by a click, Space or Enter; onChanged follows each toggle.
	/// </summary>
	public class CheckBox : Widget, IClickable {
		public string text;
		public bool isChecked;
		public Color color = Color.Black;
		public Action onChanged;

		public CheckBox(WidgetsLayer wl, string text) : base(wl) {
			this.text = text;
		}

		public void OnClick(Point p) {
			isChecked = !isChecked;
			if (onChanged != null)
				onChanged();
		}

		public override void OnCharEntered(char c) {
		}

		public override void OnKeyDown(Keys k) {
			// Keys reuse the click path, and OnClick never reads its point, so Point.Zero is
			// enough.
			if (k == Keys.Space || k == Keys.Enter)
				OnClick(Point.Zero);
		}

		public override void Draw(SpriteBatch pSpriteBatch, GameTime gameTime) {
			Rectangle box = new Rectangle(rectangle.X, rectangle.Y + 4, 18, 18);
			WidgetsLayer.DrawBox(pSpriteBatch, box, Color.White, isFocused() ? Color.RoyalBlue : Color.Gray);
			if (isChecked) {
				// Shrinking by 5 on each side turns the 18x18 box into an 8x8 mark centred in it.
				box.Inflate(-5, -5);
				pSpriteBatch.Draw(monoSoltaRex.WhiteTex, box, Color.RoyalBlue);
			}
			pSpriteBatch.DrawString(monoSoltaRex.FontInput, text, new Vector2(rectangle.X + 26, rectangle.Y + 2), isEnabled ? color : Color.Gray);
		}
	}
}
