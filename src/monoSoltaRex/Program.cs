/*
 * Turns the command line into an Options object and, when nothing stops it, copies the values into
 * Global and into a new game before running it. ParseArguments never exits by itself: help and
 * errors set exitCode, and Main then ends with that code without creating the game. The mode
 * follows from which option groups appear: -host, -port and -password select the direct SPICE
 * client, the manager options keep the default manager mode, and -configure with no conflicting
 * option selects the configuration mode. Main calls ApplyToGlobal before the game is created, so
 * screens that read Global see this run's values.
 */
using System;
using System.Collections.Generic;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Mono.Options;
using Strings = global::monoSoltaRex.Resources.Strings;

namespace monoSoltaRex {
	/// <summary>
	/// Entry point: reads the command line, then starts the client in the mode it asks for.
	/// </summary>
	public static class Program {
		/// <summary>
		/// The one logger that every screen and Global write to through Program.log.
		/// </summary>
		public static ILog log = LogManager.GetLogger(typeof(Program));

		/// <summary>
		/// What the command line asked for. exitCode is set when the program must stop without
		/// starting the client (help shown or an error).
		/// </summary>
		public class Options {
			/// <summary>
			/// Stays the manager mode unless -configure or the SPICE options change it.
			/// </summary>
			public ProgramModeType mode = ProgramModeType.soltaRex;
			/// <summary>
			/// A string stays null when its option is absent; the null tests in ParseArguments
			/// decide which groups were given.
			/// </summary>
			public string host, port, password, websocketPort, flexUser, flexPassword, virtApp, title;
			public string flexManager;
			public int flexManagerPort;
			public bool flexWebSocket, fullscreen, showFps, verbose;
			public int? maxIdleSeconds, idleFadedSeconds, idleFullySeconds;
			public DesktopSecurityConfiguration security = new DesktopSecurityConfiguration();
			/// <summary>
			/// Null lets Main go on; 0 after help, 1 after an error.
			/// </summary>
			public int? exitCode;
		}

		[STAThread]
		static void Main(string[] args) {
			Options o = ParseArguments(args, Console.Out);
			if (o.exitCode.HasValue) {
				Environment.ExitCode = o.exitCode.Value;
				return;
			}
			ApplyToGlobal(o);
			using (var game = new monoSoltaRex()) {
				StartGame(game, o);
				game.Run();
			}
		}

		/// <summary>
		/// Console logging; debug level with -verbose, which also turns on the glue's logging.
		/// </summary>
		public static void ConfigureLogging(bool verbose) {
			Hierarchy h = (Hierarchy)LogManager.GetRepository(typeof(Program).Assembly);
			// A second call only changes the level and adds no second console appender, which
			// would print every line twice.
			if (!h.Configured) {
				var layout = new PatternLayout("%date{HH:mm:ss} %-5level %message%newline");
				layout.ActivateOptions();
				var appender = new ConsoleAppender { Layout = layout };
				appender.ActivateOptions();
				h.Root.AddAppender(appender);
				h.Configured = true;
			}
			h.Root.Level = verbose ? Level.Debug : Level.Info;
			// The glue's logging is only ever turned on here, never off.
			if (verbose)
				SpiceGlue.SpiceGlibGlue_InitializeLogging(1);
		}

