/*
 * Holds a colony group's difficulty as a preset key plus a lock flag. It is built from world
 * settings or from a saved colony JSON node, and it is written back into the save only when it
 * differs from the server default. The colony settings menu shows it as a read-only label when
 * locked, or as a dropdown otherwise. The dropdown index travels under the "difficultyIdx" key,
 * and SetFromNetworkUI maps it back to a preset key.
 */
using Newtonsoft.Json.Linq;
using NetworkUI;
using NetworkUI.Items;
using Welremex;
using Recipes;
using static ServerManager;
using System.Collections.Generic;
using System.Linq;
using static Recipes.RecipeTimeCost;

namespace Difficulty
{
    public struct ColonyGroupDifficulty
    {
        public string Key;
        public bool IsLocked;

        public ColonyGroupDifficulty(WorldSettings worldSettings)
        {
            Key = worldSettings.DifficultyKey;
            IsLocked = worldSettings.DifficultyIsLocked;
        }

        public ColonyGroupDifficulty(JObject node, ServerSettingsData.DifficultyData difficultySettings)
        {
            // A missing node or a missing "Difficulty" object yields the settings' default key and
            // an unlocked state, and each absent field inside the object falls back the same way.
            if (node != null && node.TryGetValue("Difficulty", out JObject difficulty))
            {
                Key = difficulty.GetAsOrDefault("Key", difficultySettings.Default);
                IsLocked = difficulty.GetAsOrDefault("IsLocked", false);
            }
            else
            {
                Key = difficultySettings.Default;
                IsLocked = false;
            }
        }

        // Check for defaults before saving.
        public void SerializeToColonyJSON(JObject colonySave)
        {
            // The skipped write is lossless only if loading uses the same default, because the
            // JSON constructor then restores that default as unlocked.
            if (!IsLocked && Key == ServerSettings.DifficultyOptions.Default)
            {
                return;
            }
            colonySave["Difficulty"] = new JObject()
            {
                { "Key", Key },
                { "IsLocked", IsLocked }
            };
        }

        public ServerSettingsData.DifficultyData.Option GetSetting()
        {
            return ServerSettings.DifficultyOptions.GetByKey(Key);
        }

        public void SerializeToNetworkMenu(Players.Player player, JObject localStorage, List<NetworkUI.IItem> items)
        {
            var options = ServerSettings.DifficultyOptions;
            // A locked difficulty shows only its localized name and returns before the dropdown
            // and index setup.
            if (IsLocked)
            {
                items.Add(new NetworkUI.Items.Label(Localization.GetSentence(player.LastKnownLocale, "colonymanagement.colonysettings.difficulty") + ": " + Localization.GetSentence(player.LastKnownLocale, options.GetByKey(Key).LocaleKey), -1));
                return;
            }
            else
            {
                AddLabel("colonymanagement.colonysettings.difficulty", "difficultyIdx", options.Presets.Select(pres => pres.LocaleKey).ToList());
            }

            void AddLabel(string label, string index, List<string> options)
            {
                items.Add(new NetworkUI.Items.HorizontalRow(
                    new List<(IItem, int)>
                    {
                        (new NetworkUI.Items.Label(label, 30), 249),
                        (new NetworkUI.Items.DropDownNoLabel(index, options, 30, 160), 160)
                    },
                    -1,
                    0f,
                    0f,
                    4f));
            }

            // Seeds the dropdown's selection with Key's index under the same "difficultyIdx" name
            // the dropdown reads.
            var index = options.GetIndexByKey(Key);
            localStorage.SetAs("difficultyIdx", index);
        }

        public void SetFromNetworkUI(JObject data)
        {
            if (IsLocked)
            {
                return;
            }
            if (data.TryGetAs("difficultyIdx", out int selectedIdx))
            {
                var options = ServerSettings.DifficultyOptions;
                // Out-of-range indices leave Key unchanged, and a locked difficulty ignores all
                // input.
                if (selectedIdx >= 0 && selectedIdx < options.Presets.Count())
                {
                    Key = options.Presets[selectedIdx].Key;
                }
            }

        }
    }
}
