/*
 * Holds the uploader's shared helpers: where its data lives, JSON reading and writing, per-user
 * encryption of stored keys, a size-capped log that can echo to the window, lap-time text, and the
 * per-user install with auto-start. DataDir anchors the settings and log files and creates its
 * folder on each read, so callers can write into it at once. Install copies the running executable
 * to a fixed per-user folder, then points the Run entry and a Start Menu shortcut at that copy.
 * Uninstall removes both and hands folder removal to a delayed shell command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace NorvaRo
{
	public static class AppInfo
	{
		public const string Name = "NorvaRo Uploader";
		public const string Version = "0.1.1";
		public const string DefaultApi = "https://laps.example/api/v1";
		public const string SiteUrl = "https://laps.example/";

		public static string DataDir
		{
			get
			{
				// NORVARO_DATA wins when set, so tests can redirect storage. CreateDirectory does
				// nothing for an existing folder, which makes repeated reads cheap.
				string env = Environment.GetEnvironmentVariable("NORVARO_DATA");
				string dir = !string.IsNullOrEmpty(env)
					? env
					: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorvaRo");
				Directory.CreateDirectory(dir);
				return dir;
			}
		}
	}

	public static class Json
	{
		// Large payloads need more than the default size cap.
		private static JavaScriptSerializer Ser()
		{
			// A fresh serializer per call means no instance is shared between threads. The cap is
			// 32 × 1024 × 1024 = 33,554,432 characters.
			return new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024, RecursionLimit = 64 };
		}

		public static string Write(object o) { return Ser().Serialize(o); }
		public static T Read<T>(string s) { return Ser().Deserialize<T>(s); }

		public static Dictionary<string, object> Obj(string s)
		{
			// Blank, unparsable or null-result input all become an empty dictionary, so callers
			// can read keys without null checks.
			if (string.IsNullOrWhiteSpace(s)) return new Dictionary<string, object>();
			try { return Ser().Deserialize<Dictionary<string, object>>(s) ?? new Dictionary<string, object>(); }
			catch { return new Dictionary<string, object>(); }
		}

		public static string Str(Dictionary<string, object> d, string k)
		{
			object v;
			// Non-string values convert with invariant culture, so a number 1.5 comes back as
			// "1.5" on any locale. A missing or null key gives null.
			return d != null && d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
		}

		public static bool Bool(Dictionary<string, object> d, string k)
		{
			object v;
			// Only a real JSON true counts. The string "true" or the number 1 gives false.
			return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v;
		}

		public static List<Dictionary<string, object>> List(Dictionary<string, object> d, string k)
		{
			var result = new List<Dictionary<string, object>>();
			object v;
			if (d == null || !d.TryGetValue(k, out v) || !(v is System.Collections.IEnumerable)) return result;
			// Entries that are not objects are dropped, so [1, {"a":2}] yields a single
			// dictionary.
			foreach (object o in (System.Collections.IEnumerable)v)
				if (o is Dictionary<string, object>) result.Add((Dictionary<string, object>)o);
			return result;
		}

		public static void SaveFile(string path, object o)
		{
			// The full text goes to a side file first and is then swapped in, so a crash mid-write
			// leaves the old file whole. UTF8Encoding(false) writes no byte-order mark.
			string tmp = path + ".tmp";
			File.WriteAllText(tmp, Write(o), new UTF8Encoding(false));
			// File.Replace needs an existing target, so the first save moves the side file into
			// place instead.
			if (File.Exists(path)) File.Replace(tmp, path, null);
			else File.Move(tmp, path);
		}
	}

	/// <summary>DPAPI wrapper. The key only ever decrypts for the account that stored it.</summary>
	public static class Secret
	{
		private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("laps.example/lmu-uploader");

		public static string Protect(string plain)
		{
			// Empty input is stored as null rather than as an encrypted empty string.
			if (string.IsNullOrEmpty(plain)) return null;
			byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser);
			return Convert.ToBase64String(data);
		}

		public static string Unprotect(string stored)
		{
			if (string.IsNullOrEmpty(stored)) return null;
			try
			{
				// Any failure returns null, and callers treat that as having no key. Failures
				// include bad base64, data protected under another Windows user and altered bytes.
				byte[] plain = ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser);
				return Encoding.UTF8.GetString(plain);
			}
			catch { return null; }
		}
	}

	public static class Log
	{
		private static readonly object Gate = new object();

		private static string FilePath { get { return Path.Combine(AppInfo.DataDir, "uploader.log"); } }

		/// <summary>Lines echoed to the window.</summary>
		public static event Action<string> Line;

		public static void Info(string msg) { Write("INFO ", msg, true); }
		public static void Debug(string msg) { Write("DEBUG", msg, false); }
		public static void Error(string msg, Exception e = null)
		{
			Write("ERROR", e == null ? msg : msg + ": " + e.GetType().Name + ": " + e.Message, true);
			if (e != null) Write("DEBUG", e.ToString(), false);
		}

		private static void Write(string level, string msg, bool show)
		{
			string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + level + " " + msg;
			// Rotation and the append run under the lock. The window echo runs after it, so a slow
			// handler never holds up other log writes.
			lock (Gate)
			{
				try
				{
					FileInfo fi = new FileInfo(FilePath);
					// Past 1 MiB the log becomes uploader.log.1 and replaces any older copy, so
					// disk use stays near two files of about that size.
					if (fi.Exists && fi.Length > 1024 * 1024)
					{
						string old = FilePath + ".1";
						if (File.Exists(old)) File.Delete(old);
						File.Move(FilePath, old);
					}
					File.AppendAllText(FilePath, line + Environment.NewLine);
				}
				catch { /* logging must never take the uploader down */ }
			}
			// Line is copied to a local first, so an unsubscribe between the null check and the
			// call cannot cause a null call.
			Action<string> handler = Line;
			if (show && handler != null)
			{
				try { handler(DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture) + "  " + msg); }
				catch { }
			}
		}
	}

	/// <summary>Lap time formatting.</summary>
	public static class Fmt
	{
		public static string Lap(int ms)
		{
			// For 83456 ms, m = 1 and s = 23.456, giving "1:23.456". For 65123 ms, PadLeft turns
			// "5.123" into "05.123", giving "1:05.123". For 45678 ms there is no minutes part, so
			// the result is "45.678".
			int m = ms / 60000;
			double s = (ms % 60000) / 1000.0;
			string sec = s.ToString("0.000", CultureInfo.InvariantCulture);
			return m > 0 ? m + ":" + sec.PadLeft(6, '0') : sec;
		}
	}

	/// <summary>
	/// Start-with-Windows toggle.
	///
	/// Writes the current executable to a fixed location first, because an auto-start entry pointing at
	/// Downloads or the desktop breaks the moment the file moves or a new version replaces it.
	/// </summary>
	public static class Installer
	{
		private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
		private const string RunName = "NorvaRo";

		public static string InstallDir
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", RunName); }
		}

		public static string InstalledExe { get { return Path.Combine(InstallDir, "NorvaRo.exe"); } }

		private static string Shortcut
		{
			get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "NorvaRo Uploader.lnk"); }
		}

		public static string CurrentExe { get { return System.Reflection.Assembly.GetExecutingAssembly().Location; } }

		public static bool IsInstalledCopy
		{
			// Both paths are made absolute and compared without case, so different spellings of
			// the same file still match.
			get { return string.Equals(Path.GetFullPath(CurrentExe), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase); }
		}

		public static bool Install()
		{
			try
			{
				Directory.CreateDirectory(InstallDir);
				// Any running instance is asked to exit first, because Windows refuses to
				// overwrite an executable that is running.
				Program.SignalExistingToExit();
				// The previous instance is gone, but the file system still holds its image for a moment.
				for (int i = 0; i < 20; i++)
				{
					// The copy is tried up to 20 times, 250 ms apart, for about five seconds in
					// all. The last IOException is rethrown and the outer catch logs it as an
					// install failure.
					try { File.Copy(CurrentExe, InstalledExe, true); break; }
					catch (IOException) { if (i == 19) throw; System.Threading.Thread.Sleep(250); }
				}
				// The Run entry and the shortcut both point at the installed copy, never at the
				// executable that is running now.
				SetStartWithWindows(true);
				CreateShortcut();
				Log.Info("Installed to " + InstallDir);
				return true;
			}
			catch (Exception e) { Log.Error("Install failed", e); return false; }
		}

		public static bool StartsWithWindows
		{
			get
			{
				try
				{
					using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey))
						return k != null && k.GetValue(RunName) != null;
				}
				catch { return false; }
			}
		}

		public static void SetStartWithWindows(bool on)
		{
			try
			{
				using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
				{
					// The path is quoted, so an install folder containing spaces stays a single
					// argument.
					if (on) k.SetValue(RunName, "\"" + InstalledExe + "\" --tray");
					else if (k.GetValue(RunName) != null) k.DeleteValue(RunName);
				}
			}
			catch (Exception e) { Log.Error("Could not change start-with-Windows", e); }
		}

		/// <summary>A Start Menu shortcut, so the app is findable once the Desktop copy is deleted. Best effort.</summary>
		private static void CreateShortcut()
		{
			try
			{
				// WScript.Shell is reached by late binding, so no COM interop reference is needed.
				// If the ProgID is absent, the shortcut is skipped without an error.
				Type t = Type.GetTypeFromProgID("WScript.Shell");
				if (t == null) return;
				object shell = Activator.CreateInstance(t);
				object lnk = t.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { Shortcut });
				Type lt = lnk.GetType();
				lt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { InstalledExe });
				lt.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { InstallDir });
				lt.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, lnk, new object[] { "Uploads your Le Mans Ultimate laps to laps.example" });
				lt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, lnk, null);
			}
			catch (Exception e) { Log.Debug("Shortcut not created: " + e.Message); }
		}

		/// <summary>Removes the installed copy once this process has exited. The file locks a running exe.</summary>
		public static void Uninstall()
		{
			SetStartWithWindows(false);
			try { if (File.Exists(Shortcut)) File.Delete(Shortcut); } catch { }
			string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), RunName);
			// timeout gives this process three seconds to exit, since a running exe's file stays
			// locked. The & operator runs each step even when an earlier one fails. appData is the
			// default data folder, so a NORVARO_DATA override is left in place.
			string cmd = "/c timeout /t 3 /nobreak >nul & rmdir /s /q \"" + InstallDir + "\" & rmdir /s /q \"" + appData + "\"";
			try
			{
				Process.Start(new ProcessStartInfo("cmd.exe", cmd) { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
			}
			catch (Exception e) { Log.Error("Uninstall cleanup could not start", e); }
		}
	}
}