		/// <summary>
		/// Parses the -name and -name=value options. Messages go to output.
		/// </summary>
		public static Options ParseArguments(string[] args, System.IO.TextWriter output) {
			Options o = new Options();
			bool help = false, configure = false, ignoreUnknown = false, portInvalid = false;
			// Names ending in '=' take a value; the others are switches. Handlers only record what
			// they see; the checks come after Parse so that -help wins over every error. An
			// invalid seconds value prints its message but does not stop the program; the option
			// then counts as absent.
			var set = new OptionSet {
				{ "configure", v => configure = true },
				{ "host=", v => o.host = v },
				{ "port=", v => { o.port = v; portInvalid = !validPort(v); } },
				{ "password=", v => o.password = v },
				{ "websocketPort=", v => { o.websocketPort = v; portInvalid |= !validPort(v); } },
				{ "flexManager=", v => o.flexManager = v },
				{ "flexManagerPort=", v => { if (v == "0") o.flexManagerPort = 0; else if (validPort(v)) o.flexManagerPort = int.Parse(v); else portInvalid = true; } },
				{ "flexUser=", v => o.flexUser = v },
				{ "flexPassword=", v => o.flexPassword = v },
				{ "flexWebSocket", v => o.flexWebSocket = true },
				{ "virt_app=", v => o.virtApp = v },
				{ "fullscreen", v => o.fullscreen = true },
				{ "show_fps", v => o.showFps = true },
				{ "title=", v => o.title = v },
				{ "maxIdleSeconds=", v => o.maxIdleSeconds = parseSeconds(v, Strings.help_invalid_maxIdle, output) },
				{ "ShowIdleMessageFadedSeconds=", v => o.idleFadedSeconds = parseSeconds(v, Strings.help_invalid_idleFaded, output) },
				{ "ShowIdleMessageFullySeconds=", v => o.idleFullySeconds = parseSeconds(v, Strings.help_invalid_idleFully, output) },
				{ "disable_USB", v => o.security.disableUSB = true },
				{ "disable_PowerEvents", v => o.security.disablePowerEvents = true },
				{ "disable_ClipboardToGuest", v => o.security.disableClipboardToGuest = true },
				{ "disable_FMP", v => o.security.disableFMP = true },
				{ "ignore_unknown_param", v => ignoreUnknown = true },
				{ "verbose", v => o.verbose = true },
				{ "help", v => help = true },
			};
			List<string> unknown;
			try {
				// Parse returns every argument it could not match, whether or not it looks like an
				// option.
				unknown = set.Parse(args);
			}
			catch (OptionException e) {
				// An option that needs a value was given none.
				unknown = new List<string> { "-" + e.OptionName };
			}
			// Done before any return, so every path runs with the requested log level.
			ConfigureLogging(o.verbose);
			if (help) {
				printHelp(output);
				o.exitCode = 0;
				return o;
			}
			// With -ignore_unknown_param the leftover arguments are dropped silently.
			if (!ignoreUnknown && unknown.Count > 0) {
				foreach (string u in unknown)
					output.WriteLine(Strings.help_unrecognized, u);
				output.WriteLine(Strings.help_Try_help);
				return stop(o, output);
			}
			if (portInvalid) {
				output.WriteLine(Strings.help_invalid_port);
				return stop(o, output);
			}
			bool spice = o.host != null || o.port != null || o.password != null;
			// -flexManagerPort=0 alone does not count as a manager option, since 0 is also the
			// value when it is absent.
			bool manager = o.flexManager != null || o.flexManagerPort != 0 || o.flexUser != null || o.flexPassword != null
				|| o.virtApp != null || o.flexWebSocket;
			// With a conflicting option, -configure is reported and parsing goes on as if it were
			// absent: "-configure -host=h -port=5900" prints the message and still selects the
			// SPICE client.
			if (configure) {
				// Only -title, -fullscreen and -show_fps go with -configure; otherwise it is ignored.
				if (spice || manager || o.websocketPort != null || o.maxIdleSeconds.HasValue || o.idleFadedSeconds.HasValue
					|| o.idleFullySeconds.HasValue || o.security.hasRestrictions())
					output.WriteLine(Strings.help_configure_incompatible);
				else {
					o.mode = ProgramModeType.config;
					return o;
				}
			}
			// Mixing the groups, as in "-host=h -flexUser=u", ends with exit code 1.
			if (spice && manager) {
				output.WriteLine(Strings.help_incompatible_params);
				return stop(o, output);
			}
			// The password may be left out; host and port may not.
			if (spice) {
				if (o.host == null) {
					output.WriteLine(Strings.help_spice_server_unspecified);
					return stop(o, output);
				}
				if (o.port == null) {
					output.WriteLine(Strings.help_spice_port_unspecified);
					return stop(o, output);
				}
				o.mode = ProgramModeType.spiceClient;
			}
			// With no SPICE options the mode stays the manager mode.
			return o;
		}

