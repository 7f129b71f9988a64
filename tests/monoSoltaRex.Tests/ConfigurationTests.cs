/*
 * Drives the configuration screen through each validation error in turn, fixing one field before
 * each save. It then saves and reads the settings file back to check the stored server, ports and
 * proxy flag.
 */
using Xunit;
using monoSoltaRex.Screens;
using Strings = global::monoSoltaRex.Resources.Strings;

namespace monoSoltaRex.Tests {
	public class ConfigurationTests {
		[Fact]
		public void TheScreenChecksSavesAndTheNextStartReadsTheSettings() {
			monoSoltaRex game = TestGame.Instance;
			game.setProgramMode(ProgramModeType.config);
			Global.ReadConfigFromFile();
			ConfigurationScreen screen = new ConfigurationScreen(game, FormScreen.BaseDesignType.WhiteBase);
			screen.enterScreen();
			screen.port.text = "8080";
			screen.save();
			Assert.Equal(Strings.err_Server_name, screen.errorMessage);
			screen.server.text = "manager.example";
			screen.port.text = "0";
			screen.save();
			Assert.Equal(Strings.err_Port_value, screen.errorMessage);
			screen.port.text = "8080";
			// Space on the proxy widget turns the proxy on, so the next save asks for a proxy
			// name.
			screen.webProxy.OnKeyDown(Microsoft.Xna.Framework.Input.Keys.Space);
			screen.save();
			Assert.Equal(Strings.err_Proxy_name, screen.errorMessage);
			screen.proxyName.text = "proxy.example";
			screen.proxyPort.text = "x";
			screen.save();
			Assert.Equal(Strings.err_Proxy_port, screen.errorMessage);
			screen.proxyPort.text = "3128";
			screen.save();
			screen.leaveScreen();

			// Overwritten first, so the assertion can only pass if ReadConfigFromFile loads the
			// saved value.
			Global.managerServer = "unsaved";
			Global.ReadConfigFromFile();
			Assert.Equal("manager.example", Global.managerServer);
			Assert.Equal(8080, Global.managerPort);
			Assert.True(Global.useWebProxy);
			Assert.Equal(3128, Global.proxyPort);
			Assert.True(Global.CheckConfig());
		}
	}
}
