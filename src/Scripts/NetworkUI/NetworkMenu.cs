/*
 * A server-defined menu that is sent as bytes and built into Unity UI. Serialize writes the
 * identifier and a fixed header of size hints, version, margins, spacing, text color and popup
 * flag, then tagged blocks: local storage, one per item, and an End byte. Deserialize takes the
 * identifier from its caller, reads the same header and dispatches each tag through
 * DeserializeItem. Spawn builds the items under a parent that has a VerticalLayoutGroup and
 * reports the height they take. LocalStorage is a JSON object, and SetLocalStorageDirty raises
 * OnLocalStorageChanged.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static ModLoader;
using NetworkUI.Items;
using Welremex;
using Shared.Networking;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace NetworkUI
{
    public class NetworkMenu
    {
        /// <summary>
        /// Set only in the constructors or by the LocalStorage block in Deserialize.
        /// </summary>
        public JObject LocalStorage { get; private set; }
        public bool IsInteractive { get; set; }
        [ModLoader.ModDocumentation("Used by the client to know which tooltip request was responded to")]
        public int Version { get; set; }

        // Used when the menu is a server_popup in order to determine how to autoresize
        [ModLoader.ModDocumentation("Used only for server_popup menu for now; <= 0 for auto")]
        public int Height { get; set; } = -1;

        // Used when the menu is a server_popup in order to determine how to autoresize
        [ModLoader.ModDocumentation("Used only for server_popup menu for now; <= 0 for auto")]
        public int Width { get; set; } = -1;

        public string Identifier { get; set; }
        public Color TextColor { get; set; }
        public List<IItem> Items { get; } = new List<IItem>();
        public RectTransform UIParent { get; set; }
        public UnityEvent OnLocalStorageChanged { get; } = new UnityEvent();

        public bool ForceClosePopups { get; set; }

        // in pixels
        public float MarginLeft = 4;
        public float MarginTop = 4;
        public float MarginRight = 4;
        public float MarginBottom = 4;
        public float SpacingBetweenItems = 2;

        public NetworkMenu()
        {
            this.IsInteractive = true;
            TextColor = Color.white;
            this.LocalStorage = new JObject();
        }

        /// <summary>
        /// The given object is stored by reference, so edits made through this menu are seen by
        /// whoever holds startStorage.
        /// </summary>
        public NetworkMenu(JObject startStorage)
        {
            this.IsInteractive = true;
            TextColor = Color.white;
            this.LocalStorage = startStorage;
        }

        /// <summary>
        /// Only raises the event; nothing here checks whether storage really changed, so callers
        /// call it after editing LocalStorage.
        /// </summary>
        public void SetLocalStorageDirty()
        {
            this.OnLocalStorageChanged.Invoke();
        }

        public void Spawn(RectTransform parent, out float height)
        {
            // Children already under the parent are counted first so that the height sum below
            // covers only what this call adds.
            int childCount = parent.childCount;
			
            VerticalLayoutGroup vlg = parent.GetComponent<VerticalLayoutGroup>();
            // The parent must carry a VerticalLayoutGroup; without one this line throws before
            // anything is created.
            vlg.spacing = this.SpacingBetweenItems;
            
            this.UIParent = parent;

            float parentWidth = parent.rect.width;

            if (this.MarginTop > 0)
            {
                CommonMethods.CreateContainer("padding-top", parent, 0, 0, parentWidth, this.MarginTop);
            }
            
            // Example: a parent 300 wide with left and right margins of 4 gives items 292 to work
            // in, while each container still spans the full 300 and the item is offset by
            // MarginLeft.
            float menuWidth = parentWidth - this.MarginLeft - this.MarginRight;

            for (int i = 0; i < this.Items.Count; i++)
            {
                // Each item gets its own container, created 10 high and then resized to the height
                // the item reports; the LayoutElement's preferredHeight makes the layout group
                // keep that height.
                RectTransform element = CommonMethods.CreateContainer("table-item", parent, 0, 0, parentWidth, 10);
                SpawnResult result = this.Items[i].Spawn(this, element, 0, this.MarginLeft, menuWidth);
                element.sizeDelta = new Vector2(element.sizeDelta.x, result.Height);

                LayoutElement le = element.gameObject.AddComponent<LayoutElement>();
                le.preferredHeight = result.Height;
            }
            
            if (this.MarginBottom > 0)
            {
                CommonMethods.CreateContainer("padding-bottom", parent, 0, 0, parentWidth, this.MarginBottom);
            }
            
            height = 0f;

            // Because the parent is a scroll area with a varying height, it can be bigger than what we really need
            // For this, we have to sum all the used heights manually

            for (int i = childCount; i < parent.childCount; i++)
            {
                RectTransform child = parent.GetChild(i).GetComponent<RectTransform>();
                child.localScale = Vector3.one;
                
                // Used to ignore layout sizing
                LayoutElement layoutElement = child.GetComponent<LayoutElement>();
                if (layoutElement != null && layoutElement.ignoreLayout)
                {
                    continue;
                }

                height += child.rect.height;
            }
        }

        public void Serialize(ByteBuilder bb)
        {
            // Field order must match Deserialize exactly, including margins written top, right,
            // left, bottom rather than in declaration order; the identifier is written here but
            // read by the caller of Deserialize.
            bb.Write(this.Identifier);
            bb.WriteVariable(Height);
            bb.WriteVariable(Width);
            bb.WriteVariable(Version);
            bb.Write(this.MarginTop);
            bb.Write(this.MarginRight);
            bb.Write(this.MarginLeft);
            bb.Write(this.MarginBottom);
            bb.Write(this.SpacingBetweenItems);
            bb.Write(this.TextColor.r);
            bb.Write(this.TextColor.g);
            bb.Write(this.TextColor.b);
            bb.Write(this.TextColor.a);
            bb.Write(this.ForceClosePopups);
            // Storage is written as a tagged block ahead of the items, so Deserialize can handle
            // it in the same tag loop.
            bb.Write((byte)(ENetworkBlockType.LocalStorage));
            Welremex.JSONHelper.SerializeTokenToMemory(bb, this.LocalStorage);
            for (int i = 0; i < this.Items.Count; i++)
            {
                this.Items[i].Serialize(bb);
            }

            bb.Write((byte)ENetworkBlockType.End);
        }

        /// <summary>
        /// A separate message carrying only the identifier and storage, so changed storage can be
        /// sent without the whole menu.
        /// </summary>
        public void SerializeStorage(ByteBuilder b)
        {
            b.Write(ServerMessageType.ReceiveChangedNetworkUIStorage);
            b.Write(this.Identifier);
            JSONHelper.SerializeTokenToMemory(b, this.LocalStorage);
        }
        
        public static NetworkMenu Deserialize(string identifier, ByteReader reader)
        {
            NetworkMenu result = new NetworkMenu();
            result.Identifier = identifier;
            result.Height = reader.ReadVariableInt();
            result.Width = reader.ReadVariableInt();
            result.Version = reader.ReadVariableInt();
            result.MarginTop = reader.ReadF32();
            result.MarginRight = reader.ReadF32();
            result.MarginLeft = reader.ReadF32();
            result.MarginBottom = reader.ReadF32();
            result.SpacingBetweenItems = reader.ReadF32();
            result.TextColor = new Color(reader.ReadF32(), reader.ReadF32(), reader.ReadF32(), reader.ReadF32());
            result.ForceClosePopups = reader.ReadBool();
            // One tag byte is read per block until End, an unknown tag, or the end of the data; a
            // LocalStorage block may appear between items and replaces the current object.
            while (!reader.AtEnd)
            {
                ENetworkBlockType blockType = (ENetworkBlockType) reader.ReadU8();
                try
                {
                    if (blockType == ENetworkBlockType.End)
                    {
                        break;
                    }

                    if (blockType == ENetworkBlockType.LocalStorage)
                    {
                        // If the stored token is not a JSON object, the as cast leaves
                        // LocalStorage null.
                        result.LocalStorage = JSONHelper.DeserializeToToken(reader) as JObject;
                        continue;
                    }

                    IItem item = DeserializeItem(blockType, reader);
                    if (item == null)
                    {
                        // DeserializeItem returns null only for a tag it does not know, and the
                        // loop cannot step past such a block, so parsing stops and keeps the items
                        // read so far.
                        break;
                    }

                    result.Items.Add(item);
                }
                catch (Exception e)
                {
                    Log.WriteException("Exception deserializing networkmenu item type {0}", e, blockType);
                }
            }

            return result;
        }

        /// <summary>
        /// Maps each tag to a new item and lets that item read its own fields; Table is built with
        /// arguments 1 and 1 before its Deserialize runs. Unknown tags are logged and give null.
        /// </summary>
        public static IItem DeserializeItem(ENetworkBlockType blockType, ByteReader reader)
        {
            switch (blockType)
            {
                case ENetworkBlockType.Label:
                    return new Label().Deserialize(reader);
                case ENetworkBlockType.Toggle:
                    return new NetworkUI.Items.Toggle().Deserialize(reader);
                case ENetworkBlockType.EmptySpace:
                    return new EmptySpace().Deserialize(reader);
                case ENetworkBlockType.Line:
                    return new Line().Deserialize(reader);
                case ENetworkBlockType.DropdownNoLabel:
                    return new DropDownNoLabel().Deserialize(reader);
                case ENetworkBlockType.ToggleNoLabel: 
                    return new ToggleNoLabel().Deserialize(reader);
                case ENetworkBlockType.ItemIcon:
                    return new ItemIcon().Deserialize(reader);
                case ENetworkBlockType.HorizontalRow:
                    return new HorizontalRow().Deserialize(reader);
                case ENetworkBlockType.ButtonCallback:
                    return new ButtonCallback().Deserialize(reader);
                case ENetworkBlockType.InputField:
                    return new NetworkUI.Items.InputField().Deserialize(reader);
                case ENetworkBlockType.Table:
                    return new Table(1, 1).Deserialize(reader);
                case ENetworkBlockType.BackgroundColor:
                    return new BackgroundColor().Deserialize(reader);
                case ENetworkBlockType.SliderInt:
                    return new SliderInt().Deserialize(reader);
                default:
                    Log.WriteWarning("Unexpected ENetworkBlockType: {0}", blockType);
                    return null;
            }
        }
    }
}
