/*
 * Each test gets a new data folder, a fixed Steam ID through NORVARO_TEST_STEAMID, and its own lap
 * site run by python3 on a free loopback port and killed in Dispose. Each line the site prints
 * goes into accepted, so a two-lap results file adds two. Settings point ResultsDir at an empty
 * temporary folder, and NORVARO_API is read anew on each call, so a test can switch sites mid-run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace NorvaRo.Tests
{
	/// <summary>The uploader against the stand-in lap site, started on this machine for each test.</summary>
	public sealed class UploaderTests : IDisposable
	{
		private readonly List<string> accepted = new List<string>();
		private readonly Process site;
		private readonly string api;
		private readonly string folder = Stubs.NewTempDir();
		private readonly Settings settings;

		public UploaderTests()
		{
			Stubs.NewDataDir();
			Environment.SetEnvironmentVariable("NORVARO_TEST_STEAMID", "76561198000000001");
			int port = FreePort();
			api = "http://127.0.0.1:" + port + "/api/v1";
			Environment.SetEnvironmentVariable("NORVARO_API", api);
			site = new Process { StartInfo = new ProcessStartInfo("python3", "lapsite.py " + port) { WorkingDirectory = Stubs.Dir, UseShellExecute = false, RedirectStandardOutput = true } };
			site.OutputDataReceived += (s, e) => { if (e.Data != null) lock (accepted) accepted.Add(e.Data); };
			site.Start();
			site.BeginOutputReadLine();
			// Waits until the site takes TCP connections, for up to the 40 seconds Until allows.
			Stubs.Until(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } });
			settings = new Settings { ResultsDir = folder };
		}

		public void Dispose()
		{
			site.Kill();
			Environment.SetEnvironmentVariable("NORVARO_TEST_STEAMID", null);
			Environment.SetEnvironmentVariable("NORVARO_API", null);
		}

		/// <summary>
		/// The system picks the port for port 0; the listener is stopped at once, so nothing
		/// listens there until the site binds it.
		/// </summary>
		private static int FreePort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		/// <summary>
		/// Waits 300 ms first, so lines the site has just printed have time to arrive.
		/// </summary>
		private int Accepted { get { Thread.Sleep(300); lock (accepted) return accepted.Count; } }

		/// <summary>Puts the stand-in results file into the folder as the game would, written at the given time.</summary>
		private void Drop(string name, DateTime written)
		{
			// The copy gets its write time in a temporary folder and then is moved in whole, so
			// the watcher never sees a half-copied file.
			string tmp = Path.Combine(Stubs.NewTempDir(), name);
			File.Copy(Stubs.ResultsFile, tmp);
			File.SetLastWriteTimeUtc(tmp, written);
			File.Move(tmp, Path.Combine(folder, name));
		}

		[Fact]
		public void ANewSessionGoesUpOnceWithTheSitesPill()
		{
			var uploader = new Uploader(settings);
			uploader.Start();
			// One second ahead, so the file is not older than the baseline that Start stamps.
			Drop("new.xml", DateTime.UtcNow.AddSeconds(1));
			Stubs.Until(() => settings.Processed.Count == 1);

			// Read back from disk: 205950 ms, the last lap, formats as 3:25.950, followed by the
			// pill the site returned.
			Assert.Equal("3:25.950  PB", Settings.Load().LastLapText);
			Assert.Equal(2, Accepted);
			// A second scan sends nothing: Done matches the name and the unchanged write time.
			uploader.Scan();
			Assert.Equal(2, Accepted);
		}

		[Fact]
		public void EachSteamAccountGetsAKeyOfItsOwn()
		{
			foreach (string id in new[] { "76561198000000001", "76561198000000002" })
			{
				Environment.SetEnvironmentVariable("NORVARO_TEST_STEAMID", id);
				Drop(id + ".xml", DateTime.UtcNow.AddSeconds(1));
				var uploader = new Uploader(settings);
				uploader.Locate();
				// The first upload for each ID registers it; the second uploader skips the first
				// file, which the shared settings already list.
				uploader.Scan();
			}
			Assert.Equal(4, Accepted);
			Assert.NotEqual(Secret.Unprotect(settings.Accounts["76561198000000001"].Key), Secret.Unprotect(settings.Accounts["76561198000000002"].Key));
		}

		[Fact]
		public void AFileThatCouldNotBeReadOrSentGoesUpOnALaterScan()
		{
			var uploader = new Uploader(settings);
			uploader.Locate();
			string file = Path.Combine(folder, "late.xml");
			// The first 900 characters are not a whole XML file: Upload logs the read error and
			// returns true without recording the file.
			File.WriteAllText(file, File.ReadAllText(Stubs.ResultsFile).Substring(0, 900));
			File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(1));
			uploader.Scan();
			Assert.Empty(settings.Processed);

			File.Copy(Stubs.ResultsFile, file, true);
			File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddSeconds(1));
			// No one listens on this port, so the send fails and the file is left for a later
			// scan.
			Environment.SetEnvironmentVariable("NORVARO_API", "http://127.0.0.1:" + FreePort() + "/api/v1");
			uploader.Scan();
			Assert.Empty(settings.Processed);

			Environment.SetEnvironmentVariable("NORVARO_API", api);
			uploader.Scan();
			Assert.Single(settings.Processed);
			Assert.Equal(2, Accepted);
		}

		[Fact]
		public void PastSessionsWaitForTheImport()
		{
			var uploader = new Uploader(settings);
			uploader.Locate();
			// A day old is before the baseline, so a plain Scan passes it over and only PastFiles
			// lists it.
			Drop("old.xml", DateTime.UtcNow.AddDays(-1));
			uploader.Scan();
			Assert.Empty(settings.Processed);
			Assert.Single(uploader.PastFiles());

			uploader.ImportPast();
			// ImportPast scans on the thread pool, hence the wait.
			Stubs.Until(() => settings.Processed.Count == 1);
			Assert.True(Settings.Load().PastSessionsAsked);
			Assert.Empty(uploader.PastFiles());
		}
	}
}
