// Stand-in for the engine's PlayerPrefs: string/int/float values kept in a JSON file
// (PLAYERPREFS_FILE, else playerprefs.json in the working folder), loaded on first use.
using System.Collections.Generic;
using System.IO;
using LitJson;

namespace UnityEngine
{
	public static class PlayerPrefs
	{
		static Dictionary<string, string> s_Values;

		public static string FilePath
		{
			get { return System.Environment.GetEnvironmentVariable("PLAYERPREFS_FILE") ?? "playerprefs.json"; }
		}

		static Dictionary<string, string> Values
		{
			get
			{
				if (s_Values == null)
					s_Values = File.Exists(FilePath) ? JsonMapper.ToObject<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();
				return s_Values;
			}
		}

		/// <summary>Forgets what is in memory, so the next call reads the file again (a restart).</summary>
		public static void Reload() { s_Values = null; }

		public static bool HasKey(string key) { return Values.ContainsKey(key); }
		public static void DeleteKey(string key) { Values.Remove(key); }

		public static void SetString(string key, string value) { Values[key] = value; }
		public static string GetString(string key) { return GetString(key, ""); }
		public static string GetString(string key, string defaultValue) { string v; return Values.TryGetValue(key, out v) ? v : defaultValue; }

		public static void SetInt(string key, int value) { Values[key] = value.ToString(); }
		public static int GetInt(string key) { return GetInt(key, 0); }
		public static int GetInt(string key, int defaultValue) { int v; return int.TryParse(GetString(key, null), out v) ? v : defaultValue; }

		public static void SetFloat(string key, float value) { Values[key] = value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
		public static float GetFloat(string key, float defaultValue = 0) { float v; return float.TryParse(GetString(key, null), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) ? v : defaultValue; }

		public static void Save() { File.WriteAllText(FilePath, JsonMapper.ToJson(Values)); }
	}
}
