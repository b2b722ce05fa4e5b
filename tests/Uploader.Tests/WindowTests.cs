/*
 * Checks the window's text and its hide-on-close, the installer's Run entry and files, and the
 * exit signal between a running copy and a new one.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace NorvaRo.Tests
{
	public class WindowTests
	{
		/// <summary>
		/// The text of a control followed by the text of all its children, depth first.
		/// </summary>
		private static string AllText(Control c)
		{
			return c.Text + "\n" + string.Join("\n", c.Controls.Cast<Control>().Select(AllText));
		}

		[Fact]
		public void TheWindowShowsTheLastLapAndTheLogAndHidesWhenClosed()
		{
			Stubs.NewDataDir();
			// This Uploader is never started, so it has no account and the window says so.
			var settings = new Settings { LastLapText = "3:25.950  PB", LastLapAt = "2026-12-10T20:26:17.7500000Z" };
			using (var form = new MainForm(settings, new Uploader(settings)))
			{
				form.Show();
				Log.Info("a line for the window");
				// Runs the BeginInvoke calls queued by the log and the window, so the line reaches
				// the log box.
				Application.DoEvents();
				string text = AllText(form);
				Assert.Contains("3:25.950  PB", text);
				Assert.Contains("a line for the window", text);
				Assert.Contains("No Steam account found", text);

				// Close counts as a user close: the window hides and is not disposed.
				form.Close();
				Assert.False(form.Visible);
				Assert.False(form.IsDisposed);
			}
		}

		[Fact]
		public void InstallStartsWithWindowsAndUninstallRemovesItAll()
		{
			// Install and Uninstall work in the local application data folder: a temporary one here.
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", Stubs.NewTempDir());
			string path = Environment.GetEnvironmentVariable("PATH");
			// Programs looked up through PATH are found in Stubs.Dir first.
			Environment.SetEnvironmentVariable("PATH", Stubs.Dir + Path.PathSeparator + path);
			try
			{
				// Made beforehand, so the check at the end shows that Uninstall removes the data
				// folder as well.
				string data = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorvaRo")).FullName;
				Assert.True(Installer.Install());
				Assert.True(File.Exists(Installer.InstalledExe));
				using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
					Assert.Equal("\"" + Installer.InstalledExe + "\" --tray", k.GetValue("NorvaRo"));
				Installer.SetStartWithWindows(false);
				Assert.False(Installer.StartsWithWindows);

				Installer.SetStartWithWindows(true);
				Installer.Uninstall();
				Assert.False(Installer.StartsWithWindows);
				// Polled, since the folders can go only after a delay.
				Stubs.Until(() => !Directory.Exists(Installer.InstallDir) && !Directory.Exists(data));
			}
			finally
			{
				Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
				Environment.SetEnvironmentVariable("PATH", path);
			}
		}

		[Fact]
		public void ANewStartMakesTheRunningCopyExitButNeverItsCaller()
		{
			string log = Path.Combine(Stubs.NewDataDir(), "uploader.log");
			// The copy inherits NORVARO_DATA and so logs into the same file read below.
			using (Process copy = Process.Start(new ProcessStartInfo("mono", "\"" + Installer.CurrentExe + "\" --tray") { UseShellExecute = false }))
			{
				// The copy listens once it has started: ask until it has gone.
				for (int i = 0; i < 40 && !copy.HasExited; i++)
				{
					// Sent again every half second, since the copy hears it only once it listens.
					Program.SignalExistingToExit();
					copy.WaitForExit(500);
				}
				Assert.True(copy.HasExited);
			}
			Assert.Contains("Another copy started: exiting", File.ReadAllText(log));

			bool asked = false;
			Program.ListenForExit(() => asked = true);
			Thread.Sleep(1000);
			// The signal carries this process's own ID, so its own listener passes over it and
			// asked stays false.
			Program.SignalExistingToExit();
			Thread.Sleep(1000);
			Assert.False(asked);
		}
	}
}
