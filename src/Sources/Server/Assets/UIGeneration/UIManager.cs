/*
 * Builds and sends per-player network messages that create, update and remove on-screen UI images,
 * UI labels and world markers on a client. Each key-based method rejects an empty key, checks the
 * player's connection state, writes a message type, a sub-type and a payload into a ByteBuilder,
 * and hands it to NetworkWrapper.Send. ClientMessageType.WorldMarker carries a full add-or-update
 * payload. WorldMarkerUpdate carries an element kind, the key and a remove flag, and further
 * fields follow only when the flag is false. Index-based world markers instead take a number from
 * a shared static counter and are removed by that number.
 */
using System;
using System.Collections.Generic;

using Welremex;
using TMPro;
using colonyshared.Networking;
using colonyshared.NetworkUI;
using colonyshared.NetworkUI.UIGeneration;
using Shared.Networking;
using static Players;

namespace colonyserver.Assets.UIGeneration
{
    /// <summary>
    /// Holds no record of what was sent apart from the marker counter, so callers must keep the
    /// keys or indices they used in order to update or remove elements later.
    /// </summary>
    public static class UIManager
    {
        /// <summary> Sends an UI Image to a player </summary>
        /// <param name="key">Key of the UI image (must be unique)</param>
        public static void AddorUpdateUIImage(string key, UIElementDisplayType displayType, string imageName, Vector3Int position, AnchorPresets anchor, Player player)
        {
            // The key check comes before the connection check, so an empty key logs an error and
            // sends nothing whatever the player's state is.
            if (String.IsNullOrEmpty(key)) { Log.WriteError("Key IsNullOrEmpty for AddorUpdateUIImage."); return; }

            // Only a connected player gets the message; a connecting player produces the warning
            // below, and any other state is dropped without a log.
            if(player.ConnectionState == EConnectionState.Connected)
            {
                // The using block disposes the builder once Send returns, so it must not be kept
                // beyond this scope.
                using (ByteBuilder builder = ByteBuilder.Get())
                {
                    // Field order is the wire layout: message type, sub-type, key, display type,
                    // image name, position, anchor; each enum is narrowed to one byte.
                    builder.Write((ushort)ClientMessageType.WorldMarker);
                    builder.Write((byte)WorldMarkerMessageType.AddorUpdateUIImage);
                    builder.Write(key);
                    builder.Write((byte)displayType);
                    builder.Write(imageName);
                    builder.Write(position);
                    builder.Write((byte)anchor);
                    NetworkWrapper.Send(builder, player);
                }
            }
            else if (player.ConnectionState == EConnectionState.Connecting)
            {
                Log.WriteWarning("Trying send worldmarker to player in state connecting");
            }
        }

        /// <summary> Removes an UI image from a player </summary>
        /// <param name="key">Key of the UI image (must match the key used to create the UI image)</param>
        public static void RemoveUIImage(string key, Player player)
        {
            // Removal goes through the WorldMarkerUpdate family with the UIImage kind, not the
            // WorldMarker family used to create the image.
            if (String.IsNullOrEmpty(key)) { Log.WriteError("Key IsNullOrEmpty for RemoveUIImage."); return; }

            if (player.ConnectionState == EConnectionState.Connected)
            {
                using (ByteBuilder builder = ByteBuilder.Get())
                {
                    builder.Write((ushort)ClientMessageType.WorldMarkerUpdate);
                    builder.Write((byte)WorldMarkerUpdateTypes.UIImage);
                    builder.Write(key);
                    // True marks a removal, so no fields follow the key.
                    builder.Write((bool)true); //remove key
                    NetworkWrapper.Send(builder, player);
                }
            }
            else if (player.ConnectionState == EConnectionState.Connecting)
            {
                Log.WriteWarning("Trying send worldmarker to player in state connecting");
            }
        }


        /// <summary> Sends an UI Label to a player </summary>
        /// <param name="key">Key of the UI label (must be unique)</param>
        public static void AddorUpdateUILabel(string key, UIElementDisplayType displayType, string displayText, Vector3Int position, AnchorPresets anchor, float width, Player player, float fontSize = 16, FontType fontType = FontType.AverageSans, string color = "#ffffff", TextAlignmentOptions textAlignment = TextAlignmentOptions.Left)
        {
            if (String.IsNullOrEmpty(key)) { Log.WriteError("Key IsNullOrEmpty for AddorUpdateUILabel."); return; }

            if (player.ConnectionState == EConnectionState.Connected)
            {
                // The label text is passed through NetworkHelpers.GetEmptyString before writing,
                // as the marker texts are elsewhere in this class; imageName and color are written
                // without that step.
                displayText = NetworkHelpers.GetEmptyString(displayText);

                using (ByteBuilder builder = ByteBuilder.Get())
                {
                    // The serial order differs from the parameter order: font size comes before
                    // anchor, width is written last, and text alignment takes 16 bits instead of
                    // the one byte used for the other enums.
                    builder.Write((ushort)ClientMessageType.WorldMarker);
                    builder.Write((byte)WorldMarkerMessageType.AddorUpdateUILabel);
                    builder.Write(key);
                    builder.Write((byte)displayType);
                    builder.Write(displayText);
                    builder.Write(position);
                    builder.Write(fontSize);
                    builder.Write((byte)fontType);
                    builder.Write(color);
                    builder.Write((byte)anchor);
                    builder.Write((UInt16)textAlignment);
                    builder.Write(width);
                    NetworkWrapper.Send(builder, player);
                }
            }
            else if (player.ConnectionState == EConnectionState.Connecting)
            {
                Log.WriteWarning("Trying send worldmarker to player in state connecting");
            }
        }

