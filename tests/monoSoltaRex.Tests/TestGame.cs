using System;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace monoSoltaRex.Tests {
	/// <summary>
	/// One game for all tests (MonoGame allows one at a time), its settings in a folder of its own.
	/// </summary>
	static class TestGame {
		static monoSoltaRex game;

		public static monoSoltaRex Instance {
			get {
				if (game == null) {
					string config = Path.Combine(Path.GetTempPath(), "monoSoltaRex-tests-" + Environment.ProcessId);
					Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
					Program.ConfigureLogging(false);
					SpiceGlue.SpiceGlibGlueInitializeGlue();
					game = new monoSoltaRex();
				}
				return game;
			}
		}
	}
}
