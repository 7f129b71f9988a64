namespace monoSoltaRex {
	/// <summary>
	/// What SpiceGlue's connect takes: the SPICE server, its port and password, and a
	/// WebSocket port when the connection must go through one.
	/// </summary>
	public class SpiceConnectionParameters {
		public string host;
		public string port;
		public string password;
		public string websocketPort;

		public SpiceConnectionParameters(string host, string port, string password, string websocketPort) {
			this.host = host;
			this.port = port;
			this.password = password;
			this.websocketPort = websocketPort;
		}
	}
}
