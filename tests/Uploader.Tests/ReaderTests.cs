/*
 * Checks the Steam and game lookup, lap reading, settings round trips and log rotation against the
 * files under Stubs.Dir, each with a fresh data folder where one is needed.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace NorvaRo.Tests
{
	public class ReaderTests
	{
		[Fact]
		public void FindsTheSignedInDriverAndTheGameInTheSecondLibrary()
		{
			string cwd = Environment.CurrentDirectory;
			// SteamLocator runs with the working directory at Stubs.Dir; the finally block puts
			// back the old one for the tests after.
			Environment.CurrentDirectory = Stubs.Dir;
			try
			{
				SteamUser user = SteamLocator.CurrentUser();
				Assert.Equal("76561198000000002", user.SteamId);
				Assert.Equal("Second Driver", user.Persona);
				// Both sides are compared as full paths.
				Assert.Equal(Stubs.ResultsDir, Path.GetFullPath(SteamLocator.ResultsDirFor(SteamLocator.LmuInstallDir())));
			}
			finally { Environment.CurrentDirectory = cwd; }
		}

		[Fact]
		public void ReadsThePlayersCompleteLapsFromAResultsFile()
		{
			ResultsReader.ParseResult r = ResultsReader.ParseFile(Stubs.ResultsFile);
			// The file has three player laps: one incomplete is skipped and counted, and the other
			// two come back in file order.
			Assert.Equal(1, r.SkippedLaps);
			Assert.Equal(new[] { 206300, 205950 }, r.Laps.Select(l => l.lap_ms));
			LapDto lap = r.Laps[0];
			Assert.Equal(new[] { "Circuit de la Sarthe", "24h Circuit", "Toyota GR010 Hybrid", "Hypercar", "QUALIFY" },
				new[] { lap.track, lap.layout, lap.car, lap.car_class, lap.session_type });
			Assert.Equal(new[] { 41210, 79654, 85436 }, new[] { lap.s1_ms, lap.s2_ms, lap.s3_ms });
			// Both sides are compared in UTC, so the check does not depend on the machine's time
			// zone.
			Assert.Equal(new DateTime(2026, 12, 10, 20, 22, 50, 800, DateTimeKind.Utc), DateTime.Parse(lap.set_at).ToUniversalTime());
		}

		[Fact]
		public void TakesSectorTwoAsACrossingTimeAndNotesAFileThatIsNoResults()
		{
			// No layout and no session element: the reader falls back to "DEFAULT", and the Race
			// element gives "RACE".
			var doc = XDocument.Parse("<rFactorXML><RaceResults><TrackCourse>Spa</TrackCourse><Race><Driver><isPlayer>1</isPlayer>"
				+ "<VehName>Car</VehName><CarClass>GT3</CarClass><Lap s1=\"40.000\" s2=\"100.000\" s3=\"45.000\">140.000</Lap></Driver></Race></RaceResults></rFactorXML>");
			LapDto lap = ResultsReader.Parse(doc, "spa.xml").Laps.Single();
			Assert.Equal(new[] { "Spa", "DEFAULT", "Car", "RACE" }, new[] { lap.track, lap.layout, lap.car, lap.session_type });
			// The s2 attribute is the crossing time: s1 40.000 gives 40000, s2 100.000 - 40.000
			// gives 60000, and s3 comes from the lap, 140.000 - 100.000 = 40000, with the s3
			// attribute of 45.000 left aside.
			Assert.Equal(new[] { 40000, 60000, 40000 }, new[] { lap.s1_ms, lap.s2_ms, lap.s3_ms });

			Assert.Equal("not a results file", ResultsReader.Parse(XDocument.Parse("<Other/>"), "other.xml").Note);
		}

		[Fact]
		public void SettingsComeBackFromTheDataFolderAndNameTheApi()
		{
			Stubs.NewDataDir();
			var s = new Settings { BaselineTicksUtc = 42, ApiBase = "http://localhost:9/api/" };
			// Saved as "Race.XML" and read back below as "race.xml": file names in Processed match
			// without regard to case.
			s.Processed["Race.XML"] = 7;
			s.Accounts["76561198000000002"] = new Account { Key = Secret.Protect("site-key") };
			s.Save();

			Settings back = Settings.Load();
			Assert.Equal(42, back.BaselineTicksUtc);
			Assert.Equal(7, back.Processed["race.xml"]);
			Assert.Equal("site-key", Secret.Unprotect(back.Accounts["76561198000000002"].Key));
			// The trailing slash of ApiBase is dropped, and NORVARO_API overrides it even on
			// settings already loaded.
			Assert.Equal("http://localhost:9/api", back.Api);
			Environment.SetEnvironmentVariable("NORVARO_API", "http://localhost:8/v1/");
			Assert.Equal("http://localhost:8/v1", back.Api);
			Environment.SetEnvironmentVariable("NORVARO_API", null);
		}

		[Fact]
		public void TheLogRotatesPastOneMegabyte()
		{
			string log = Path.Combine(Stubs.NewDataDir(), "uploader.log");
			// One byte over 1 MiB, so the next line written moves the file to .1 and starts a new
			// one.
			File.WriteAllText(log, new string('x', 1024 * 1024 + 1));
			Log.Info("after rotation");
			Assert.True(new FileInfo(log + ".1").Length > 1024 * 1024);
			Assert.EndsWith(" INFO  after rotation" + Environment.NewLine, File.ReadAllText(log));
		}
	}
}
