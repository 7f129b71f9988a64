/*
 * Runs the client's manager screens against a local HTTP server answering from JSON written for
 * each test. One test logs in with a wrong and then the right password, picks an unsupported
 * desktop and then one that boots, and reaches the viewer with its restrictions. The other checks
 * the messages for a terminal with no desktops and for a server that has stopped.
 */
using System;
using System.IO;
using monoSoltaRex.Screens;
using Xunit;
using Strings = global::monoSoltaRex.Resources.Strings;
using State = monoSoltaRex.monoSoltaRex.ScreenState;

namespace monoSoltaRex.Tests {
	public class ManagerTests {
		/// <summary>
		/// Incremented for each server, so every listener gets a port of its own.
		/// </summary>
		static int port = 8470;

		/// <summary>
		/// A manager stand-in serving data, named by the command line's -flexManager/-flexManagerPort.
		/// </summary>
		static System.Net.HttpListener manager(string data) {
			string file = Path.Combine(TestGame.Folder, "manager" + port + ".json");
			// Turns the single-quoted JSON in the tests into the double-quoted form the parser
			// needs.
			File.WriteAllText(file, data.Replace('\'', '"'));
			Global.paramManagerServer = "127.0.0.1";
			Global.paramManagerPort = port;
			Global.useWebProxy = false;
			return ManagerStandIn.Manager.Start(port++, file);
		}

		[Fact]
		public void ALoggedInUserPicksADesktopThatBootsAndSeesIt() {
			// Desktop 7 boots for one second after its first request and points at the guest;
			// desktop 8 uses rdp and has no boot time.
			var listener = manager("{'authMode': 'active_directory', 'users': {'alice': 'pw'}, 'desktops': ["
				+ "{'id': '7', 'name': 'Office', 'protocol': 'spice', 'users': ['alice'], 'bootSeconds': 1, 'host': '127.0.0.1', 'port': '"
				+ TestGame.Guest + "', 'password': 'secret', 'restrictions': {'disableUSB': true}},"
				+ "{'id': '8', 'name': 'Old', 'protocol': 'rdp', 'users': ['alice'], 'bootSeconds': 0, 'restrictions': {}}]}");
			TestGame.Disconnect();
			TestGame.Instance.setProgramMode(ProgramModeType.soltaRex);
			TestGame.Instance.goToScreenState(State.connectingManager);
			TestGame.UpdateUntil(() => TestGame.State == State.userAuthentication);
			UserAuthenticationScreen login = TestGame.Field<UserAuthenticationScreen>("userAuthenticationScreen");
			login.user.text = "alice";
			login.password.text = "wrong";
			login.login();
			// A password that does not match makes the server answer 401, which the login screen
			// reports with this message.
			TestGame.UpdateUntil(() => login.errorMessage == Strings.err_requesting_desktop_list_unauth);
			login.password.text = "pw";
			login.login();
			TestGame.UpdateUntil(() => TestGame.State == State.desktopSelection);
			Assert.Equal("alice", TestGame.Instance.UserName);

			DesktopSelectionScreen selection = TestGame.Field<DesktopSelectionScreen>("desktopSelectionScreen");
			Assert.Equal(2, selection.list.items.Count);
			// The second entry is the rdp desktop, and its protocol is named in the error.
			selection.choose(1);
			TestGame.UpdateUntil(() => selection.errorMessage != "");
			Assert.StartsWith(String.Format(Strings.err_unknown_desktop_protocol, 2, "rdp"), selection.errorMessage);
			selection.choose(0);
			// A request within bootSeconds of the first gets booting true, so this message shows
			// before a later request returns the SPICE address.
			TestGame.UpdateUntil(() => selection.message == Strings.msg_desktop_is_booting);
			TestGame.UpdateUntil(() => TestGame.State == State.main);
			Assert.True(TestGame.Field<ViewerScreen>("viewerScreen").restrictions.disableUSB);
			TestGame.Disconnect();
			listener.Stop();
		}

		[Fact]
		public void ATerminalWithoutDesktopsOrManagerIsTold() {
			var listener = manager("{'authMode': 'none', 'users': {}, 'desktops': []}");
			TestGame.Instance.setProgramMode(ProgramModeType.soltaRex);
			TestGame.Instance.goToScreenState(State.connectingManager);
			ConnectingManagerScreen screen = TestGame.Field<ConnectingManagerScreen>("connectingManagerScreen");
			TestGame.UpdateUntil(() => screen.errorMessage != "");
			// With authMode none and no desktops, the server still answers SelectDesktop with an
			// empty list, and the screen turns that into this message.
			Assert.Equal(Strings.err_Zero_desktops_terminal + "\n" + Strings.msg_contact_admin, screen.errorMessage);
			listener.Stop();
			// After Stop nothing listens on the port, so entering the screen again gives a
			// connection error.
			TestGame.Instance.goToScreenState(State.connectingManager);
			TestGame.UpdateUntil(() => screen.errorMessage != "");
			Assert.StartsWith(Strings.Error_connecting_server, screen.errorMessage);
			TestGame.Instance.goToScreenState(State.configuration);
		}
	}
}
