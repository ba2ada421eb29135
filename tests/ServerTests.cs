/*
 * Runs the built server under mono as a separate process and checks its parenthesised ASCII
 * command protocol over local TCP, each test with its own temporary home and changer list. Program
 * starts the process and owns its lifetime and settings folder, and Connect retries until the
 * server accepts. Client sends one command and reads one reply. The last two tests also need a
 * running X display with trayer and xdotool, and drive the window with the mouse.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CQVGPServer.Tests
{
	// Each test starts the built program as a user does (mono CQVGPServer.exe [/port N]) on the X display,
	// with fresh user settings and the stand-in's changers, and talks to it over TCP.
	public class ServerTests
	{
		const string Changers = "123456789 987654321";
		static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace(
			Path.Combine("tests", "bin"), Path.Combine("src", "bin")), "CQVGPServer.exe");
		/// <summary>
		/// Gives 5000 to 8999, so each test run probes from its own point: process id 12345 gives
		/// 5345, and the first Program then tries 5346.
		/// </summary>
		static int lastPort = 5000 + Process.GetCurrentProcess().Id % 4000; // the port field takes 4 digits

		sealed class Program : IDisposable
		{
			readonly string home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			readonly Process process;
			readonly int port = 4444;

			public Program(string changers, bool withPort = true)
			{
				// Steps the shared counter until a port binds; without a port argument nothing is
				// probed and 4444 is kept, which Connect then uses.
				while (withPort && !IsFree(port = ++lastPort)) { }
				var start = new ProcessStartInfo("mono", "\"" + Exe + "\"" + (withPort ? " /port " + port : ""))
					{ UseShellExecute = false, RedirectStandardOutput = true };
				// Both variables point at the same new folder, so settings start empty and Dispose
				// removes them with the folder.
				start.EnvironmentVariables["HOME"] = start.EnvironmentVariables["XDG_DATA_HOME"] = home;
				// The space-separated serials become the attached changers: the first answers as
				// changer 0, the second as changer 1.
				start.EnvironmentVariables["VAIO_CHANGERS"] = changers;
				process = Process.Start(start);
				// Reads the redirected output asynchronously so that it keeps being drained while
				// the test runs.
				process.BeginOutputReadLine();
			}

			static bool IsFree(int port)
			{
				// A port counts as free only if binding it on all interfaces succeeds at that
				// moment.
				var listener = new TcpListener(IPAddress.Any, port);
				try { listener.Start(); listener.Stop(); return true; }
				catch (SocketException) { return false; }
			}

			public Client Connect()
			{
				// Retries every 200 ms while the server starts; once 30 s have passed, the filter
				// stops matching and the SocketException reaches the test.
				for (var until = DateTime.Now.AddSeconds(30); ; Thread.Sleep(200))
					try { return new Client(port); }
					catch (SocketException) when (DateTime.Now < until) { }
			}

			public bool Exits()
			{
				return process.WaitForExit(15000);
			}

			public void Dispose()
			{
				if (!process.HasExited)
					process.Kill();
				process.WaitForExit();
				Directory.Delete(home, true);
			}
		}

		sealed class Client : IDisposable
		{
			readonly TcpClient tcp;

			public Client(int port)
			{
				// The timeout makes a missing reply throw after 15 s.
				tcp = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 15000 };
			}

			public string Ask(string command)
			{
				var stream = tcp.GetStream();
				var bytes = Encoding.ASCII.GetBytes(command);
				stream.Write(bytes, 0, bytes.Length);
				var answer = new byte[256];
				// Takes what a single Read returns, up to 256 bytes, as the whole reply.
				return Encoding.ASCII.GetString(answer, 0, stream.Read(answer, 0, answer.Length));
			}

			public void Dispose()
			{
				tcp.Close();
			}
		}

		static Process Run(string file, string arguments)
		{
			return Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false });
		}

		// Double-clicks the tray icon (trayer shows it) to show the window, then clicks the button
		static void ClickInWindow(string button)
		{
			// --sync waits for each window to appear, and %1 targets the first match: the trayer
			// panel at 12,12, then the visible button window at 20,10.
			var show = Run("xdotool", "search --sync --name ^panel$ mousemove --window %1 12 12 click --repeat 2 --delay 100 1"
				+ " search --sync --onlyvisible --name \"" + button + "\" mousemove --window %1 20 10 click 1");
			Assert.True(show.WaitForExit(20000), "the window did not show");
		}

		[Fact]
		public void StartOnDefaultPort_AnswersAndTakesPhysicalMapAsVirtual()
		{
			using (var program = new Program(Changers, withPort: false))
			using (var client = program.Connect())
			{
				// An unknown command is answered with (ERRcmd), and the server stays usable for
				// the next command.
				Assert.Equal("(SVRok)", client.Ask("(REQ)"));
				Assert.Equal("(ERRcmd)", client.Ask("(XYZ)"));
				// With no MAP sent, the mapped serials equal the attached ones, so the mount
				// succeeds.
				Assert.Equal("(MNTok)", client.Ask("(MNT0005)"));
			}
		}

		[Fact]
		public void Timeout_StoredForTwoDigits()
		{
			using (var program = new Program(""))
			using (var client = program.Connect())
			{
				// The field needs exactly two digits: 07 is stored, 7 is rejected.
				Assert.Equal("(STOset)", client.Ask("(STO07)"));
				Assert.Equal("(ERRcmd)", client.Ask("(STO7)"));
			}
		}

		[Fact]
		public void Mount_BySlotAndBySerial_StatusShowsTheDisc()
		{
			using (var program = new Program(Changers))
			using (var client = program.Connect())
			{
				Assert.Equal("(STS0Null)", client.Ask("(STS0)"));
				Assert.Equal("(MNTok)", client.Ask("(MNT0005)"));
				Assert.Equal("(STS0005)", client.Ask("(STS0)"));
				Assert.Equal("(MNTok)", client.Ask("(MNT0006)"));
				Assert.Equal("(STS0006)", client.Ask("(STS0)"));
				// A for an attached serial, then three slot digits, addresses changer 1 through
				// its serial.
				Assert.Equal("(MNTok)", client.Ask("(MNTA987654321007)"));
				Assert.Equal("(STS1007)", client.Ask("(STS1)"));
			}
		}

		[Fact]
		public void MissingChangerOrBadField_FailsOrErrs()
		{
			using (var program = new Program(Changers))
			using (var client = program.Connect())
			{
				// An unattached changer answers with failed or Err; an unknown serial, slot 200 or
				// a mode other than P or M gives (ERRcmd).
				Assert.Equal("(MNTfailed)", client.Ask("(MNT5001)"));
				Assert.Equal("(STS5Err)", client.Ask("(STS5)"));
				Assert.Equal("(ERRcmd)", client.Ask("(MNTA555555555001)"));
				Assert.Equal("(ERRcmd)", client.Ask("(MNT0200)"));
				Assert.Equal("(ERRcmd)", client.Ask("(CHG0X)"));
			}
		}

		[Fact]
		public void Chg_ReportsPhysicalAndMappedSerials()
		{
			using (var program = new Program(Changers))
			using (var client = program.Connect())
			{
				// P reports the attached serial; M reports the mapped one.
				Assert.Equal("(CHG1A987654321)", client.Ask("(CHG1P)"));
				Assert.Equal("(CHG5Err)", client.Ask("(CHG5P)"));
				Assert.Equal("(CHG0A123456789)", client.Ask("(CHG0M)"));
			}
		}

		[Fact]
		public void Map_StoresSerial_OkOnlyWhenAttached()
		{
			using (var program = new Program(Changers))
			using (var client = program.Connect())
			{
				Assert.Equal("(MAPok)", client.Ask("(MAP0A987654321)"));
				Assert.Equal("(CHG0A987654321)", client.Ask("(CHG0M)"));
				// For changer 3, which is not attached, the serial is still stored but the reply
				// is set, not ok.
				Assert.Equal("(MAPset)", client.Ask("(MAP3A555555555)"));
				Assert.Equal("(CHG3A555555555)", client.Ask("(CHG3M)"));
			}
		}

		[Fact]
		public void ClientsOneAfterAnother_AreAllServed()
		{
			using (var program = new Program(""))
				for (int i = 0; i < 3; i++)
					using (var client = program.Connect())
						Assert.Equal("(SVRok)", client.Ask("(REQ)"));
		}

		[Fact]
		public void TrayDoubleClickShowsWindow_ResetPutsPhysicalMapBack()
		{
			// Supplies the tray panel that ClickInWindow looks for; finally kills it even when an
			// assertion fails.
			var tray = Run("trayer", "--edge bottom --widthtype request --heighttype pixel --height 24");
			try
			{
				using (var program = new Program(Changers))
				using (var client = program.Connect())
				{
					Assert.Equal("(MAPok)", client.Ask("(MAP0A987654321)"));
					ClickInWindow("Reset Changer Maps");
					// Gives the reset time to take effect before the maps are read back.
					Thread.Sleep(1000);
					Assert.Equal("(CHG0A123456789)", client.Ask("(CHG0M)"));
					Assert.Equal("(CHG1A987654321)", client.Ask("(CHG1M)"));
				}
			}
			finally
			{
				tray.Kill();
			}
		}

		[Fact]
		public void StopServer_AfterAClient_Exits()
		{
			var tray = Run("trayer", "--edge bottom --widthtype request --heighttype pixel --height 24");
			try
			{
				using (var program = new Program(""))
				{
					using (var client = program.Connect())
						Assert.Equal("(SVRok)", client.Ask("(REQ)"));
					ClickInWindow("Stop Server");
					// Exits waits up to 15 s.
					Assert.True(program.Exits(), "the program did not exit");
				}
			}
			finally
			{
				tray.Kill();
			}
		}
	}
}
