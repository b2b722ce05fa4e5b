using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace NorvaRo
{
	/// <summary>
	/// Turns one LMU results XML into lap rows.
	///
	/// Every finished session — practice, qualifying, race — lands in UserData\Log\Results\ as its own file.
	/// The player's driver block carries its lap history, and the track, the car, the tyres and the fuel
	/// are already in the file — the app needs nothing entered.
	/// </summary>
	public static class ResultsReader
	{
		private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

		public sealed class ParseResult
		{
			public List<LapDto> Laps = new List<LapDto>();
			public int SkippedLaps;
			/// <summary>Why the file gave nothing, when it gave nothing.</summary>
			public string Note;
		}

		public static ParseResult ParseFile(string path)
		{
			XDocument doc;
			// The file is being read while the game may still hold other ones open for writing.
			using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
				doc = XDocument.Load(fs);

			var result = Parse(doc, Path.GetFileName(path));

			// The file's last-write time marks when the session ended, so no lap can be placed after it.
			DateTime modified = File.GetLastWriteTimeUtc(path);
			DateTime now = DateTime.UtcNow;
			// Whichever is earlier of the file's write time and the clock, so a file stamped ahead
			// of the system clock still cannot place a lap in the future.
			DateTime end = (modified < now ? modified : now);
			foreach (var lap in result.Laps)
			{
				DateTime at;
				// A lap keeps its own time only if it parses and lies no more than a minute past
				// the end. A missing or unreadable time, or a later one, becomes the end time.
				if (lap.set_at == null
					|| !DateTime.TryParse(lap.set_at, Inv, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out at)
					|| at > end.AddMinutes(1))
				{
					lap.set_at = end.ToString("o", Inv);
				}
			}
			return result;
		}

		public static ParseResult Parse(XDocument doc, string sourceName)
		{
			var result = new ParseResult();
			// Searched by local name through all descendants, so a namespace prefix or a wrapping
			// element does not hide the results block.
			XElement root = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "RaceResults");
			if (root == null)
			{
				result.Note = "not a results file";
				return result;
			}

			string venue = Text(root, "TrackVenue");
			string course = Text(root, "TrackCourse");
			// An empty venue falls back to the course, and only one missing both is rejected.
			string track = !string.IsNullOrEmpty(venue) ? venue : course;
			if (string.IsNullOrEmpty(track))
			{
				result.Note = "no track name";
				return result;
			}
			// The course is used as the layout only when a venue name is present too.
			string layout = !string.IsNullOrEmpty(course) && !string.IsNullOrEmpty(venue) ? course : "DEFAULT";

			string gameVersion = Text(root, "GameVersion");
			DateTime? fileDate = Epoch(Text(root, "DateTime"));

			foreach (XElement sessionEl in root.Elements())
			{
				string sessionType = SessionType(sessionEl.Name.LocalName);
				if (sessionType == null) continue;

				var drivers = sessionEl.Elements().Where(e => e.Name.LocalName == "Driver").ToList();
				if (drivers.Count == 0) continue;

				// A session without its own parseable start time uses the file-level one. Both may
				// be null.
				DateTime? sessionStart = Epoch(Text(sessionEl, "DateTime")) ?? fileDate;

				XElement player = drivers.FirstOrDefault(d => Text(d, "isPlayer") == "1");
				if (player == null) continue;

				string car = First(Text(player, "CarType"), Text(player, "VehName"));
				string carClass = Text(player, "CarClass");
				if (string.IsNullOrEmpty(car) || string.IsNullOrEmpty(carClass))
				{
					result.SkippedLaps++;
					continue;
				}

				foreach (XElement lap in player.Elements().Where(e => e.Name.LocalName == "Lap"))
				{
					LapDto row = ParseLap(lap, track, layout, car, carClass, sessionType, gameVersion,
						sessionStart, sourceName);
					if (row == null) { result.SkippedLaps++; continue; }
					result.Laps.Add(row);
				}
			}
			return result;
		}

		private static LapDto ParseLap(XElement lap, string track, string layout, string car, string carClass,
			string sessionType, string gameVersion, DateTime? sessionStart, string source)
		{
			// No full lap time, no upload.
			double lapSec;
			// The lap's element text is the full lap time in seconds. Anything unparseable, zero
			// or negative drops the lap.
			if (!double.TryParse((lap.Value ?? "").Trim(), NumberStyles.Float, Inv, out lapSec) || lapSec <= 0)
				return null;

			double? s1 = Attr(lap, "s1");
			double? s2 = Attr(lap, "s2");
			double? s3 = Attr(lap, "s3");
			if (s1 == null || s1 <= 0) return null;

			// Rounded to whole milliseconds, e.g. 92.3456 s gives 92346.
			int lapMs = (int)Math.Round(lapSec * 1000.0);
			int s1Ms = (int)Math.Round(s1.Value * 1000.0);

			// S2 is taken as its own sector when the three sectors add up to the lap, as a crossing time
			// when it lies between S1 and the lap time, and otherwise as its own sector again.
			// S3 is always what remains of the lap.
			int s2Ms, s3Ms;
			// Worked example with S1 = 30.1 and lap = 92.0. If S2 = 31.2 and S3 = 30.7, the sum is
			// 92.0, so S2 is a sector of 31200 ms. If S2 = 61.3 with no S3, it is a crossing,
			// giving 31200 ms. In both cases S3 = 92000 - 30100 - 31200 = 30700.
			if (s2 != null && s3 != null && Math.Abs(s1.Value + s2.Value + s3.Value - lapSec) < 0.02)
				s2Ms = (int)Math.Round(s2.Value * 1000.0);            // per-sector
			else if (s2 != null && s2.Value > s1.Value && s2.Value < lapSec)
				s2Ms = (int)Math.Round((s2.Value - s1.Value) * 1000.0); // crossing time
			else if (s2 != null && s2.Value > 0)
				s2Ms = (int)Math.Round(s2.Value * 1000.0);            // per-sector
			else
				return null;

			s3Ms = lapMs - s1Ms - s2Ms;
			// Every sector must be at least one second. This also drops laps whose first two
			// sectors already reach or pass the lap time, leaving S3 negative.
			if (s3Ms < 1000 || s2Ms < 1000 || s1Ms < 1000) return null;

			string setAt = null;
			double? et = Attr(lap, "et");
			// The lap time stays null without a session start or a positive elapsed time, and
			// ParseFile then stamps the file end time.
			if (sessionStart != null && et != null && et > 0)
				setAt = sessionStart.Value.AddSeconds(et.Value).ToString("o", Inv);

			var extra = new Dictionary<string, object>
			{
				{ "source",   "results_xml" },
				{ "file",     source },
			};
			string num = (string)lap.Attribute("num");       if (num != null) extra["lap_num"] = num;
			string fuel = (string)lap.Attribute("fuel");     if (fuel != null) extra["fuel"] = fuel;
			string top  = (string)lap.Attribute("topspeed"); if (top != null) extra["top_speed"] = top;
			string tyreF = (string)lap.Attribute("fcompound"); if (tyreF != null) extra["tyre_front"] = tyreF;
			string tyreR = (string)lap.Attribute("rcompound"); if (tyreR != null) extra["tyre_rear"] = tyreR;
			if ((string)lap.Attribute("pit") == "1") extra["pit_lap"] = true;

			return new LapDto
			{
				track = track,
				layout = layout,
				car = car,
				car_class = carClass,
				lap_ms = lapMs,
				s1_ms = s1Ms,
				s2_ms = s2Ms,
				s3_ms = s3Ms,
				valid = true,
				session_type = sessionType,
				game_version = gameVersion,
				set_at = setAt,
				extra = extra,
			};
		}

		/// <summary>The element's own name is the session type.</summary>
		private static string SessionType(string elementName)
		{
			// Case-insensitive prefix match, so numbered elements such as Practice1 or Race2 still
			// map.
			string n = elementName.ToUpperInvariant();
			if (n.StartsWith("PRACTICE")) return "PRACTICE";
			if (n.StartsWith("QUALIFY"))  return "QUALIFY";
			if (n.StartsWith("WARMUP"))   return "WARMUP";
			// The root's own name also starts with RACE, so it is excluded by name.
			if (n.StartsWith("RACE") && n != "RACERESULTS") return "RACE";
			if (n.StartsWith("TESTDAY") || n.StartsWith("HOTLAP")) return "HOTLAP";
			return null;
		}

		private static string Text(XElement parent, string name)
		{
			XElement e = parent.Elements().FirstOrDefault(x => x.Name.LocalName == name);
			// Null when the child is absent. An empty child gives an empty string, which callers
			// treat like missing.
			return e == null ? null : e.Value.Trim();
		}

		private static double? Attr(XElement e, string name)
		{
			string v = (string)e.Attribute(name);
			double d;
			// Null both when the attribute is absent and when it is not an invariant-culture
			// number.
			return v != null && double.TryParse(v, NumberStyles.Float, Inv, out d) ? (double?)d : null;
		}

		/// <summary>Unix seconds → UTC. Missing or implausibly small values give null.</summary>
		private static DateTime? Epoch(string s)
		{
			long t;
			// Non-numeric values and values below the cutoff give null, so a zero or placeholder
			// timestamp never becomes a start time.
			if (string.IsNullOrEmpty(s) || !long.TryParse(s, NumberStyles.Integer, Inv, out t) || t < 1000000000)
				return null;
			return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(t);
		}

		private static string First(params string[] xs)
		{
			foreach (string x in xs) if (!string.IsNullOrEmpty(x)) return x;
			return null;
		}
	}
}
