/*
 * Draws a server setup menu with Unity IMGUI in a 300-pixel column on the right of the screen. It
 * takes the user from hosting settings, to creating or picking a world, to per-world mod settings,
 * and then starts the world. Each page's draw method runs on every OnGUI pass but returns early
 * unless MenuState matches its page, so MenuState alone decides what is shown. NewWorldOptions,
 * LoadWorldOptions, WorldName and ModLoadingState carry choices from page to page and are cleared
 * on going back or after a successful start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Chatting;
using Chatting.Commands;
using static ModLoader;
using Welremex;
using Welremex.Helpers;
using static ServerManager;
using Shared;
using Shared.Options;
using UnityEngine;

public class UnityServerSetupIMGUI : MonoBehaviour
{
    /// <summary>
    /// Invoked in list order on every OnGUI pass, and Start fills it with the four page draws, so a
    /// new page needs both an EMenuState value and an entry here.
    /// </summary>
    public List<Action> OnGUIActions;
    public EMenuState MenuState;
    public GameObject IngameMenu;

    private NewWorldOptions NewWorldOptions;
    private LoadWorldOptions LoadWorldOptions;
    private Vector2 ScrollPosition;
    /// <summary>
    /// Save folder names, newest first, built lazily by DrawSelectWorld and set back to null only
    /// after a world starts successfully.
    /// </summary>
    private string[] LoadWorldList;
    /// <summary>
    /// Loaded lazily for the current WorldName in DrawModSettings, where null means "not loaded
    /// yet".
    /// </summary>
    private ModLoadingState ModLoadingState;
    /// <summary>
    /// Names the folder under gamedata/savegames/ used for mod settings, backups and serializing
    /// mod choices.
    /// </summary>
    private string WorldName;


    /// <summary>
    /// WorldActive and Ignore have no draw method in OnGUIActions, so in those states the column is
    /// empty.
    /// </summary>
    public enum EMenuState
    {
        Overview,
        GenerateWorld,
        SelectWorld,
        ModSettings,
        WorldActive,
        Ignore
    }


    private void Start()
    {
        OnGUIActions = new List<Action>
         {
             DrawOverView,
             DrawGenerateWorld,
             DrawSelectWorld,
             DrawModSettings
         };
    }


    private void OnGUI()
    {
        var width = 300;
        // The area starts at Screen.width - 300, so on a 1920-pixel-wide screen it spans x 1620 to
        // 1920 at full height.
        using (new GUILayout.AreaScope(new Rect(Screen.width - width, 0, width, Screen.height)))
        {
            using (var scope = new GUILayout.ScrollViewScope(ScrollPosition, GUILayout.Width(width)))
            {
                for (int i = 0; i < OnGUIActions.Count; i++) OnGUIActions[i]();

                // Storing the scroll offset back carries it to the next frame; without this the
                // view would snap to the top each frame.
                ScrollPosition = scope.scrollPosition;
            }
        }
    }

    private void Update()
    {
        if (NetworkWrapper.Network != null)
        {
            // Disabling the MonoBehaviour stops both Update and OnGUI, so the menu disappears once
            // a network exists.
            enabled = false;
        }
    }


    private void DrawOverView()
    {
        if (MenuState != EMenuState.Overview) return;

        GUILayout.Label("Server name:");
        HostingSettings.ServerName = GUILayout.TextField(HostingSettings.ServerName);

        GUILayout.Label("Hosting type:");
        // The three toggles act as radio buttons: each shows checked when it matches NetworkType,
        // and clicking one assigns its type, while clicking the checked one returns false and
        // changes nothing.
        if (GUILayout.Toggle(HostingSettings.NetworkType == EServerNetworkType.SteamOnline, "Steam Public / Online")) HostingSettings.NetworkType = EServerNetworkType.SteamOnline;
        if (GUILayout.Toggle(HostingSettings.NetworkType == EServerNetworkType.SteamNonPublic, "Steam Non-Public / LAN")) HostingSettings.NetworkType = EServerNetworkType.SteamNonPublic;
        if (GUILayout.Toggle(HostingSettings.NetworkType == EServerNetworkType.LocalHost, "Singleplayer")) HostingSettings.NetworkType = EServerNetworkType.LocalHost;

        GUILayout.Label("Local adapter IP:");
        HostingSettings.ServerIP = GUILayout.TextField(HostingSettings.ServerIP);

        GUILayout.Label("Player password:");
        HostingSettings.ServerPassword = GUILayout.PasswordField(HostingSettings.ServerPassword, '*');

        GUILayout.Label("Remote management password:");
        HostingSettings.RCONPassword = GUILayout.PasswordField(HostingSettings.RCONPassword, '*');

        GUILayout.Label(string.Format("Max player count: {0}", HostingSettings.MaxPlayerCount));
        // The slider returns a float and the cast truncates it, keeping the count between 1 and
        // 32.
        HostingSettings.MaxPlayerCount = (int)GUILayout.HorizontalSlider(HostingSettings.MaxPlayerCount, 1, 32);

        GUILayout.Label("Server port");
        // A port of 0 is shown as an empty field, and the field accepts at most 5 characters.
        string portStr = HostingSettings.ServerGamePort == 0 ? "" : HostingSettings.ServerGamePort.ToString();
        portStr = GUILayout.TextField(portStr, 5);
        // Text such as "70000" fails ushort parsing and is not empty, so the previous port is
        // kept; typing "0" stores 0, the same as clearing the field.
        if (ushort.TryParse(portStr, out ushort port))
        {
            HostingSettings.ServerGamePort = port;
        }
        else if (portStr == "")
        {
            HostingSettings.ServerGamePort = 0;
        }

        GUILayout.Space(20);
        if (GUILayout.Button("Generate a world"))
        {
            // The state only changes and the settings are only serialized when CheckServerLock
            // returns true.
            if (ServerManager.CheckServerLock())
            {
                MenuState = EMenuState.GenerateWorld;
                HostingSettings.Serialize();
            }
        }
        else if (GUILayout.Button("Load a world"))
        {
            if (ServerManager.CheckServerLock())
            {
                MenuState = EMenuState.SelectWorld;
                HostingSettings.Serialize();
            }
        }
        else if (GUILayout.Button("Exit to desktop"))
        {
            Welremex.Application.QueueKill();
        }
    }

    private void DrawGenerateWorld()
    {
        if (MenuState != EMenuState.GenerateWorld) return;
        if (NewWorldOptions == null)
        {
            // Defaults are created on the first frame of this page and kept until Back or a
            // successful start.
            NewWorldOptions = NewWorldOptions.GetDefault();
        }

        GUILayout.Label("World name:");
        string tempName = GUILayout.TextField(NewWorldOptions.WorldName);
        // An edit is rejected if any character is not an ASCII letter or digit, so typing a space
        // after "my" keeps "my"; an empty name passes here and is caught by the IsNullOrWhiteSpace
        // check below.
        if (IsAlphaNumeric(tempName)) NewWorldOptions.WorldName = tempName;

        GUILayout.Label("Seed:");
        NewWorldOptions.Seed = GUILayout.TextField(NewWorldOptions.Seed);

        GUILayout.Label("Difficulty:");
        List<string> keys = ServerSettings.DifficultyOptions.Presets.Select(pres => pres.Key).ToList();
        // The grid is rebuilt each frame from the preset keys, three per row, and the chosen index
        // is mapped back to its key.
        int selected = GUILayout.SelectionGrid(keys.FindIndex(pres => pres == NewWorldOptions.DifficultyKey), keys.ToArray(), 3);
        NewWorldOptions.DifficultyKey = keys[selected];

        NewWorldOptions.DifficultyIsLocked = GUILayout.Toggle(NewWorldOptions.DifficultyIsLocked, "Difficulty Locked");
        GUILayout.Space(20);
        if (GUILayout.Button("Back"))
        {
            NewWorldOptions = null;
            MenuState = EMenuState.Overview;
        }
        else
        {
            if (string.IsNullOrWhiteSpace(NewWorldOptions.WorldName))
            {
                GUILayout.Label("World name invalid! Enter one please.");
            }
            else if (Directory.Exists("gamedata/savegames/" + NewWorldOptions.WorldName))
            {
                GUILayout.Label("World by that name already exists!");
            }
            else
            {
                if (GUILayout.Button("Create world"))
                {
                    // NewWorldOptions stays non-null, which makes DrawModSettings call
                    // InitializeNewWorld.
                    WorldName = NewWorldOptions.WorldName;
                    MenuState = EMenuState.ModSettings;
                }
            }
        }
    }

    private void DrawSelectWorld()
    {
        if (MenuState != EMenuState.SelectWorld) return;
        if (LoadWorldList == null)
        {
            IOHelper.CreateDirectoryFromFile("gamedata/savegames/");
            // Keeps folders whose worldconfig.json has a write time later than the year 1610; .NET
            // reports 1601 for a missing file, so folders without a config drop out. The remaining
            // folders are sorted by that time, newest first.
            LoadWorldList = Directory.GetDirectories("gamedata/savegames/", "*", SearchOption.TopDirectoryOnly)
                .AsParallel()
                .Select(directory => new { directory, time = File.GetLastWriteTime(directory + "/worldconfig.json") })
                .Where(tuple => tuple.time.ToUniversalTime().Year > 1610)
                .OrderByDescending(tuple => tuple.time)
                .Select(tuple => Path.GetFileName(tuple.directory))
                .ToArray();
        }

        GUILayout.Box("World Selection");

        if (GUILayout.Button("Back"))
        {
            MenuState = EMenuState.Overview;
            return;
        }

        GUILayout.Space(20);
        GUILayout.Label("Select a world");

        if (LoadWorldList.Length == 0)
        {
            GUILayout.Label("(no worlds found)");
        }
        else
        {
            for (int i = 0; i < LoadWorldList.Length; i++)
            {
                if (GUILayout.Button(LoadWorldList[i]))
                {
                    // Setting LoadWorldOptions makes the mod page offer a backup and call
                    // InitializeLoadWorld.
                    LoadWorldOptions = new LoadWorldOptions(){WorldName = LoadWorldList[i]};
                    WorldName = LoadWorldList[i];
                    MenuState = EMenuState.ModSettings;
                    Log.Write("Selected world " + WorldName);
                }
            }
        }
    }

    private void DrawModSettings()
    {
        if (MenuState != EMenuState.ModSettings) return;
        if (ModLoadingState == null)
        {
            // .Result blocks the GUI thread until the settings load, which happens once per world
            // because the result is cached.
            ModLoadingState = ModLoader.GetModSettings("gamedata/savegames/" + WorldName + "/", null).Result;
        }

        GUILayout.Box($"Mod settings\nWorld: {WorldName}");
        if (GUILayout.Button("Return to main menu"))
        {
            // All three are cleared so the next world starts fresh and its mod settings are
            // reloaded.
            LoadWorldOptions = null;
            NewWorldOptions = null;
            ModLoadingState = null;
            MenuState = EMenuState.Overview;
            return;
        }

        if (LoadWorldOptions != null)
        {
            // Only loaded worlds get a backup, because a world being created has no folder yet;
            // the return skips the rest of the page this frame.
            if (GUILayout.Button("Backup world"))
            {
                string path = Save.GetBackupPath(WorldName);
                Save.ZipWorld(WorldName, path);
                Log.Write("Backed up " + WorldName + " to " + path);
                return;
            }
        }

        if (GUILayout.Button("Start world"))
        {
            bool success = false;
            // The writable phase opens before initialization and is closed in finally, even if
            // initialization throws.
            ThreadPhase.StartMainThreadWritablePhase();
            try
            {
                // NewWorldOptions is checked first; the create path and the load path each set
                // only one of the two options.
                if (NewWorldOptions != null)
                {
                    success = ServerManager.InitializeNewWorld(NewWorldOptions, HostingSettings.NetworkType, ModLoadingState);
                }
                else if (LoadWorldOptions != null)
                {
                    success = ServerManager.InitializeLoadWorld(LoadWorldOptions, HostingSettings.NetworkType, ModLoadingState);
                }

                if (success)
                {
                    // Mod choices are saved to the world folder only after initialization
                    // succeeds; the network then starts, the page switches to WorldActive and the
                    // in-game menu appears.
                    ModLoadingState.StartSerialize("gamedata/savegames/" + WorldName, true);
                    NewWorldOptions = null;
                    LoadWorldOptions = null;
                    LoadWorldList = null;
                    ModLoadingState = null;
                    ServerManager.InitializeNetwork(HostingSettings.NetworkType);
                    MenuState = EMenuState.WorldActive;
                    IngameMenu.SetActive(true);
                }
            }
            finally
            {
                ThreadPhase.EndMainThreadWritablePhase();
            }

            return;
        }

        foreach (var tuple in ModLoadingState.ModDescriptions)
        {
            var modInfo = tuple.Item1;
            var modDesc = tuple.Item2;

            // conf is the world config entry for this mod, and its EnabledNew is changed further
            // down.
            ModLoadingState.WorldConfigFile.GetEntry(modInfo, modDesc, true, out var conf);
            GUILayout.Label(modDesc.name);

            // The last known version is only shown when it differs from the installed version.
            if (modDesc.version != conf.ModVersionLastKnown)
            {
                GUILayout.Label("Version: " + modDesc.version + $" - Last Known: {conf.ModVersionLastKnown}");
            }
            else
            {
                GUILayout.Label("Version: " + modDesc.version);
            }

            bool missingDeps = false;
            if (modDesc.dependencies != null)
            {
                StringBuilder sb = new StringBuilder();
                foreach (var dependency in modDesc.dependencies)
                {
                    // cancel marks this one dependency as failing: not found, outdated or
                    // disabled.
                    bool cancel = false;
                    sb.Clear();
                    sb.Append("Dependency: " + dependency.name + " >" + dependency.minversion);
                    if (!ModLoadingState.TryGetModByName(dependency.name, out var depInfoDesc))
                    {
                        sb.Append(" [not found]");
                        cancel = true;
                    }
                    else
                    {
                        ModLoadingState.WorldConfigFile.GetEntry(depInfoDesc.Item1, depInfoDesc.Item2, true, out var depConf);
                        // A dependency also counts as outdated when either version string fails to
                        // parse, not only when the minimum, e.g. 1.2, is newer than the installed
                        // 1.1.
                        if (!VersionTracker.Version.TryParse(dependency.minversion, out var minVersion)
                            || !VersionTracker.Version.TryParse(depInfoDesc.Item2.version, out var depVersion)
                            || minVersion.IsNewerThan(depVersion))
                        {
                            sb.Append(" [outdated]");
                            cancel = true;
                        }
                        else if (!depConf.EnabledNew)
                        {
                            sb.Append(" [disabled]");
                            cancel = true;
                        }
                    }

                    // Any failing dependency turns the mod off, and this is checked again on every
                    // frame.
                    if (cancel && conf.EnabledNew)
                    {
                        conf.EnabledNew = false;
                    }

                    // missingDeps collects failures over all dependencies, so one failure hides
                    // the enable toggle.
                    missingDeps |= cancel;
                    GUILayout.Label(sb.ToString());
                }
            }

            if (modDesc.description != null)
            {
                GUILayout.Label(modDesc.description);
            }

            if (missingDeps)
            {
                GUILayout.Label("Missing dependencies, can't enable");
            }
            else if (modDesc.isoptional)
            {
                // Optional mods get a toggle, while required mods without dependency problems are
                // forced on in the branch below.
                conf.EnabledNew = GUILayout.Toggle(conf.EnabledNew, "Enabled");
            }
            else
            {
                conf.EnabledNew = true;
            }

            GUILayout.Space(10);
        }
    }

    /// <summary>
    /// Returns true only if every character is an ASCII digit or letter, so "é" gives false and the
    /// empty string gives true.
    /// </summary>
    private static bool IsAlphaNumeric(string str)
    {
        for (int i = 0; i < str.Length; i++)
        {
            char c = str[i];
            if (!('0' <= c && c <= '9')
                && !('a' <= c && c <= 'z')
                && !('A' <= c && c <= 'Z'))
                return false;
        }

        return true;
    }
}
