/*
 * Loads two lists of numeric player IDs from text files in the save folder and answers whether an
 * ID may join. Reading starts on a background task when a world is selected. It is finished after
 * item types are defined, when the code waits for that task and parses the lines into the two
 * shared lists. An empty list turns its check off. The add, remove and clear methods edit a list
 * and rewrite its whole file, keeping the header text at the top.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using static ModLoader;
using Welremex.Helpers;

[ModLoader.ModManager]
public static class BlackAndWhitelisting
{
  public static List<ulong> Whitelisted = new List<ulong>();
  public static List<ulong> Blacklisted = new List<ulong>();

  private const string whiteListDefault = "Add steam ID's to this text file to whitelist them into the server.\nIf there are no ID's in this file, whitelisting is turned off.\nID's are mostly 17 numbers long; they seem to start with a 7 often.\nYou can use a tool like steamidfinder to find the ID.\n";

  private const string blackListDefault = "Add steam ID's to this text file to blacklist from joining the server.\nIf there are no ID's in this file, blacklisting is turned off.\nID's are mostly 17 numbers long; they seem to start with a 7 often.\nYou can use a tool like steamidfinder to find the ID.\n";

  /// <summary>
  /// Set by StartReload and read by EndReload; the tuple holds null for a file that did not exist
  /// yet.
  /// </summary>
  private static Task<(string[] whitelist, string[] blacklist)> LoadTask;

  private const string WHITE_LIST_PATH = "gamedata/savegames/whitelist.txt";

  private const string BLACK_LIST_PATH = "gamedata/savegames/blacklist.txt";

  [ModCallback(EModCallbackType.AfterSelectedWorld, "welremex.server.startblackandwhitelisting")]
  private static void StartReload() => LoadTask = Task.Run(() =>
  {
    string[] whitelist = null;
    string[] blacklist = null;
    // A missing file is created with only its header text and gives null, which leaves that list
    // empty and its check off.
    if (File.Exists(WHITE_LIST_PATH))
      whitelist = File.ReadAllLines(WHITE_LIST_PATH);
    else
    {
      IOHelper.CreateDirectoryFromFile(WHITE_LIST_PATH);
      File.WriteAllText(WHITE_LIST_PATH, whiteListDefault);
    }
    if (File.Exists(BLACK_LIST_PATH))
      blacklist = File.ReadAllLines(BLACK_LIST_PATH);
    else
    {
      IOHelper.CreateDirectoryFromFile(BLACK_LIST_PATH);
      File.WriteAllText(BLACK_LIST_PATH, blackListDefault);
    }
    return (whitelist, blacklist);
  });

  [ModCallback(EModCallbackType.AfterItemTypesDefined, "welremex.server.endblackandwhitelisting")]
  private static void EndReload()
  {
    // Blocks until the background read ends; StartReload must have run first so that LoadTask is
    // set.
    LoadTask.Wait();
    (string[] item1, string[] item2) = LoadTask.Result;
    Whitelisted.Clear();
    Blacklisted.Clear();
    if (item1 != null)
    {
      for (int index = 0; index < item1.Length; ++index)
      {
        ulong result;
        // Header lines, blank lines and any other text that is not a plain unsigned integer fail
        // TryParse and are skipped, so the header written back by the Write methods never becomes
        // an ID.
        if (ulong.TryParse(item1[index], out result))
          Whitelisted.Add(result);
      }
    }
    if (item2 != null)
    {
      for (int index = 0; index < item2.Length; ++index)
      {
        ulong result;
        if (ulong.TryParse(item2[index], out result))
          Blacklisted.Add(result);
      }
    }
  }

  /// <summary>
  /// Runs both callbacks in order on the calling thread, so the lists are reloaded before this
  /// returns.
  /// </summary>
  public static void Reload()
  {
    StartReload();
    EndReload();
  }

  private static void WriteBlackList()
  {
    System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
    // The header ends with a newline, so each ID lands on its own line below it.
    stringBuilder.Append(blackListDefault);
    for (int index = 0; index < Blacklisted.Count; ++index)
      stringBuilder.AppendLine(Blacklisted[index].ToString());
    IOHelper.CreateDirectoryFromFile(BLACK_LIST_PATH);
    File.WriteAllText(BLACK_LIST_PATH, stringBuilder.ToString());
  }

  private static void WriteWhiteList()
  {
    System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
    stringBuilder.Append(whiteListDefault);
    for (int index = 0; index < Whitelisted.Count; ++index)
      stringBuilder.AppendLine(Whitelisted[index].ToString());
    IOHelper.CreateDirectoryFromFile(WHITE_LIST_PATH);
    File.WriteAllText(WHITE_LIST_PATH, stringBuilder.ToString());
  }

  public static void ClearBlackList()
  {
    Blacklisted.Clear();
    WriteBlackList();
  }

  public static void ClearWhiteList()
  {
    Whitelisted.Clear();
    WriteWhiteList();
  }

  public static void AddBlackList(ulong ID)
  {
    // An ID already present leaves the list and the file untouched.
    if (Blacklisted.Contains(ID))
      return;
    Blacklisted.Add(ID);
    WriteBlackList();
  }

  public static void AddWhiteList(ulong ID)
  {
    if (Whitelisted.Contains(ID))
      return;
    Whitelisted.Add(ID);
    WriteWhiteList();
  }

  public static void RemoveBlackList(ulong ID)
  {
    // Remove returns false when the ID is absent, so the file is rewritten only on an actual
    // change.
    if (!Blacklisted.Remove(ID))
      return;
    WriteBlackList();
  }

  public static void RemoveWhiteList(ulong ID)
  {
    if (!Whitelisted.Remove(ID))
      return;
    WriteWhiteList();
  }

  /// <summary>
  /// An empty whitelist admits everyone; otherwise only listed IDs pass.
  /// </summary>
  public static bool IsAllowedWhiteList(ulong ID) => Whitelisted.Count == 0 || Whitelisted.Contains(ID);

  /// <summary>
  /// An empty blacklist admits everyone; otherwise listed IDs are refused.
  /// </summary>
  public static bool IsAllowedBlackList(ulong ID) => Blacklisted.Count == 0 || !Blacklisted.Contains(ID);
}
