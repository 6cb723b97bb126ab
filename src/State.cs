/*
 * Keeps the mod's saved progress in one SaveData instance, S, and moves it to and from JSON with
 * System.Text.Json. Load always replaces S, falling back to a fresh instance for empty, unreadable
 * or literal null input. It then restores any lists or strings that the JSON set to null. Save
 * serialises whatever S currently holds, and Clear resets it.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace EndOfTheWorld
{
	internal sealed class SaveData
	{
		public int V { get; set; } = 1;
		public bool Active { get; set; }
		public bool Started { get; set; }
		public int StartElapsed { get; set; }
		public int LastElapsed { get; set; }
		/// <summary>
		/// Property initialisers also serve as defaults for fields missing from older JSON, so a
		/// save without ArcDay loads as day 1.
		/// </summary>
		public int ArcDay { get; set; } = 1;
		public int NightsSurvived { get; set; }
		public List<string> Recruits { get; set; } = new();
		public List<int> Generators { get; set; } = new();
		public List<string> RaidedForts { get; set; } = new();
		/// <summary>-100 = not bribed.</summary>
		public int BribedDay { get; set; } = -100;
		public string Outcome { get; set; } = "";
		public List<string> LootTaken { get; set; } = new();
		public string Ending { get; set; } = "";
		public int Kills { get; set; }
		public int ZombiesDown { get; set; }
		public int Helped { get; set; }
		public int TimesEnded { get; set; }
		public int EndingDay { get; set; }
	}

	internal static class State
	{
		/// <summary>
		/// Never writes every property, including defaults and nulls.
		/// </summary>
		static readonly JsonSerializerOptions Opts = new()
		{
			DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never,
		};

		public static SaveData S = new SaveData();

		public static void Load(string json)
		{
			S = new SaveData();
			if (string.IsNullOrEmpty(json)) return;
			// Deserialize returns null for the JSON literal null, hence the fallback.
			try { S = JsonSerializer.Deserialize<SaveData>(json, Opts) ?? new SaveData(); }
			catch (System.Exception e) { EotwCore.Warn("Saved state could not be read, starting clean: " + e.Message); S = new SaveData(); }
			// Explicit nulls in the JSON would override the initialisers, so these are restored
			// and callers can use the collections without null checks.
			S.Recruits ??= new(); S.Generators ??= new(); S.RaidedForts ??= new(); S.LootTaken ??= new(); S.Outcome ??= ""; S.Ending ??= "";
		}

		public static string Save() => JsonSerializer.Serialize(S, Opts);
		public static void Clear() => S = new SaveData();
	}
}