        /// <summary> Updates an UI Label on a player </summary>
        /// <param name="key">Key of the UI label (must match the key used to create the UI label)</param>
        public static void UpdateUILabel(string key, string displayText, Player player)
        {
            // Use this only for a label created by AddorUpdateUILabel with the same key; this
            // message carries nothing else from which a label could be built.
            if (String.IsNullOrEmpty(key)) { Log.WriteError("Key IsNullOrEmpty for UpdateUILabel."); return; }

            if (player.ConnectionState == EConnectionState.Connected)
            {
                displayText = NetworkHelpers.GetEmptyString(displayText);

                using (ByteBuilder builder = ByteBuilder.Get())
                {
                    builder.Write((ushort)ClientMessageType.WorldMarkerUpdate);
                    builder.Write((byte)WorldMarkerUpdateTypes.UILabel);
                    builder.Write(key);
                    // False marks an update, so only the new text follows; the label's position,
                    // font, colour and width are not resent.
                    builder.Write((bool)false); //remove key
                    builder.Write(displayText);
                    NetworkWrapper.Send(builder, player);
                }
            }
            else if (player.ConnectionState == EConnectionState.Connecting)
            {
                Log.WriteWarning("Trying send worldmarker to player in state connecting");
            }
        }

        /// <summary> Removes an UI label from a player </summary>
        /// <param name="key">Key of the UI label (must match the key used to create the UI label)</param>
        public static void RemoveUILabel(string key, Player player)
        {
            if (String.IsNullOrEmpty(key)) { Log.WriteError("Key IsNullOrEmpty for RemoveUILabel."); return; }

            if (player.ConnectionState == EConnectionState.Connected)
            {
                using (ByteBuilder builder = ByteBuilder.Get())
                {
                    builder.Write((ushort)ClientMessageType.WorldMarkerUpdate);
                    builder.Write((byte)WorldMarkerUpdateTypes.UILabel);
                    builder.Write(key);
                    builder.Write((bool)true); //remove key
                    NetworkWrapper.Send(builder, player);
                }
            }
            else if (player.ConnectionState == EConnectionState.Connecting)
            {
                Log.WriteWarning("Trying send worldmarker to player in state connecting");
            }
        }

        /// <summary> Sends an World Marker to a player </summary>
        public static void AddorUpdateWorldMarker(WorldMarkerSettings settings, Player player)
        {
            // Unpacks the settings into the full overload, so both entry points share the same
            // validation and connection checks.
            AddorUpdateWorldMarker(
                settings.Key,
                settings.DisplayName,
                settings.position,
                settings.Icon,
                settings.ToggleOn,
                settings.ToggleItem,
                player
                );
        }

        /// <summary> Sends an World Marker to a player </summary>
        /// <param name="key">Key of the world marker (must be unique)</param>
        /// <param name="icon">The image icon file from gamedata/textures/icons</param>
        /// <param name="toggleItem">The item name that is linked to on player hold event (note: this is only used client side so it is easy to cheat)</param>
        public static void AddorUpdateWorldMarker(string key, string displayName, Vector3Int position, FileTable.FileID icon, WorldMarkerSettings.ToggleType toggleOn, string toggleItem, Player player)
        {
            if (String.IsNullOrEmpty(key)) { Log.WriteError("Key IsNullOrEmpty for AddorUpdateWorldMarker."); return; }
            // An invalid icon file ID aborts with an error; it is checked after the key and before
            // the connection state.
            if (!icon.IsValid) { Log.WriteError("Icon not valid for AddorUpdateWorldMarker."); return; }

            if (player.ConnectionState == EConnectionState.Connected)
            {
                displayName = NetworkHelpers.GetEmptyString(displayName);
                toggleItem = NetworkHelpers.GetEmptyString(toggleItem);

                using (ByteBuilder builder = ByteBuilder.Get())
                {
                    builder.Write((ushort)ClientMessageType.WorldMarker);
                    builder.Write((byte)WorldMarkerMessageType.AddorUpdateWorldMarker);
                    builder.Write(key);
                    builder.Write(displayName);
                    builder.Write(position);
                    // The icon is sent as its file table ID value, variable-length encoded, not as
                    // a file name.
                    builder.WriteVariable(icon.value);
                    builder.Write((byte)toggleOn);
                    builder.Write(toggleItem);
                    NetworkWrapper.Send(builder, player);
                }
            }
            else if (player.ConnectionState == EConnectionState.Connecting)
            {
                Log.WriteWarning("Trying send worldmarker to player in state connecting"); 
            }
        }

