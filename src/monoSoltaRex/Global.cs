using System;
using System.Collections.Generic;
using System.IO;
using Strings = global::monoSoltaRex.Resources.Strings;

namespace monoSoltaRex {
	/// <summary>
	/// Settings shared by all screens: the saved configuration (manager server, port, WebSockets,
	/// web proxy, shared printers) and what the command line set for this run.
	/// </summary>
	public static class Global {
		public static string managerServer = "";
		public static int managerPort;
		public static bool useWebSockets;
		public static bool useWebProxy;
		public static string proxyName = "";
		public static int proxyPort;
		public static string proxyUser = "";
		public static string proxyPassword = "";
		public static List<string> sharedPrintersInConfigFile = new List<string>();

		// From the command line, for this run only; never saved.
		public static DesktopSecurityConfiguration securityConfig = new DesktopSecurityConfiguration();
		public static string paramManagerServer;
		public static int paramManagerPort;
		public static bool paramUseWebSockets;
		public static string websocketPort;
		public static string virtApp;
		public static int? maxIdleSeconds;
		public static int idleFadedSeconds;
		public static int idleFullySeconds;
		public static bool programExiting;

		/// <summary>
		/// The manager to ask: the command line's, else the saved one. Port 0 is the standard port.
		/// </summary>
		public static string ManagerServer {
			get { return paramManagerServer ?? managerServer; }
		}
		public static int ManagerPort {
			get { return paramManagerServer != null || paramManagerPort != 0 ? paramManagerPort : managerPort; }
		}

		public static string ConfigFilePath {
			get {
				return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "monoSoltaRex", "settings.ini");
			}
		}

		/// <summary>
		/// Reads the settings file (key=value lines); a missing file leaves the settings empty.
		/// </summary>
		public static void ReadConfigFromFile() {
			managerServer = ""; managerPort = 0; useWebSockets = false; useWebProxy = false;
			proxyName = ""; proxyPort = 0; proxyUser = ""; proxyPassword = "";
			sharedPrintersInConfigFile = new List<string>();
			if (!File.Exists(ConfigFilePath))
				return;
			foreach (string line in File.ReadAllLines(ConfigFilePath)) {
				int eq = line.IndexOf('=');
				if (eq < 0)
					continue;
				string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1);
				switch (key) {
					case "server": managerServer = value; break;
					case "port": int.TryParse(value, out managerPort); break;
					case "websockets": useWebSockets = value == "true"; break;
					case "proxy": useWebProxy = value == "true"; break;
					case "proxyName": proxyName = value; break;
					case "proxyPort": int.TryParse(value, out proxyPort); break;
					case "proxyUser": proxyUser = value; break;
					case "proxyPassword": proxyPassword = value; break;
					case "printer": sharedPrintersInConfigFile.Add(value); break;
				}
			}
			Program.log.DebugFormat("Global.ReadConfigFromFile({0}): server {1}:{2}", ConfigFilePath, managerServer, managerPort);
		}

		public static void SaveConfigToFile() {
			Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
			var lines = new List<string> {
				"server=" + managerServer, "port=" + managerPort,
				"websockets=" + (useWebSockets ? "true" : "false"), "proxy=" + (useWebProxy ? "true" : "false"),
				"proxyName=" + proxyName, "proxyPort=" + proxyPort, "proxyUser=" + proxyUser, "proxyPassword=" + proxyPassword,
			};
			foreach (string p in sharedPrintersInConfigFile)
				lines.Add("printer=" + p);
			File.WriteAllLines(ConfigFilePath, lines);
		}

		/// <summary>
		/// The message for the first invalid value, or null when the values can be used.
		/// </summary>
		public static string ValidateConfig(string server, int port, bool proxy, string proxyServer, int proxyServerPort) {
			if (String.IsNullOrWhiteSpace(server))
				return Strings.err_Server_name;
			if (port < 1 || port > 65535)
				return Strings.err_Port_value;
			if (proxy && String.IsNullOrWhiteSpace(proxyServer))
				return Strings.err_Proxy_name;
			if (proxy && (proxyServerPort < 1 || proxyServerPort > 65535))
				return Strings.err_Proxy_port;
			return null;
		}

		/// <summary>
		/// True when the manager to ask and the proxy settings are usable.
		/// </summary>
		public static bool CheckConfig() {
			int port = ManagerPort == 0 && paramManagerServer != null ? 80 : ManagerPort;
			return ValidateConfig(ManagerServer, port, useWebProxy, proxyName, proxyPort) == null;
		}
	}
}
