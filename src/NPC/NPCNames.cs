/*
 * Produces NPC display names: a default name derived only from the NPC's id, which mod callbacks
 * may replace through OnGenerateNPCName.
 */
using System;

namespace NPC
{
	public static class NPCNames
	{
		public static int UpdateSendRadius = 180;

		public static string[] FirstNames = new string[]
		{
			"Ada", "Alden", "Alma", "Ansel", "Aria", "Arlo", "Bea", "Bram", "Cara", "Cedric",
			"Clara", "Colm", "Dara", "Doran", "Edda", "Edwin", "Elsa", "Emrys", "Faye", "Finn",
			"Greta", "Gideon", "Hana", "Hugo", "Ida", "Ivo", "Jana", "Jory", "Kara", "Kellan",
			"Lena", "Leif", "Mara", "Milo", "Nell", "Noll", "Orla", "Osric", "Petra", "Piers",
			"Rhea", "Rolf", "Sana", "Soren", "Tilda", "Tobin", "Una", "Ulric", "Vera", "Wren"
		};

		public static string[] LastNames = new string[]
		{
			"Ashdown", "Barrow", "Blackwood", "Brook", "Carter", "Cobb", "Dale", "Fenwick", "Fletcher", "Ford",
			"Glover", "Hale", "Harrow", "Hill", "Holt", "Kemp", "Lark", "Marsh", "Mason", "Miller",
			"Moss", "Oakes", "Pike", "Reed", "Rowe", "Sawyer", "Shaw", "Stone", "Thatcher", "Wells"
		};

		/// <summary>
		/// Mutable data passed to OnGenerateNPCName; handlers read the colony, id and IsLoading and
		/// may overwrite Name.
		/// </summary>
		public class NamingContext
		{
			public Colony Colony;
			public NPCID ID;
			public bool IsLoading;
			public string Name;
		}

		public static string GetName(Colony colony, NPCID id)
		{
			return Generate(colony, id, false);
		}

		public static string GetNameLoading(Colony colony, NPCID id)
		{
			return Generate(colony, id, true);
		}

		/// <summary>
		/// Name starts as the default, so handlers that leave it alone keep that name; a handler
		/// that sets it to null, empty or whitespace also gets the default back.
		/// </summary>
		private static string Generate(Colony colony, NPCID id, bool isLoading)
		{
			NamingContext context = new NamingContext
			{
				Colony = colony,
				ID = id,
				IsLoading = isLoading,
				Name = GetDefaultName(id)
			};
			ModLoader.Callbacks.OnGenerateNPCName.Invoke(context);
			return string.IsNullOrWhiteSpace(context.Name) ? GetDefaultName(id) : context.Name;
		}

		public static string GetDefaultName(NPCID id)
		{
			// Seeding with the id makes both draws repeatable, so the same id gives the same name
			// on every call. With 50 first names and 30 last names there are 1500 combinations, so
			// distinct ids can share a name.
			Random random = new Random(id.id);
			return FirstNames[random.Next(FirstNames.Length)] + " " + LastNames[random.Next(LastNames.Length)];
		}
	}
}
