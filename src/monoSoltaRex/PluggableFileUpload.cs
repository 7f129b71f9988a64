namespace monoSoltaRex {
	/// <summary>
	/// The optional UploadFiles.dll plug-in, loaded by monoSoltaRex.Initialize when present.
	/// </summary>
	public static class PluggableFileUpload {
		public static System.Reflection.Assembly assembly;
		public static bool useFileUploadService;
	}
}
