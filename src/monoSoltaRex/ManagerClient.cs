/*
 * Sends each manager request as a JSON object whose "request" field names the call, and reads the
 * JSON answer into a typed class. The four public calls build anonymous objects and pass them to
 * post. post makes a new HttpClient for every call, reads the proxy and manager settings from
 * Global at that moment, and blocks the calling thread until the answer arrives, so callers such
 * as FormScreen.runInBackground run it off the game thread. Any other non-success status throws
 * from EnsureSuccessStatusCode.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace monoSoltaRex {
	/// <summary>
	/// The requests to the manager: JSON bodies over HTTP POST to the manager named in Global,
	/// through the configured web proxy when it is on. A 401 answer throws
	/// UnauthorizedAccessException.
	/// </summary>
	public static class ManagerClient {
		public class DesktopList {
			public desktopsStatusType status { get; set; }
			public string message { get; set; }
			public Desktop[] desktops { get; set; }
		}

		public class DesktopConnection {
			public statusType status { get; set; }
			public string message { get; set; }
			public bool booting { get; set; }
			public string protocol { get; set; }
			public string host { get; set; }
			public string port { get; set; }
			public string password { get; set; }
			public DesktopSecurityConfiguration restrictions { get; set; }
		}

		class AuthModeAnswer {
			public authenticationType authMode { get; set; }
		}

		/// <summary>
		/// Used only for reading answers: a name like "Status" still fills status, enums are read
		/// from their names, and IncludeFields lets the public fields of
		/// DesktopSecurityConfiguration in restrictions be filled.
		/// </summary>
		static readonly JsonSerializerOptions json = new JsonSerializerOptions {
			PropertyNameCaseInsensitive = true, IncludeFields = true,
			Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
		};

		static T post<T>(object request) {
			HttpClientHandler handler = new HttpClientHandler();
			if (Global.useWebProxy) {
				WebProxy proxy = new WebProxy(Global.proxyName, Global.proxyPort);
				if (!String.IsNullOrEmpty(Global.proxyUser))
					proxy.Credentials = new NetworkCredential(Global.proxyUser, Global.proxyPassword);
				handler.Proxy = proxy;
				handler.UseProxy = true;
			}
			using (HttpClient client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) }) {
				UriBuilder uri = new UriBuilder("http", Global.ManagerServer, Global.ManagerPort == 0 ? -1 : Global.ManagerPort, "/");
				StringContent body = new StringContent(JsonSerializer.Serialize(request), Encoding.UTF8, "application/json");
				// After the 20-second timeout this throws TaskCanceledException, which
				// FormScreen.errorText shows as a connection failure.
				HttpResponseMessage answer = client.PostAsync(uri.Uri, body).GetAwaiter().GetResult();
				// Checked before EnsureSuccessStatusCode so that wrong credentials get their own
				// exception and message.
				if (answer.StatusCode == HttpStatusCode.Unauthorized)
					throw new UnauthorizedAccessException();
				answer.EnsureSuccessStatusCode();
				return JsonSerializer.Deserialize<T>(answer.Content.ReadAsStringAsync().GetAwaiter().GetResult(), json);
			}
		}

		public static authenticationType getAuthMode() {
			return post<AuthModeAnswer>(new { request = "authMode" }).authMode;
		}

		public static DesktopList getDesktopList(string user, string password) {
			return post<DesktopList>(new { request = "desktopList", user, password });
		}

		public static DesktopConnection getDesktop(string user, string password, string desktopId) {
			return post<DesktopConnection>(new { request = "desktop", user, password, desktopId });
		}

		public static void logout(string user) {
			// The answer is parsed as a JsonElement and dropped.
			post<JsonElement>(new { request = "logout", user });
		}
	}
}
