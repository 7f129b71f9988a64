using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Microsoft.Xna.Framework;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace monoSoltaRex.Tests {
	/// <summary>
	/// One game for all tests (MonoGame allows one at a time), initialized as Run does it, its
	/// settings in a folder of its own; and one qemu guest with a SPICE server for them.
	/// </summary>
	static class TestGame {
		public const int GuestPort = 5940;
		public static readonly string Folder = Path.Combine(Path.GetTempPath(), "monoSoltaRex-tests-" + Environment.ProcessId);
		public static readonly string GuestTrace = Path.Combine(Folder, "qemu-trace.log");
		static monoSoltaRex game;
		static Process guest;
		static double seconds;

		public static monoSoltaRex Instance {
			get {
				if (game == null)
					OnGameThread(() => {
						Directory.CreateDirectory(Folder);
						Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
						Program.ConfigureLogging(false);
						game = new monoSoltaRex();
						game.setProgramMode(ProgramModeType.config);
						typeof(Game).GetMethod("DoInitialize", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(game, null);
					});
				return game;
			}
		}

		// The window and its OpenGL context belong to one thread, as they do in the program.
		static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
		static Thread gameThread;

		static void OnGameThread(Action a) {
			if (gameThread == null) {
				gameThread = new Thread(() => { foreach (Action w in work.GetConsumingEnumerable()) w(); }) { IsBackground = true };
				gameThread.Start();
			}
			Exception error = null;
			using (ManualResetEventSlim done = new ManualResetEventSlim()) {
				work.Add(() => { try { a(); } catch (Exception e) { error = e; } done.Set(); });
				done.Wait();
			}
			if (error != null)
				throw error;
		}

		public static T Field<T>(string name) {
			return (T)typeof(monoSoltaRex).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Instance);
		}

		public static monoSoltaRex.ScreenState State {
			get { return Field<monoSoltaRex.ScreenState>("currentScreen"); }
		}

		/// <summary>
		/// Runs the game's Update, a frame at a time, until done is true (20 seconds at most).
		/// </summary>
		public static void UpdateUntil(Func<bool> done) {
			MethodInfo update = typeof(monoSoltaRex).GetMethod("Update", BindingFlags.NonPublic | BindingFlags.Instance);
			bool finished = false;
			for (int i = 0; i < 1000 && !(finished = done()); i++) {
				seconds += 0.02;
				GameTime t = new GameTime(TimeSpan.FromSeconds(seconds), TimeSpan.FromSeconds(0.02));
				OnGameThread(() => update.Invoke(Instance, new object[] { t }));
				Thread.Sleep(20);
			}
			Assert.True(finished, "still at " + State + " " + Field<Screens.ConnectingGuestScreen>("connectingGuestScreen").errorMessage);
		}

		/// <summary>
		/// The port of the qemu guest's SPICE server (password "secret"), started once.
		/// </summary>
		public static int Guest {
			get {
				if (guest == null) {
					Directory.CreateDirectory(Folder);
					guest = Process.Start("qemu-system-x86_64", "-display none -vga qxl -m 64 -no-user-config -spice port=" + GuestPort
						+ ",addr=127.0.0.1,password=secret -d trace:input_event_key_qcode -D " + GuestTrace);
					AppDomain.CurrentDomain.ProcessExit += (s, e) => guest.Kill();
					for (int i = 0; i < 100 && !listening(); i++)
						Thread.Sleep(100);
				}
				return GuestPort;
			}
		}

		static bool listening() {
			try {
				using (new System.Net.Sockets.TcpClient("127.0.0.1", GuestPort))
					return true;
			}
			catch (System.Net.Sockets.SocketException) {
				return false;
			}
		}

		/// <summary>
		/// Connects the game to the guest through its own screens, up to the viewer.
		/// </summary>
		public static void ConnectToGuest() {
			Disconnect();
			Instance.configureGuestConnection(new SpiceConnectionParameters("127.0.0.1", Guest.ToString(), "secret", null));
			Instance.goToScreenState(monoSoltaRex.ScreenState.connectingGuest);
			UpdateUntil(() => State == monoSoltaRex.ScreenState.main);
			settle();
		}

		/// <summary>
		/// qemu's SPICE server crashes when a client leaves while its channels are still being
		/// set up, so a connection is given its display and a moment first.
		/// </summary>
		static void settle() {
			int w = 0, h = 0;
			if (SpiceGlue.SpiceGlibGlue_isConnected() == 1) {
				UpdateUntil(() => { w = h = 0; return SpiceGlue.SpiceGlibGlueUpdateDisplayData(new int[0], ref w, ref h) == 2; });
				Thread.Sleep(1000);
			}
		}

		public static void Disconnect() {
			settle();
			SpiceGlue.SpiceGlibGlue_Disconnect();
			Instance.goToScreenState(monoSoltaRex.ScreenState.configuration);
			// The glue's main loop ends on its own thread before the next connection can start.
			Thread.Sleep(500);
		}
	}
}
