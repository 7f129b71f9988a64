/*
 * Tests the viewer menu and inactivity timing. A power button sends its event only after
 * confirmation. Per-desktop restrictions combine with the global ones and remove menu entries.
 * Printer sharing is saved and read back, and the inactivity check moves from active through faded
 * and full notice to expiry.
 */
using System;
using System.Linq;
using monoSoltaRex.gui;
using monoSoltaRex.Screens;
using monoSoltaRex.Viewer;
using Xunit;
using Strings = global::monoSoltaRex.Resources.Strings;
using State = monoSoltaRex.monoSoltaRex.ScreenState;

namespace monoSoltaRex.Tests {
	public class MenuTests {
		static Widget entry(ViewerMenu menu, string text) {
			// Finds a widget by its shown text among buttons, labels and check boxes, or returns
			// null when none matches.
			return menu.layer.widgets.FirstOrDefault(w => (w as Button)?.text == text || (w as Label)?.text == text || (w as CheckBox)?.text == text);
		}

		[Fact]
		public void APowerButtonSendsOnlyWhenConfirmed() {
			TestGame.ConnectToGuest();
			TestGame.Instance.goToScreenState(State.menuOnMain);
			ViewerMenu menu = TestGame.Field<ViewerScreen>("viewerScreen").menu;
			((Button)entry(menu, Strings.btn_Shutdown)).OnClick(default);
			Assert.Equal(SpiceGlue.SPICE_POWER_EVENT_SHUTDOWN, menu.pendingPowerEvent);
			// Cancelling leaves the connection up, so isConnected still returns 1.
			menu.cancel();
			TestGame.UpdateUntil(() => TestGame.State == State.menuOnMain);
			Assert.Equal(1, SpiceGlue.SpiceGlibGlue_isConnected());
			((Button)entry(menu, Strings.btn_Shutdown)).OnClick(default);
			menu.confirm();
			TestGame.UpdateUntil(() => SpiceGlue.SpiceGlibGlue_isConnected() == -1);
			TestGame.UpdateUntil(() => TestGame.Field<ViewerScreen>("viewerScreen").endMessage == Strings.err_Connection_closed);
			TestGame.Disconnect();
		}

		[Fact]
		public void RestrictionsAreMergedAndHideTheirEntries() {
			Global.securityConfig = new DesktopSecurityConfiguration { disableUSB = true };
			TestGame.Instance.configureSecurityGuestConnection(new DesktopSecurityConfiguration { disablePowerEvents = true });
			ViewerScreen viewer = TestGame.Field<ViewerScreen>("viewerScreen");
			// The merged restrictions hold both flags, while Global.securityConfig keeps only its
			// own, so merging does not write back into the global settings.
			Assert.True(viewer.restrictions.disableUSB && viewer.restrictions.disablePowerEvents);
			Assert.False(Global.securityConfig.disablePowerEvents);
			viewer.menu.build();
			Assert.Null(entry(viewer.menu, Strings.btn_Reset));
			Assert.Null(entry(viewer.menu, Strings.msg_No_USB_Device));
			Assert.NotNull(entry(viewer.menu, Strings.Full_screen));
			TestGame.Instance.configureSecurityGuestConnection(new DesktopSecurityConfiguration());
			Global.securityConfig = new DesktopSecurityConfiguration();
		}

		[Fact]
		public void ASharedPrinterIsSavedAndListedAsShared() {
			// .ci/run adds the CUPS printer TestPrinter.
			ViewerMenu menu = TestGame.Field<ViewerScreen>("viewerScreen").menu;
			Global.sharedPrintersInConfigFile.Clear();
			// The unknown printer is not kept: only TestPrinter comes back after the save and
			// reload.
			menu.setPrinterShared("NoSuchPrinter", true);
			menu.setPrinterShared("TestPrinter", true);
			Global.SaveConfigToFile();
			Global.ReadConfigFromFile();
			Assert.Equal(new[] { "TestPrinter" }, Global.sharedPrintersInConfigFile);
			menu.build();
			Assert.True(((CheckBox)entry(menu, "TestPrinter")).isChecked);
			menu.setPrinterShared("TestPrinter", false);
			Assert.Empty(Global.sharedPrintersInConfigFile);
		}

		[Fact]
		public void InactivityShowsTheNoticeThenCloses() {
			float opacity;
			DateTime now = DateTime.UtcNow;
			InactivityController.receiveEvent();
			// With a null limit the session stays active however long it has been idle.
			Assert.Equal(InactivityController.Phase.Active, InactivityController.check(now.AddHours(5), null, 5, 5, out opacity));
			Assert.Equal(InactivityController.Phase.Active, InactivityController.check(now.AddSeconds(9), 20, 5, 5, out opacity));
			// With a 20-second limit, 5 faded and 5 full seconds, the faded notice runs from 10 to
			// 15 and the full one from 15 to 20; 12.5 is halfway through the faded phase, so
			// opacity is near 0.5.
			Assert.Equal(InactivityController.Phase.NoticeFaded, InactivityController.check(now.AddSeconds(12.5), 20, 5, 5, out opacity));
			Assert.InRange(opacity, 0.45f, 0.55f);
			Assert.Equal(InactivityController.Phase.NoticeFully, InactivityController.check(now.AddSeconds(17), 20, 5, 5, out opacity));
			Assert.Equal(1f, opacity);
			Assert.Equal(InactivityController.Phase.Expired, InactivityController.check(now.AddSeconds(21), 20, 5, 5, out opacity));
			// A key event sent to the guest counts as activity and restarts the idle time.
			SpiceGlue.SpiceKeyEvent(0, 0x1E);
			Assert.Equal(InactivityController.Phase.Active, InactivityController.check(DateTime.UtcNow.AddSeconds(9), 20, 5, 5, out opacity));
		}
	}
}
