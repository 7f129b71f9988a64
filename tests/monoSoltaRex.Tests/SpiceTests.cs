/*
 * Tests the SPICE viewer against the test guest. The display arrives with a positive size, and a
 * key sent from the client shows up in the guest's trace. A wrong password ends in a connection
 * error. A separately started program exits with code 0 after its idle limit and leaves its
 * settings file, and keys map to the expected scancodes.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Xna.Framework.Input;
using monoSoltaRex.Screens;
using monoSoltaRex.Viewer;
using Xunit;
using Strings = global::monoSoltaRex.Resources.Strings;

namespace monoSoltaRex.Tests {
	public class SpiceTests {
		[Fact]
		public void TheViewerShowsTheGuestAndSendsItKeys() {
			TestGame.ConnectToGuest();
			int w = 0, h = 0;
			// Polls until the display call returns 2, resetting the width and height before each
			// try so stale sizes can't pass.
			TestGame.UpdateUntil(() => { w = h = 0; return SpiceGlue.SpiceGlibGlueUpdateDisplayData(new int[0], ref w, ref h) == 2; });
			Assert.True(w > 0 && h > 0);
			// Keys sent before the inputs channel has opened are dropped: they are sent until one arrives.
			TestGame.UpdateUntil(() => {
				SpiceGlue.SpiceKeyEvent(1, WindowsVirtualKey.Q.ToScancode());
				SpiceGlue.SpiceKeyEvent(0, WindowsVirtualKey.Q.ToScancode());
				// Waits until the trace records the release of Q.
				return File.ReadAllText(TestGame.GuestTrace).Contains("key qcode q, down 0");
			});
			TestGame.Disconnect();
		}

		[Fact]
		public void AWrongPasswordShowsAnError() {
			TestGame.Instance.configureGuestConnection(new SpiceConnectionParameters("127.0.0.1", TestGame.Guest.ToString(), "wrong", null));
			TestGame.Instance.goToScreenState(monoSoltaRex.ScreenState.connectingGuest);
			ConnectingGuestScreen screen = TestGame.Field<ConnectingGuestScreen>("connectingGuestScreen");
			TestGame.UpdateUntil(() => screen.errorMessage != "");
			Assert.Equal(Strings.Error_connecting_server, screen.errorMessage);
			TestGame.Disconnect();
		}

		[Fact]
		public void AnIdleSessionClosesTheProgramWithItsSettingsSavedAndExitCodeZero() {
			string config = Path.Combine(TestGame.Folder, "idle");
			ProcessStartInfo start = new ProcessStartInfo(Path.Combine(System.AppContext.BaseDirectory, "monoSoltaRex"), "-host=127.0.0.1 -port="
				+ TestGame.Guest + " -password=secret -maxIdleSeconds=4 -ShowIdleMessageFadedSeconds=1 -ShowIdleMessageFullySeconds=1");
			// Gives the program a settings folder of its own, where settings.ini must exist after
			// the idle exit.
			start.Environment["XDG_CONFIG_HOME"] = config;
			using (Process program = Process.Start(start)) {
				// The run is bounded by a 60-second wait, against an idle limit of 4 seconds plus
				// one faded and one full notice second.
				Assert.True(program.WaitForExit(60000));
				Assert.Equal(0, program.ExitCode);
			}
			Assert.True(File.Exists(Path.Combine(config, "monoSoltaRex", "settings.ini")));
		}

		[Theory]
		[InlineData(Keys.A, 0x1E)]
		[InlineData(Keys.Z, 0x2C)]
		[InlineData(Keys.D1, 0x02)]
		[InlineData(Keys.D0, 0x0B)]
		[InlineData(Keys.NumPad0, 0x52)]
		[InlineData(Keys.F10, 0x44)]
		[InlineData(Keys.F11, 0x57)]
		[InlineData(Keys.RightControl, 0x11D)]
		[InlineData(Keys.Delete, 0x153)]
		[InlineData(Keys.OemQuotes, 0x28)]
		[InlineData(Keys.Pause, 0)]
		public void KeysBecomeXtScancodes(Keys key, int scancode) {
			Assert.Equal(scancode, ((WindowsVirtualKey)key).ToScancode());
		}
	}
}
