using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace NorvaRo
{
	public sealed class SteamUser
	{
		public string SteamId;
		public string Persona;
	}

	/// <summary>
	/// Everything the uploader learns about the local game install.
	///
	/// Nothing on the LMU side is read out of the game's memory. The game writes a complete results XML per
	/// session into UserData\Log\Results\, so we watch that directory and upload what appears there.
	/// </summary>
	public static class SteamLocator
	{
		/// <summary>
		/// SteamID64 = this base + AccountID, e.g. AccountID 39734272 gives 76561198000000000.
		/// </summary>
		private const ulong SteamId64Base = 76561197960265728UL;
		private const string LmuAppId = "2399420";

		/// <summary>HKCU\Software\Valve\Steam "SteamPath", e.g. C:\Program Files (x86)\Steam</summary>
		public static string SteamPath()
		{
			try
			{
				using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
				{
					string p = k == null ? null : k.GetValue("SteamPath") as string;
					// The registry value uses forward slashes.
					if (!string.IsNullOrEmpty(p)) return p.Replace('/', '\\');
				}
			}
			catch (Exception ex) { Log.Debug("SteamPath registry read failed: " + ex.Message); }

			foreach (string guess in new[]
			{
				Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam"),
				Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Steam"),
			})
				if (Directory.Exists(guess)) return guess;
			return null;
		}

		/// <summary>
		/// The signed-in Steam account: SteamID64 plus display name.
		///
		/// HKCU\Software\Valve\Steam\ActiveProcess\ActiveUser is the AccountID of whoever owns the running
		/// Steam client. It is 0 while Steam is closed, so we fall back to loginusers.vdf, where the account
		/// with MostRecent=1 is the one Steam would log in next.
		/// </summary>
		public static SteamUser CurrentUser()
		{
			// A set test variable replaces all detection.
			string envId = Environment.GetEnvironmentVariable("NORVARO_TEST_STEAMID");
			if (!string.IsNullOrEmpty(envId))
				return new SteamUser { SteamId = envId, Persona = Environment.GetEnvironmentVariable("NORVARO_TEST_PERSONA") ?? "Tester" };

			var users = LoginUsers();
			string id = null;

			try
			{
				using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess"))
				{
					object v = k == null ? null : k.GetValue("ActiveUser");
					// The DWORD comes back as int. Going through uint keeps an AccountID above
					// int.MaxValue positive.
					if (v is int && (int)v != 0) id = (SteamId64Base + (uint)(int)v).ToString();
				}
			}
			catch (Exception ex) { Log.Debug("ActiveUser read failed: " + ex.Message); }

			// Fallback order: the running client's user, then MostRecent=1, then the only account
			// listed.
			if (id == null)
				foreach (var kv in users)
					if (kv.Value.MostRecent) { id = kv.Key; break; }

			if (id == null && users.Count == 1)
				foreach (var kv in users) id = kv.Key;

			if (id == null) return null;

			LoginUser lu;
			string persona = users.TryGetValue(id, out lu) ? lu.Persona : null;
			// An empty persona is returned as null, so callers show the SteamID instead.
			return new SteamUser { SteamId = id, Persona = string.IsNullOrEmpty(persona) ? null : persona };
		}

		private sealed class LoginUser { public string Persona; public bool MostRecent; }

		private static Dictionary<string, LoginUser> LoginUsers()
		{
			var result = new Dictionary<string, LoginUser>();
			try
			{
				string steam = SteamPath();
				if (steam == null) return result;
				string file = Path.Combine(steam, "config", "loginusers.vdf");
				if (!File.Exists(file)) return result;

				string text = File.ReadAllText(file);
				// "76561197960265728"
				// {
				//     "AccountName"      "someone"
				//     "PersonaName"      "Display Name"
				//     "MostRecent"       "1"
				// }
				foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text, "\"(7656119\\d{10})\"\\s*\\{([^}]*)\\}"))
				{
					string body = m.Groups[2].Value;
					// A repeated ID keeps the later block.
					result[m.Groups[1].Value] = new LoginUser
					{
						Persona = VdfValue(body, "PersonaName"),
						MostRecent = VdfValue(body, "MostRecent") == "1",
					};
				}
			}
			catch (Exception ex) { Log.Debug("loginusers.vdf read failed: " + ex.Message); }
			return result;
		}

		/// <summary>Reads a single  "key"  "value"  pair out of a vdf block.</summary>
		private static string VdfValue(string body, string key)
		{
			// The key is matched case-insensitively, and escapes in the value are undone: "A
			// \"B\"" gives A "B". Returns null when the key is absent.
			var m = System.Text.RegularExpressions.Regex.Match(body,
				"\"" + System.Text.RegularExpressions.Regex.Escape(key) + "\"\\s*\"((?:[^\"\\\\]|\\\\.)*)\"",
				System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			return m.Success ? m.Groups[1].Value.Replace("\\\"", "\"").Replace("\\\\", "\\") : null;
		}

		/// <summary>Install folder of Le Mans Ultimate, across every Steam library.</summary>
		public static string LmuInstallDir()
		{
			string steam = SteamPath();
			if (steam == null) return null;

			// Steam library folders, found via libraryfolders.vdf.
			var libraries = new List<string> { steam };
			try
			{
				string vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
				if (File.Exists(vdf))
				{
					var m = System.Text.RegularExpressions.Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
					foreach (System.Text.RegularExpressions.Match x in m)
						libraries.Add(x.Groups[1].Value.Replace("\\\\", "\\"));
				}
			}
			catch (Exception ex) { Log.Debug("libraryfolders.vdf read failed: " + ex.Message); }

			foreach (string lib in libraries)
			{
				try
				{
					string steamapps = Path.Combine(lib, "steamapps");
					string manifest = Path.Combine(steamapps, "appmanifest_" + LmuAppId + ".acf");
					string dir = null;
					if (File.Exists(manifest))
					{
						string installdir = VdfValue(File.ReadAllText(manifest), "installdir");
						if (!string.IsNullOrEmpty(installdir))
							dir = Path.Combine(steamapps, "common", installdir);
					}
					// Without a manifest or an installdir, the default folder name is tried.
					if (dir == null) dir = Path.Combine(steamapps, "common", "Le Mans Ultimate");
					// The first library that holds the folder wins.
					if (Directory.Exists(dir)) return dir;
				}
				catch { /* try the next library */ }
			}
			return null;
		}

		/// <summary>The directory LMU writes one results XML per finished session into.</summary>
		public static string ResultsDirFor(string lmuDir)
		{
			return lmuDir == null ? null : Path.Combine(lmuDir, "UserData", "Log", "Results");
		}
	}
}
