namespace monoSoltaRex {
	/// <summary>
	/// One entry of the manager's desktop list.
	/// </summary>
	public class Desktop {
		public string id { get; set; }
		public string name { get; set; }
		public string protocol { get; set; }
	}
}