        /// <summary>
        /// Only ever incremented, by SendWorldMarker, and shared by all players; starting at 1
        /// means the first marker sent gets index 1.
        /// </summary>
        private static uint NextWorldMarkerIndex = 1;

        /// <summary>
        /// Handle returned by SendWorldMarker and passed back to RemoveWorldMarker, so callers
        /// don't handle the raw counter value.
        /// </summary>
        public struct WorldMarkerIndex
        {
            public uint Value;
        }

        public static WorldMarkerIndex SendWorldMarker(Vector3Int position, FileTable.FileID icon, Player player, string displayName = null)
        {
            // The index is taken before any check, so an invalid icon or a non-connected player
            // still uses up a number and gets a handle for a marker that was never sent.
            WorldMarkerIndex index = new WorldMarkerIndex { Value = NextWorldMarkerIndex++ };

            if (!icon.IsValid)
            {
                Log.WriteError($"Icon not valid for SendWorldMarker.");
                return index;
            }

            // Unlike the key-based methods, every non-connected state, connecting included, is
            // skipped without a warning.
            if (player.ConnectionState != EConnectionState.Connected)
            {
                return index;
            }

            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write((ushort)ClientMessageType.WorldMarker);
                builder.Write((byte)WorldMarkerMessageType.AddedWorldMarker);

                builder.WriteVariable(index.Value);
                // displayName goes through WriteOptionalString, so it can stay null instead of
                // passing through the GetEmptyString step the key-based methods use.
                builder.WriteOptionalString(displayName);
                builder.WriteVariable(position);
                builder.WriteVariable(icon.value);

                NetworkWrapper.Send(builder, player);
            }

            return index;
        }

        public static void RemoveWorldMarker(WorldMarkerIndex index, Player player)
        {
            // The removal is sent without checking the connection state or whether this index was
            // ever sent.
            using (ByteBuilder builder = ByteBuilder.Get())
            {
                builder.Write((ushort)ClientMessageType.WorldMarker);
                builder.Write((byte)WorldMarkerMessageType.RemovedWorldMarker);

                builder.WriteVariable(index.Value);

                NetworkWrapper.Send(builder, player);
            }
        }

        public static void RemoveWorldMarker(List<WorldMarkerIndex> indices, Player player)
        {
            // One removal message goes out per index; an empty list sends nothing.
            for (int i = 0; i < indices.Count; i++)
            {
                RemoveWorldMarker(indices[i], player);
            }
        }

        /// <summary> Updates an World Marker on a player </summary>
        /// <param name="key">Key of the world marker (must match the key used to create the world marker)</param>
        public static void UpdateWorldMarker(string key, string displayName, Vector3Int position, Player player)
        {
            if (String.IsNullOrEmpty(key)) { Log.WriteError("Key IsNullOrEmpty for UpdateWorldMarker."); return; }

            if (player.ConnectionState == EConnectionState.Connected)
            {
                displayName = NetworkHelpers.GetEmptyString(displayName);

                using (ByteBuilder builder = ByteBuilder.Get())
                {
                    builder.Write((ushort)ClientMessageType.WorldMarkerUpdate);
                    builder.Write((byte)WorldMarkerUpdateTypes.WorldMarker);
                    builder.Write(key);
                    // False marks an update, so only the display name and position follow; icon
                    // and toggle settings are not resent.
                    builder.Write((bool)false); //remove key
                    builder.Write(displayName);
                    builder.Write(position);
                    NetworkWrapper.Send(builder, player);
                }
            }
            else if (player.ConnectionState == EConnectionState.Connecting)
            {
                Log.WriteWarning("Trying send worldmarker to player in state connecting");
            }
        }

        /// <summary> Removes an World Marker from a player </summary>
        /// <param name="key">Key of the world marker (must match the key used to create the world marker)</param>
        public static void RemoveMarker(string key, Player player)
        {
            if (player.ConnectionState == EConnectionState.Connected)
            {
                using (ByteBuilder builder = ByteBuilder.Get())
                {
                    builder.Write((ushort)ClientMessageType.WorldMarkerUpdate);
                    builder.Write((byte)WorldMarkerUpdateTypes.WorldMarker);
                    builder.Write(key);
                    // True marks removal of a marker created by AddorUpdateWorldMarker under this
                    // key; it is the world-marker counterpart of RemoveUIImage and RemoveUILabel.
                    builder.Write((bool)true); //remove key
                    NetworkWrapper.Send(builder, player);
                }
            }
            else if (player.ConnectionState == EConnectionState.Connecting)
            {
                Log.WriteWarning("Trying send worldmarker to player in state connecting");
            }
        }
    }
}
