using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace NorvaRo
{
	/// <summary>One lap as the site takes it: the field names are the JSON the upload sends.</summary>
	public sealed class LapDto
	{
		public string track;
		public string layout;
		public string car;
		public string car_class;
		public int lap_ms;
		public int s1_ms;
		public int s2_ms;
		public int s3_ms;
		public bool valid;
		public string session_type;
		public string game_version;
		public string set_at;
		public Dictionary<string, object> extra;
	}

	/// <summary>The lap site's API. A failed call throws, so the caller keeps the file for a later try.</summary>
	public static class Api
	{
		/// <summary>Links a Steam account to the site and returns its new key.</summary>
		public static string Register(string api, SteamUser user)
		{
			// Registering sends no key, so the request goes without an Authorization header.
			var answer = Post(api + "/register", null, new Dictionary<string, object> { { "steam_id", user.SteamId }, { "persona", user.Persona } });
			string key = Json.Str(answer, "key");
			// An empty key counts as none, and the site's reason goes into the exception.
			if (string.IsNullOrEmpty(key)) throw new IOException("the site gave no key: " + Json.Str(answer, "error"));
			return key;
		}

		/// <summary>Uploads laps; returns the site's pill for each, in order.</summary>
		public static List<string> Laps(string api, string key, List<LapDto> laps)
		{
			var answer = Post(api + "/laps", key, new Dictionary<string, object> { { "app_version", AppInfo.Version }, { "laps", laps } });
			if (!Json.Bool(answer, "ok")) throw new IOException("the site refused the laps: " + Json.Str(answer, "error"));
			// One pill per lap object in the answer, kept in the order the site lists them.
			return Json.List(answer, "laps").Select(l => Json.Str(l, "pill")).ToList();
		}

		/// <summary>
		/// A null key sends no Authorization header. A network failure with no response still
		/// throws, and the caller treats that as a failed upload.
		/// </summary>
		private static Dictionary<string, object> Post(string url, string key, object body)
		{
			var req = (HttpWebRequest)WebRequest.Create(url);
			req.Method = "POST";
			req.ContentType = "application/json";
			if (key != null) req.Headers[HttpRequestHeader.Authorization] = "Bearer " + key;
			byte[] data = Encoding.UTF8.GetBytes(Json.Write(body));
			// The request stream is closed before GetResponse, so the whole body has been sent
			// first.
			using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
			WebResponse resp;
			// An error status still carries the site's JSON, with the reason in "error".
			try { resp = req.GetResponse(); }
			catch (WebException e) when (e.Response != null) { resp = e.Response; }
			using (resp)
			using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
				return Json.Obj(r.ReadToEnd());
		}
	}
}
