/*
 * Holds two widget layers: the menu panel, which build lays out from the current restrictions,
 * local printers and USB devices, and a two-button OK/X confirmation layer. A power button only
 * records its event in pendingPowerEvent. While that has a value, keys and mouse go to the
 * confirmation layer and Draw shows the dialog. confirm sends the event and returns to the main
 * state. ViewerScreen calls Update, KeyPressed and Draw while the menu is open. Update also picks
 * up USB error text and rebuilds the panel when the USB device list changes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using monoSoltaRex.gui;
using Strings = global::monoSoltaRex.Resources.Strings;

namespace monoSoltaRex.Screens {
	/// <summary>
	/// The menu over the remote display (ScreenState.menuOnMain): full screen, power buttons
	/// confirmed first, local printers and USB devices to share, and leaving the connection.
	/// What the restrictions disable is not offered.
	/// </summary>
	public class ViewerMenu {
		const int PanelWidth = 420;
		private monoSoltaRex game;
		private ViewerScreen viewer;
		internal WidgetsLayer layer = new WidgetsLayer();
		/// <summary>
		/// Index 0 is OK and index 1 is X; ask and Draw rely on that order.
		/// </summary>
		internal WidgetsLayer confirmLayer = new WidgetsLayer();
		// The power event waiting for confirmation, and the text that asks for it.
		internal short? pendingPowerEvent;
		private string confirmText;
		internal string usbError;

		public ViewerMenu(monoSoltaRex game, ViewerScreen viewer) {
			this.game = game;
			this.viewer = viewer;
			confirmLayer.Add(new Button(confirmLayer, "OK", confirm) { rectangle = new Rectangle(0, 0, 120, 36) });
			confirmLayer.Add(new Button(confirmLayer, "X", cancel) { rectangle = new Rectangle(0, 0, 120, 36) });
		}

		internal void open() {
			// Opening drops any unconfirmed power event left from the last time.
			pendingPowerEvent = null;
			usbError = null;
			build();
			layer.Reset();
		}

		/// <summary>
		/// Lays the entries out anew from the printers and USB devices there are now.
		/// </summary>
		internal void build() {
			// The focus is remembered by its index because every widget is recreated below; it is
			// -1 when no widget of the layer is focused.
			int focused = layer.widgets.IndexOf(layer.FocusedWidget);
			layer.Clear();
			int y = 20;
			// Each entry spans the panel less 20 pixels on each side and sits 8 pixels below the
			// previous one; e.g. a 34-high button placed at y 20 moves y to 62.
			Action<Widget, int> add = (w, h) => { w.rectangle = new Rectangle(20, y, PanelWidth - 40, h); layer.Add(w); y += h + 8; };
			add(new Button(layer, Strings.Full_screen, () => viewer.setFullScreen(!viewer.IsFullScreen)), 34);
			if (!viewer.restrictions.disablePowerEvents) {
				add(new Button(layer, Strings.btn_Reset, () => ask(SpiceGlue.SPICE_POWER_EVENT_RESET, Strings.msg_confirm_reset)), 34);
				add(new Button(layer, Strings.btn_Shutdown, () => ask(SpiceGlue.SPICE_POWER_EVENT_SHUTDOWN, Strings.msg_confirm_shutdown)), 34);
				add(new Button(layer, Strings.btn_Unplug_power, () => ask(SpiceGlue.SPICE_POWER_EVENT_POWERDOWN, Strings.msg_confirm_powerdown)), 34);
			}
			add(new Label(layer, Strings.print_screen, Color.White, monoSoltaRex.FontButtonSmall), 24);
			// Takes a fresh printer list, which getNextLocalPrinter then walks until it returns an
			// empty name.
			SpiceGlue.SpiceGlibGlueGetLocalPrinterList();
			int printers = 0;
			for (;;) {
				string name;
				int isShared;
				SpiceGlue.getNextLocalPrinter(out name, out isShared);
				if (name.Length == 0)
					break;
				printers++;
				CheckBox c = new CheckBox(layer, name) { isChecked = isShared != 0, color = Color.White };
				// The handler reads the checkbox's own text and state at the moment it fires.
				c.onChanged = () => setPrinterShared(c.text, c.isChecked);
				add(c, 26);
			}
			if (printers == 0)
				add(new Label(layer, Strings.msg_No_printer, Color.LightGray, monoSoltaRex.FontHelpText), 58);
			if (!viewer.restrictions.disableUSB) {
				add(new Label(layer, "USB", Color.White, monoSoltaRex.FontButtonSmall), 24);
				SpiceGlue.GetUsbDeviceList();
				int devices = 0;
				for (;;) {
					SpiceGlue.UsbDeviceInfo dev;
					SpiceGlue.GetNextUsbDevice(out dev);
					// A zero handle marks the end of the device list.
					if (dev.devHandler == IntPtr.Zero)
						break;
					devices++;
					// A device with an operation pending shows " ..." and is disabled, so it
					// cannot be toggled again until a rebuild shows it done.
					CheckBox c = new CheckBox(layer, dev.name + " [" + dev.id + "]" + (dev.isOpPending ? " ..." : "")) { isChecked = dev.isShared, isEnabled = dev.isEnabled && !dev.isOpPending, color = Color.White };
					// After a share or unshare the panel is rebuilt so the entries show the device
					// list as it now is.
					c.onChanged = () => { if (c.isChecked) SpiceGlue.ShareUsbDevice(dev.devHandler); else SpiceGlue.UnshareUsbDevice(dev.devHandler); build(); };
					add(c, 26);
				}
				if (devices == 0)
					add(new Label(layer, Strings.msg_No_USB_Device, Color.LightGray, monoSoltaRex.FontHelpText), 58);
			}
			add(new Button(layer, "X", () => game.goToScreenState(monoSoltaRex.ScreenState.exiting)), 34);
			// The old index is restored only if it still falls on a selectable widget, since
			// entries shift when printers or devices come or go.
			if (focused >= 0 && focused < layer.widgets.Count && layer.widgets[focused].IsSelectable)
				layer.FocusedWidget = layer.widgets[focused];
		}

		/// <summary>
		/// Shares or unshares a printer and keeps the choice in the saved settings.
		/// </summary>
		internal void setPrinterShared(string printer, bool shared) {
			int r = shared ? SpiceGlue.sharePrinter(printer) : SpiceGlue.unsharePrinter(printer);
			// Removing before adding keeps a repeated share from saving the name twice, and drops
			// it from the settings on unshare or failure.
			Global.sharedPrintersInConfigFile.Remove(printer);
			if (shared && r == 0)
				Global.sharedPrintersInConfigFile.Add(printer);
			// On failure the panel is rebuilt so the checkbox goes back to what the printer list
			// reports.
			if (r != 0)
				build();
		}

		private void ask(short powerEvent, string text) {
			pendingPowerEvent = powerEvent;
			confirmText = text;
			// Focus starts on X, the cancelling button, rather than on OK.
			confirmLayer.FocusedWidget = confirmLayer.widgets[1];
			confirmLayer.Reset();
		}

		internal void confirm() {
			if (pendingPowerEvent.HasValue)
				SpiceGlue.SendPowerEvent(pendingPowerEvent.Value);
			pendingPowerEvent = null;
			// Confirming returns to the desktop even when no event was pending.
			game.goToScreenState(monoSoltaRex.ScreenState.main);
		}

		internal void cancel() {
			pendingPowerEvent = null;
			// Returns to the menu panel rather than to the desktop.
			layer.Reset();
		}

		/// <summary>
		/// Escape cancels the confirmation, or else returns to the desktop.
		/// </summary>
		public void KeyPressed(Keys k) {
			// Escape never reaches a layer: it cancels a pending confirmation first, and leaves
			// the menu only when none is pending.
			if (k == Keys.Escape && pendingPowerEvent.HasValue)
				cancel();
			else if (k == Keys.Escape)
				game.goToScreenState(monoSoltaRex.ScreenState.main);
			else
				(pendingPowerEvent.HasValue ? confirmLayer : layer).KeyPressed(k);
		}

		public void Update(GameTime gameTime) {
			// Mouse input is read only while the window is active, and goes to whichever layer is
			// showing.
			if (game.IsActive)
				(pendingPowerEvent.HasValue ? confirmLayer : layer).Update(Mouse.GetState());
			if (!viewer.restrictions.disableUSB && SpiceGlue.IsUsbErrMsgChanged())
				SpiceGlue.GetUsbErrMsg(out usbError);
			// A reported change in the USB device list rebuilds the panel, which refreshes shared
			// states and pending marks.
			if (!viewer.restrictions.disableUSB && SpiceGlue.IsUsbDeviceListChanged())
				build();
		}

		public void Draw(SpriteBatch spriteBatch, GameTime gameTime) {
			Rectangle screen = game.GraphicsDevice.Viewport.Bounds;
			spriteBatch.Draw(monoSoltaRex.BlackTex, screen, Color.White * 0.4f);
			// A dimmed full-screen overlay, then the 420-pixel panel down the left edge.
			spriteBatch.Draw(monoSoltaRex.WhiteTex, new Rectangle(0, 0, PanelWidth, screen.Height), new Color(0, 50, 100) * 0.9f);
			layer.Draw(spriteBatch, gameTime);
			// The help text sits 70 pixels above the bottom, and any USB error 40 pixels above
			// that.
			float y = screen.Height - 70;
			if (usbError != null)
				WidgetsLayer.drawWrapped(spriteBatch, monoSoltaRex.FontHelpText, usbError, new Vector2(20, y - 40), PanelWidth - 40, Color.Orange);
			WidgetsLayer.drawWrapped(spriteBatch, monoSoltaRex.FontHelpText, Strings.uihelp_return_to_desktop, new Vector2(20, y), PanelWidth - 40, Color.LightGray);
			if (pendingPowerEvent.HasValue) {
				Rectangle box = new Rectangle(screen.Width / 2 - 250, screen.Height / 2 - 110, 500, 220);
				WidgetsLayer.DrawBox(spriteBatch, box, Color.White, Color.RoyalBlue);
				spriteBatch.DrawString(monoSoltaRex.FontButton, Strings.msg_please_confirm, new Vector2(box.X + 20, box.Y + 15), Color.Black);
				WidgetsLayer.drawWrapped(spriteBatch, monoSoltaRex.FontHelpText, confirmText, new Vector2(box.X + 20, box.Y + 60), box.Width - 40, Color.Black);
				// The confirmation buttons are placed here each frame because the box is centred
				// on the current viewport; the constructor only gives them a size.
				confirmLayer.widgets[0].rectangle = new Rectangle(box.X + 100, box.Bottom - 56, 120, 36);
				confirmLayer.widgets[1].rectangle = new Rectangle(box.Right - 220, box.Bottom - 56, 120, 36);
				confirmLayer.Draw(spriteBatch, gameTime);
			}
		}
	}
}
