/*
 * Looks up localized strings by locale and key in three sections: sentences, item type names and
 * item type uses. Each locale's table is loaded from every JSON file under its folder, the first
 * time that locale is asked for, and then cached. Any lookup missing from the asked locale falls
 * back to the default locale, then to the key or type name itself. LocaleRequest sends a client
 * the whole table for its locale. CheckCoverage writes a report of keys in the default locale that
 * other locales lack.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Shared.Networking;
using Welremex;

public static class Localization
{
	public const string DefaultLocale = "en-US";

	public const string LocalizationFolder = "gamedata/localization/";

	/// <summary>
	/// Locale names are cached case-insensitively, so "en-us" and "en-US" share one table.
	/// </summary>
	private static readonly ConcurrentDictionary<string, LocaleTable> Locales = new ConcurrentDictionary<string, LocaleTable>(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Returned for locales with no folder or an invalid name. It is not cached, so a folder added
	/// later is picked up on a later lookup.
	/// </summary>
	private static readonly LocaleTable EmptyTable = new LocaleTable();

	public static string GetSentence(string locale, string key)
	{
		return TryGetSentence(locale, key, out string sentence) ? sentence : key;
	}

	public static string GetSentenceFormat(string locale, string key, params object[] args)
	{
		if (TryGetSentence(locale, key, out string sentence))
		{
			// When a sentence is found, it is used as a format string for the given arguments.
			return string.Format(sentence, args);
		}
		if (args == null || args.Length == 0)
		{
			return key;
		}
		// When no sentence is found, the key is returned with the arguments appended: key "x" with
		// args 3 and 4 gives "x: 3, 4".
		return key + ": " + string.Join(", ", args);
	}

	public static bool TryGetSentence(string locale, string key, out string sentence)
	{
		return TryGetEntry(locale, key, ELocaleSection.Sentences, out sentence);
	}

	public static string GetType(string locale, ItemTypes.ItemType type)
	{
		if (type == null)
		{
			return string.Empty;
		}
		return TryGetEntry(locale, type.Name, ELocaleSection.Types, out string name) ? name : type.Name;
	}

	public static bool TryGetTypeUse(string locale, ItemTypes.ItemType type, out string typeUse)
	{
		if (type == null)
		{
			typeUse = null;
			return false;
		}
		return TryGetEntry(locale, type.Name, ELocaleSection.TypeUses, out typeUse);
	}

	public static void LocaleRequest(Players.Player player, ByteReader data)
	{
		string locale = data.ReadString();
		// The requested locale is stored on the player as sent, even if no table exists for it.
		player.LastKnownLocale = locale;
		LocaleTable table = GetTable(locale);
		using (ByteBuilder b = ByteBuilder.Get())
		{
			b.Write(ClientMessageType.ReceiveLocalization);
			b.Write(locale);
			// Sections are sent in enum order, each as a count followed by key/value pairs. The
			// client must read them in that same order.
			for (int i = 0; i < table.Sections.Length; i++)
			{
				Dictionary<string, string> section = table.Sections[i];
				b.WriteVariable(section.Count);
				foreach (KeyValuePair<string, string> entry in section)
				{
					b.Write(entry.Key);
					b.Write(entry.Value);
				}
			}
			NetworkWrapper.Send(b, player);
		}
	}

	public static void CheckCoverage()
	{
		// Only subfolder names that pass IsValidLocaleName are checked. They are sorted ordinally
		// so the report has a stable order.
		string[] localeNames = Directory.Exists(LocalizationFolder)
			? Directory.GetDirectories(LocalizationFolder).Select(Path.GetFileName).Where(IsValidLocaleName).OrderBy(name => name, StringComparer.Ordinal).ToArray()
			: new string[0];
		if (localeNames.Length == 0)
		{
			Log.Write("No localization files found in " + LocalizationFolder);
			return;
		}
		LocaleTable reference = GetTable(DefaultLocale);
		StringBuilder report = new StringBuilder();
		foreach (string localeName in localeNames)
		{
			if (string.Equals(localeName, DefaultLocale, StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			LocaleTable table = GetTable(localeName);
			int missingCount = 0;
			int totalCount = 0;
			for (int i = 0; i < reference.Sections.Length; i++)
			{
				foreach (string key in reference.Sections[i].Keys.OrderBy(key => key, StringComparer.Ordinal))
				{
					totalCount++;
					// A key counts as missing only when the locale itself lacks it. The
					// default-locale fallback used at lookup time is not applied here.
					if (!table.Sections[i].ContainsKey(key))
					{
						missingCount++;
						report.AppendLine(localeName + "\t" + (ELocaleSection)i + "\t" + key);
					}
				}
			}
			Log.Write(string.Format("Locale {0}: {1} of {2} entries of {3} missing", localeName, missingCount, totalCount, DefaultLocale));
		}
		string reportPath = "debug/localization/coverage.txt";
		Directory.CreateDirectory(Path.GetDirectoryName(reportPath));
		// The report is rewritten on each run as tab-separated lines of locale, section and key.
		File.WriteAllText(reportPath, report.ToString());
		Log.Write("Wrote missing locale entries to " + reportPath);
	}

	private static bool TryGetEntry(string locale, string key, ELocaleSection section, out string value)
	{
		if (key != null)
		{
			if (GetTable(locale).Sections[(int)section].TryGetValue(key, out value))
			{
				return true;
			}
			// Second lookup in the default locale. When locale is already the default, this
			// repeats the same table and finds nothing new.
			if (GetTable(DefaultLocale).Sections[(int)section].TryGetValue(key, out value))
			{
				return true;
			}
		}
		value = null;
		return false;
	}

	private static LocaleTable GetTable(string locale)
	{
		if (string.IsNullOrEmpty(locale))
		{
			locale = DefaultLocale;
		}
		if (Locales.TryGetValue(locale, out LocaleTable table))
		{
			return table;
		}
		// The name check allows only ASCII letters, digits, '-' and '_'. A name with '.', '/' or
		// '\' can therefore not point outside a single folder directly under LocalizationFolder.
		if (!IsValidLocaleName(locale) || !Directory.Exists(LocalizationFolder + locale))
		{
			return EmptyTable;
		}
		// GetOrAdd may run LoadTable more than once when two threads race, but only one result is
		// stored.
		return Locales.GetOrAdd(locale, LoadTable);
	}

	private static bool IsValidLocaleName(string locale)
	{
		return !string.IsNullOrEmpty(locale) && locale.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');
	}

	private static LocaleTable LoadTable(string locale)
	{
		LocaleTable table = new LocaleTable();
		// Files load in ordinal path order. A key defined in more than one file keeps the value
		// from the file that loads last.
		foreach (string path in Directory.GetFiles(LocalizationFolder + locale, "*.json", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.Ordinal))
		{
			try
			{
				JObject root = JObject.Parse(File.ReadAllText(path));
				AddEntries(table.Sections[(int)ELocaleSection.Sentences], root["sentences"], null);
				AddEntries(table.Sections[(int)ELocaleSection.Types], root["types"], null);
				AddEntries(table.Sections[(int)ELocaleSection.TypeUses], root["typeuses"], null);
			}
			catch (Exception e)
			{
				Log.WriteException("Failed to load localization file " + path + ":", e);
			}
		}
		return table;
	}

	private static void AddEntries(Dictionary<string, string> section, JToken token, string prefix)
	{
		if (token == null)
		{
			return;
		}
		if (token is JObject group)
		{
			foreach (JProperty property in group.Properties())
			{
				// Nested objects flatten into dotted keys: {"menu": {"quit": "Quit"}} becomes
				// "menu.quit" = "Quit".
				AddEntries(section, property.Value, prefix == null ? property.Name : prefix + "." + property.Name);
			}
		}
		else if (prefix != null)
		{
			// Leaf values that are not strings are stored as their JSON text. A top-level leaf
			// with no key is ignored.
			section[prefix] = token.Type == JTokenType.String ? (string)token : token.ToString();
		}
	}

	private enum ELocaleSection
	{
		Sentences,
		Types,
		TypeUses
	}

	private class LocaleTable
	{
		public readonly Dictionary<string, string>[] Sections = new Dictionary<string, string>[]
		{
			new Dictionary<string, string>(),
			new Dictionary<string, string>(),
			new Dictionary<string, string>()
		};
	}
}
