using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace NorvaRo
{
	/// <summary>
	/// Watches the results folder and uploads each finished session once, under the signed-in Steam account.
	/// </summary>
	public sealed class Uploader
	{
		// The watcher can miss a file, and a file can fail to read or send: a rescan picks those up.
		private const int RescanMs = 30000;

		private readonly Settings settings;
		private readonly object gate = new object();
		private FileSystemWatcher watcher;
		private Timer timer;
		private bool withPast;

		public SteamUser User { get; private set; }
		public string Folder { get; private set; }

		/// <summary>Raised on the upload thread when LastLapText has changed.</summary>
		public event Action LastLapChanged;

		public Uploader(Settings settings) { this.settings = settings; }

		/// <summary>Finds the driver and the folder and stamps the baseline; false when there is nothing to upload.</summary>
		public bool Locate()
		{
			if (settings.BaselineTicksUtc == 0)
			{
				// Stamped only on the first run, in the same file-time ticks as Written. Files
				// written earlier count as past and wait for ImportPast.
				settings.BaselineTicksUtc = DateTime.UtcNow.ToFileTimeUtc();
				settings.Save();
			}
			User = SteamLocator.CurrentUser();
			// A ResultsDir in the settings replaces detection.
			Folder = !string.IsNullOrEmpty(settings.ResultsDir)
				? settings.ResultsDir
				: SteamLocator.ResultsDirFor(SteamLocator.LmuInstallDir());
			if (User == null) Log.Info("No Steam account found: sign in to Steam once, then restart the uploader");
			if (Folder == null) Log.Info("Le Mans Ultimate not found: set ResultsDir in settings.json");
			if (User == null || Folder == null) return false;
			Log.Info("Uploading the laps of " + (User.Persona ?? User.SteamId) + " from " + Folder);
			return true;
		}

		public void Start()
		{
			if (!Locate()) return;
			try
			{
				// The game creates the folder with its first results file.
				Directory.CreateDirectory(Folder);
				watcher = new FileSystemWatcher(Folder, "*.xml");
				// The game may still be writing: wait a moment before reading.
				FileSystemEventHandler soon = (s, e) => timer.Change(2000, RescanMs);
				watcher.Created += soon;
				watcher.Changed += soon;
				// Due at once, so files that arrived while the uploader was not running go up now.
				timer = new Timer(_ => Scan(), null, 0, RescanMs);
				// Enabled last: the handler uses timer, which must be assigned before any event
				// fires.
				watcher.EnableRaisingEvents = true;
			}
			catch (Exception e) { Log.Error("Cannot watch " + Folder, e); }
		}

		/// <summary>Files from before the baseline that have not gone up yet.</summary>
		public List<string> PastFiles()
		{
			if (User == null || Folder == null || !Directory.Exists(Folder)) return new List<string>();
			return Directory.GetFiles(Folder, "*.xml").Where(f => Written(f) < settings.BaselineTicksUtc && !Done(f)).ToList();
		}

		public void ImportPast()
		{
			// withPast is not stored and lasts for this run only. PastSessionsAsked is stored.
			withPast = true;
			settings.PastSessionsAsked = true;
			settings.Save();
			ThreadPool.QueueUserWorkItem(_ => Scan());
		}

		public void DeclinePast()
		{
			settings.PastSessionsAsked = true;
			settings.Save();
		}

		/// <summary>Uploads every file that is due; one scan at a time.</summary>
		public void Scan()
		{
			// TryEnter: a scan that would overlap the timer's or ImportPast's returns at once
			// instead of waiting.
			if (User == null || Folder == null || !Monitor.TryEnter(gate)) return;
			try
			{
				// Oldest first, so the last lap stored is from the newest session.
				foreach (string f in Directory.GetFiles(Folder, "*.xml").OrderBy(Written))
					if ((withPast || Written(f) >= settings.BaselineTicksUtc) && !Done(f) && !Upload(f))
						break; // the site is not answering: the rest waits for the next scan too
			}
			catch (Exception e) { Log.Error("Scan of " + Folder + " failed", e); }
			finally { Monitor.Exit(gate); }
		}

		private static long Written(string file) { return File.GetLastWriteTimeUtc(file).ToFileTimeUtc(); }

		private bool Done(string file)
		{
			long ticks;
			// Keyed by file name and write time, so a file rewritten with a new time goes up
			// again.
			return settings.Processed.TryGetValue(Path.GetFileName(file), out ticks) && ticks == Written(file);
		}

		/// <summary>False when the site did not take the laps.</summary>
		private bool Upload(string file)
		{
			string name = Path.GetFileName(file);
			long written = Written(file);
			ResultsReader.ParseResult r;
			try { r = ResultsReader.ParseFile(file); }
			catch (Exception e)
			{
				Log.Debug("Cannot read " + name + " yet, trying later: " + e.Message);
				// Not marked done, so the next scan retries it. Returning true lets the other
				// files go on.
				return true;
			}
			if (r.SkippedLaps > 0) Log.Info(name + ": " + r.SkippedLaps + " incomplete laps skipped");

			if (r.Laps.Count > 0)
			{
				List<string> pills;
				try { pills = Api.Laps(settings.Api, Key(), r.Laps); }
				catch (Exception e)
				{
					Log.Error("Upload of " + name + " failed, trying again later", e);
					// False stops this scan, since the site is not taking laps.
					return false;
				}
				LapDto last = r.Laps[r.Laps.Count - 1];
				settings.LastLapText = Fmt.Lap(last.lap_ms) + "  " + pills.LastOrDefault();
				settings.LastLapAt = last.set_at;
				Log.Info("Uploaded " + name + ": " + r.Laps.Count + " laps, " + last.track + ", " + last.car);
			}
			else Log.Info(name + " gave no laps" + (r.Note == null ? "" : ": " + r.Note));

			// A file with no laps is marked done too, so it is not read again.
			settings.Processed[name] = written;
			settings.Save();
			// Raised after Save, so the window reads the stored text.
			if (r.Laps.Count > 0 && LastLapChanged != null) LastLapChanged();
			return true;
		}

		/// <summary>The site key of the current driver; the first upload for a SteamID64 links it.</summary>
		private string Key()
		{
			Account account;
			// One account per SteamID64, created on first use.
			if (!settings.Accounts.TryGetValue(User.SteamId, out account))
				settings.Accounts[User.SteamId] = account = new Account();
			string key = Secret.Unprotect(account.Key);
			if (key != null) return key;

			key = Api.Register(settings.Api, User);
			// Only the protected form of the key is kept in the settings.
			account.Key = Secret.Protect(key);
			settings.Save();
			Log.Info("Linked Steam account " + User.SteamId + " to the lap site");
			return key;
		}
	}
}
