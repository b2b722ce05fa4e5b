using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows.Forms;

namespace NorvaRo
{
	public static class Program
	{
		// A pipe rather than a named event: Mono does not share named events between processes.
		private const string PipeName = "NorvaRo.Uploader.Exit";

		[STAThread]
		public static void Main(string[] args)
		{
			// Only one copy runs: a new start replaces the running one.
			SignalExistingToExit();
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Log.Debug(AppInfo.Name + " " + AppInfo.Version + " starting " + string.Join(" ", args));

			Settings settings = Settings.Load();
			var uploader = new Uploader(settings);
			var form = new MainForm(settings, uploader);
			uploader.Start();
			// The listener runs on its own thread, so Quit is sent to the window's thread. The
			// form's handle already exists at this point.
			ListenForExit(() => form.BeginInvoke(new Action(form.Quit)));
			// --tray starts hidden in the tray, as the start entry does.
			if (Array.IndexOf(args, "--tray") < 0) form.Show();
			// The message loop is tied to no form, so hiding the window does not end it. Only
			// Application.Exit does.
			Application.Run();
		}

		/// <summary>Asks a running copy to exit. The caller itself is never asked, even while it listens.</summary>
		public static void SignalExistingToExit()
		{
			try
			{
				using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
				{
					// With no copy listening, this throws after half a second. That is caught
					// below and only logged.
					pipe.Connect(500);
					// The process ID lets the listener tell its own signal from another copy's.
					using (var w = new StreamWriter(pipe)) w.WriteLine(Process.GetCurrentProcess().Id);
				}
			}
			catch (Exception e) { Log.Debug("No running copy to close: " + e.Message); }
		}

		/// <summary>Calls exit when another process signals; a signal from this process is passed over.</summary>
		public static void ListenForExit(Action exit)
		{
			string self = Process.GetCurrentProcess().Id.ToString();
			new Thread(() =>
			{
				while (true)
				{
					try
					{
						string from;
						// More than one server instance is allowed, so this one can open while the
						// copy being replaced still has its own.
						using (var pipe = new NamedPipeServerStream(PipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances))
						{
							pipe.WaitForConnection();
							using (var r = new StreamReader(pipe)) from = r.ReadLine();
						}
						// The signal came from this process: keep listening.
						if (from == self) continue;
						Log.Info("Another copy started: exiting");
						exit();
						// The listener stops after asking once.
						return;
					}
					// The copy being replaced may still hold the pipe for a moment.
					catch (Exception e) { Log.Debug("Exit signal pipe: " + e.Message); Thread.Sleep(1000); }
				}
			}) { IsBackground = true }.Start();
		}
	}
}
