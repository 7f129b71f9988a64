/*
 * Draws text wrapped to the widget's width and ignores every key and character; clearing
 * isSelectable keeps it out of focus.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace monoSoltaRex.gui {
	/// <summary>
	/// Text that can't be focused.
	/// </summary>
	public class Label : Widget {
		public string text;
		public SpriteFont font;
		public Color color;

		public Label(WidgetsLayer wl, string text, Color color, SpriteFont font = null) : base(wl) {
			this.text = text;
			this.color = color;
			this.font = font;
			isSelectable = false;
		}

		public override void Draw(SpriteBatch pSpriteBatch, GameTime gameTime) {
			// A null font falls back to FontInput at draw time, so a font set later is used from
			// the next frame on.
			WidgetsLayer.drawWrapped(pSpriteBatch, font ?? monoSoltaRex.FontInput, text, new Vector2(rectangle.X, rectangle.Y), rectangle.Width, color);
		}

		public override void OnCharEntered(char c) {
		}

		public override void OnKeyDown(Keys k) {
		}
	}
}
