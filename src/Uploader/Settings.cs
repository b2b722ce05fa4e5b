using System;
using System.Collections.Generic;
using System.IO;

namespace NorvaRo
{
	/// <summary>
	/// Everything the uploader remembers between runs, persisted to settings.json.
	/// </summary>
	public sealed class Settings
	{
		/// <summary>Override for testing against a local server. Empty means the default.</summary>
		public string ApiBase { get; set; }

		/// <summary>Results folder override.</summary>
		public string ResultsDir { get; set; }

		/// <summary>
		/// FILETIME (UTC, 100ns ticks) the uploader considers "from now", stamped the first time it is seen.
		/// Persisted, so a Windows restart or a closed tray does not move the line.
		/// </summary>
		public long BaselineTicksUtc { get; set; }

		/// <summary>
		/// The one-off import of laps driven before the baseline has been run (or offered and declined).
		/// </summary>
		public bool PastSessionsAsked { get; set; }

		/// <summary>
		/// The time and pill of the last lap, as shown in the window, so a reopen shows real numbers rather
		/// than a blank.
		/// </summary>
		public string LastLapText { get; set; }
		public string LastLapAt { get; set; }

		/// <summary>Keyed by SteamID64, so two drivers sharing one laptop never upload as each other.</summary>
		public Dictionary<string, Account> Accounts { get; set; }

		/// <summary>
		/// Results files already uploaded, keyed by file name, value = last write time in UTC ticks.
		/// </summary>
		public Dictionary<string, long> Processed { get; set; }

		public Settings()
		{
			Accounts = new Dictionary<string, Account>();
			// Windows file names ignore case, so one file seen with different casing maps to one
			// entry.
			Processed = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
		}

		private static string FilePath { get { return Path.Combine(AppInfo.DataDir, "settings.json"); } }

		public static Settings Load()
		{
			try
			{
				if (File.Exists(FilePath))
				{
					Settings s = Json.Read<Settings>(File.ReadAllText(FilePath));
					if (s != null)
					{
						if (s.Accounts == null) s.Accounts = new Dictionary<string, Account>();
						// Rebuilt with the case-insensitive comparer, because a deserialized
						// dictionary only has the default comparer.
						s.Processed = s.Processed == null
							? new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase)
							: new Dictionary<string, long>(s.Processed, StringComparer.OrdinalIgnoreCase);
						return s;
					}
				}
			}
			catch (Exception e) { Log.Error("Could not read settings, starting fresh", e); }
			// A missing file, an unreadable file or a null result all start from defaults, and the
			// error is only logged.
			return new Settings();
		}

		public void Save()
		{
			// The lock is static, so two Settings instances never write the shared temp file at
			// the same time.
			lock (Gate)
			{
				try { Json.SaveFile(FilePath, this); }
				catch (Exception e) { Log.Error("Could not save settings", e); }
			}
		}

		public string Api
		{
			get
			{
				// The environment variable overrides the stored setting, which overrides the
				// default. A trailing slash is trimmed so callers can append paths.
				string env = Environment.GetEnvironmentVariable("NORVARO_API");
				if (!string.IsNullOrEmpty(env)) return env.TrimEnd('/');
				if (!string.IsNullOrEmpty(ApiBase)) return ApiBase.TrimEnd('/');
				return AppInfo.DefaultApi;
			}
		}

		private static readonly object Gate = new object();
	}

	/// <summary>One Steam account's link to the lap site.</summary>
	public sealed class Account
	{
		/// <summary>The site key, as Secret.Protect stores it.</summary>
		public string Key { get; set; }
	}
}
