using System;
using System.IO;
using System.Threading;
using Xunit;

// The tests share environment variables (NORVARO_DATA, NORVARO_API, NORVARO_TEST_STEAMID): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorvaRo.Tests
{
	/// <summary>The stand-ins under stubs/, and a fresh data folder per test.</summary>
	public static class Stubs
	{
		/// <summary>
		/// The stubs folder sits five levels above the test output folder.
		/// </summary>
		public static readonly string Dir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
		public static readonly string ResultsDir = Path.Combine(Dir, "SteamLibrary", "steamapps", "common", "Le Mans Ultimate", "UserData", "Log", "Results");
		public static readonly string ResultsFile = Path.Combine(ResultsDir, "2026_12_10_20_15_33-47Q1.xml");

		public static string NewTempDir()
		{
			return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "norvaro-" + Guid.NewGuid().ToString("N"))).FullName;
		}

		public static string NewDataDir()
		{
			string dir = NewTempDir();
			// Points NORVARO_DATA at a fresh folder, so settings and the log start empty.
			Environment.SetEnvironmentVariable("NORVARO_DATA", dir);
			return dir;
		}

		public static void Until(Func<bool> done)
		{
			// Polls up to 400 × 100 ms = 40 s, then asserts one final time.
			for (int i = 0; i < 400 && !done(); i++) Thread.Sleep(100);
			Assert.True(done());
		}
	}
}