		/// <summary>
		/// "0", "65536" and "abc" are all rejected.
		/// </summary>
		static bool validPort(string v) {
			int p;
			return int.TryParse(v, out p) && p >= 1 && p <= 65535;
		}

		/// <summary>
		/// A negative or non-numeric value prints the message and gives null, so Options keeps the
		/// option unset.
		/// </summary>
		static int? parseSeconds(string v, string message, System.IO.TextWriter output) {
			int s;
			if (int.TryParse(v, out s) && s >= 0)
				return s;
			output.WriteLine(message);
			return null;
		}

		/// <summary>
		/// Every error path goes through here, so each one prints the same closing line and exits
		/// with 1.
		/// </summary>
		static Options stop(Options o, System.IO.TextWriter output) {
			output.WriteLine(Strings.help_Program_will_exit);
			o.exitCode = 1;
			return o;
		}

		static void printHelp(System.IO.TextWriter output) {
			output.WriteLine(Strings.help_header1);
			output.WriteLine("  monoSoltaRex [-attribute[=value]] ...");
			output.WriteLine(Strings.help_header2);
			foreach (string s in new[] { Strings.param_title, Strings.param_full_screen, Strings.param_show_fps, Strings.param_maxIdleSeconds,
				Strings.param_ShowIdleMessageFadedSeconds, Strings.param_ShowIdleMessageFullySeconds, Strings.param_disable_USB,
				Strings.param_disable_PowerEvents, Strings.param_disable_ClipboardToGuest, Strings.param_disable_FMP,
				Strings.param_ignore_unknown_param, Strings.param_verbose })
				output.WriteLine("  " + s.Trim());
			output.WriteLine(Strings.help_header3);
			foreach (string s in new[] { Strings.param_flexManager, Strings.param_flexManagerPort, Strings.param_flexWebSocket, Strings.param_websocket_port })
				output.WriteLine("  " + s);
			output.WriteLine(Strings.help_header4);
			foreach (string s in new[] { Strings.param_host, Strings.param_port, Strings.param_password })
				output.WriteLine("  " + s);
			output.WriteLine(Strings.help_header5);
			foreach (string s in new[] { Strings.param_flexUser, Strings.param_flexPassword, Strings.param_virt_app })
				output.WriteLine("  " + s);
			output.WriteLine(Strings.help_header6);
			output.WriteLine("  " + Strings.param_configure);
			output.WriteLine(Strings.help_header7);
			output.WriteLine("  " + Strings.param_help);
		}

		/// <summary>
		/// The command line values that the screens read through Global.
		/// </summary>
		public static void ApplyToGlobal(Options o) {
			// The same security object is also passed to the game in StartGame.
			Global.securityConfig = o.security;
			Global.paramManagerServer = o.flexManager;
			Global.paramManagerPort = o.flexManagerPort;
			Global.paramUseWebSockets = o.flexWebSocket;
			Global.websocketPort = o.websocketPort;
			Global.virtApp = o.virtApp;
			Global.maxIdleSeconds = o.maxIdleSeconds;
			// The idle values overwrite Global only when given, so Global keeps what it had
			// otherwise.
			if (o.idleFadedSeconds.HasValue) Global.idleFadedSeconds = o.idleFadedSeconds.Value;
			if (o.idleFullySeconds.HasValue) Global.idleFullySeconds = o.idleFullySeconds.Value;
		}

		/// <summary>
		/// Hands the parsed values to the game before it runs.
		/// </summary>
		public static void StartGame(monoSoltaRex game, Options o) {
			game.setProgramMode(o.mode);
			game.configureViewer(o.fullscreen, o.showFps, o.security);
			game.WindowTitle = o.title;
			// Without -flexPassword the parameter credentials use an empty password.
			if (o.mode == ProgramModeType.spiceClient)
				game.configureGuestConnection(new SpiceConnectionParameters(o.host, o.port, o.password, o.websocketPort));
			else if (o.flexUser != null)
				game.setParameterCredentials(o.flexUser, o.flexPassword ?? "");
		}
	}
}
