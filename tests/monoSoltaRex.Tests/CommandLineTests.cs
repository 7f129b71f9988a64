/*
 * Checks Program.ParseArguments through the options it returns and the text it prints to a
 * StringWriter. Help exits with code 0, and host and port select SPICE client mode. Manager
 * options select soltaRex mode even with -configure. Each listed error ends with the exit line and
 * code 1, while ignored or invalid values leave exitCode null.
 */
using System.IO;
using Xunit;
using Strings = global::monoSoltaRex.Resources.Strings;

namespace monoSoltaRex.Tests {
	public class CommandLineTests {
		/// <summary>
		/// Printed output goes to the writer passed in, so the tests can compare it with the
		/// resource strings.
		/// </summary>
		static Program.Options parse(out string output, params string[] args) {
			StringWriter w = new StringWriter();
			Program.Options o = Program.ParseArguments(args, w);
			output = w.ToString();
			return o;
		}

		[Fact]
		public void HelpPrintsTheUsageAndExits() {
			string text;
			Program.Options o = parse(out text, "-help");
			Assert.Equal(0, o.exitCode);
			foreach (string s in new[] { Strings.help_header1, Strings.help_header4, Strings.help_header7, Strings.param_host, Strings.param_verbose })
				Assert.Contains(s, text);
		}

		[Fact]
		public void TheOptionsChooseTheMode() {
			string text;
			// Values are read both as -name=value and as a following argument, as -port 5930
			// shows.
			Program.Options o = parse(out text, "-host=10.0.0.9", "-port", "5930", "-password=secret", "-title=Desk", "-disable_USB");
			Assert.Equal(ProgramModeType.spiceClient, o.mode);
			Assert.Equal(new[] { "10.0.0.9", "5930", "secret", "Desk" }, new[] { o.host, o.port, o.password, o.title });
			Assert.True(o.security.disableUSB);
			Assert.Equal(ProgramModeType.config, parse(out text, "-configure", "-fullscreen").mode);
			Assert.Equal(ProgramModeType.soltaRex, parse(out text, "-flexManager=m", "-flexUser=u", "-maxIdleSeconds=20").mode);
			o = parse(out text, "-configure", "-flexManager=m");
			Assert.Equal(ProgramModeType.soltaRex, o.mode);
			Assert.Contains(Strings.help_configure_incompatible, text);
			Assert.Null(o.exitCode);
		}

		[Theory]
		[InlineData("help_invalid_port", "-host=h", "-port=70000")]
		[InlineData("help_spice_server_unspecified", "-port=5930")]
		[InlineData("help_spice_port_unspecified", "-host=h")]
		[InlineData("help_incompatible_params", "-host=h", "-port=1", "-flexUser=u")]
		[InlineData("help_Try_help", "-nonsense")]
		public void ErrorsPrintTheirMessageAndStop(string message, params string[] args) {
			string text;
			Program.Options o = parse(out text, args);
			Assert.Equal(1, o.exitCode);
			// Each case names a resource key, and its text is looked up here, so the cases do not
			// depend on the wording.
			Assert.Contains(Strings.ResourceManager.GetString(message), text);
			Assert.EndsWith(Strings.help_Program_will_exit + System.Environment.NewLine, text);
		}

		[Fact]
		public void IgnoredAndInvalidValuesLetTheProgramGoOn() {
			string text;
			// -ignore_unknown_param lets -nonsense pass, and the unparseable -maxIdleSeconds only
			// leaves maxIdleSeconds null while printing a single line.
			Program.Options o = parse(out text, "-ignore_unknown_param", "-nonsense", "-maxIdleSeconds=soon", "-ShowIdleMessageFadedSeconds=5");
			Assert.Null(o.exitCode);
			Assert.Null(o.maxIdleSeconds);
			Assert.Equal(5, o.idleFadedSeconds);
			Assert.Equal(Strings.help_invalid_maxIdle + System.Environment.NewLine, text);
		}
	}
}
