/*
 * Base class for GUI widgets held by a WidgetsLayer; subclasses must handle typed characters and
 * key presses, and may override the empty Draw.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace monoSoltaRex.gui {
	public abstract class Widget {
		public bool isEnabled = true;
		protected bool isSelectable = true;
		public Rectangle rectangle = new Rectangle (0,10,0,10);
		public WidgetsLayer theWidgetsLayer;

		public bool IsSelectable {
			get {return this.isSelectable;}
		}

		public Widget (WidgetsLayer wl)	{
			this.theWidgetsLayer = wl;
		}
		
		public virtual void Draw(SpriteBatch pSpriteBatch, GameTime gameTime) {
		}

		/// <summary>
		/// Compares references, so this is true only while the layer's FocusedWidget is this exact
		/// instance.
		/// </summary>
		public bool isFocused() {
			return (this.theWidgetsLayer.FocusedWidget == this);
		}
		
		public abstract void OnCharEntered(char c);
		public abstract void OnKeyDown(Keys k);
	}
}
