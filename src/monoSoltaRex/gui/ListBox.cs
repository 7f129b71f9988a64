/*
 * Keeps strings and one selected index, moved by Up and Down or set from a click's height.
 * onActivate runs on Enter or on a second click on the selected row. Draw paints only as many
 * 26-pixel rows as fit in the rectangle.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace monoSoltaRex.gui {
	/// <summary>
	/// Rows of text, one selected. Up and Down move the selection, a click selects a row;
	/// Enter, or a click on the selected row, calls onActivate.
	/// </summary>
	public class ListBox : Widget, IClickable {
		public const int RowHeight = 26;
		public List<string> items = new List<string>();
		public int selectedIndex;
		public Action onActivate;

		public ListBox(WidgetsLayer wl) : base(wl) {
		}

		public void OnClick(Point p) {
			// Integer division turns the click's offset into a row: with RowHeight 26, a click 60
			// pixels below the top gives row 2.
			int row = (p.Y - rectangle.Y) / RowHeight;
			if (row < 0 || row >= items.Count)
				return;
			// The test runs before selectedIndex changes, so the first click on a row only selects
			// it and a second click activates it.
			if (row == selectedIndex && onActivate != null)
				onActivate();
			selectedIndex = row;
		}

		public override void OnCharEntered(char c) {
		}

		public override void OnKeyDown(Keys k) {
			// Up and Down stop at the ends instead of wrapping, and Enter on an empty list does
			// nothing.
			if (k == Keys.Up && selectedIndex > 0)
				selectedIndex--;
			else if (k == Keys.Down && selectedIndex < items.Count - 1)
				selectedIndex++;
			else if (k == Keys.Enter && items.Count > 0 && onActivate != null)
				onActivate();
		}

		public override void Draw(SpriteBatch pSpriteBatch, GameTime gameTime) {
			WidgetsLayer.DrawBox(pSpriteBatch, rectangle, Color.White, isFocused() ? Color.RoyalBlue : Color.Gray);
			// Rows past the height are skipped: a 60-pixel box shows 2 rows, since a third would
			// need 78.
			for (int i = 0; i < items.Count && (i + 1) * RowHeight <= rectangle.Height; i++) {
				Rectangle row = new Rectangle(rectangle.X + 1, rectangle.Y + i * RowHeight + 1, rectangle.Width - 2, RowHeight - 2);
				if (i == selectedIndex)
					pSpriteBatch.Draw(monoSoltaRex.SelectedItemTex, row, Color.White);
				pSpriteBatch.DrawString(monoSoltaRex.FontInput, items[i], new Vector2(row.X + 6, row.Y + 2), Color.Black);
			}
		}
	}
}
