/*
 * Describes a clickable button with size, inset, identifier, label, click action, optional JSON
 * payload, and enabled and hover flags. Serialize and Deserialize mirror each other field by
 * field. The payload is sent behind a presence flag, and the label is written and read by
 * LabelData. Spawn instantiates a shared button prefab, applies size and interactability, and lays
 * a label inside it with a white fallback color and centered alignment.
 */
using Newtonsoft.Json.Linq;
using Welremex;
using UnityEngine;
using UnityEngine.UI;

namespace NetworkUI.Items{
    /// <summary>Hmm wonder what this is? Width = -1 for max width.</summary>
    [NetworkUIBlockType((byte)ENetworkBlockType.ButtonCallback)]
    public class ButtonCallback : IItem{
        public int Height, Width;
        public float InsetLeft, InsetTop;
        public string UniqueIdentifier;
        public LabelData Text;
        public EOnClickActions OnClickActions;
        public JToken ButtonPayload;
        private static GameObject PrefabButton;
        /// <summary>
        /// RaiseEvent and Nothing share value 0 with None, and CloseAndCallback shares value 1 with
        /// ClosePopup, so after the byte round trip these names cannot be told apart.
        /// </summary>
        public enum EOnClickActions : byte{ None, ClosePopup, DisableAllInteractive, RaiseEvent = None, Nothing = None, CloseAndCallback = ClosePopup }
        public bool TriggerHoverCallback { get; set; }
        public bool Enabled = true;

        public ButtonCallback(){}
        /// <summary>
        /// Leaves Enabled at true and both insets at zero.
        /// </summary>
        public ButtonCallback(string uniqueIdentifier, LabelData text, int width, int height, EOnClickActions onClickActions, JToken ButtonPayload){
            UniqueIdentifier = uniqueIdentifier; Text = text;
            Width = width; Height = height;
            InsetLeft = 0; InsetTop = 0;
            OnClickActions = onClickActions;
            this.ButtonPayload = ButtonPayload;
        }
        public ButtonCallback(string uniqueIdentifier, LabelData text, int width=-1, int height=30, EOnClickActions onClickActions=EOnClickActions.None, JToken ButtonPayload=null, float insetLeft = 0, float insetTop = 0, bool isInteractive = true){
            UniqueIdentifier = uniqueIdentifier; Text = text;
            Width = width; Height = height;
            InsetLeft = insetLeft; InsetTop = insetTop;
            OnClickActions = onClickActions;
            this.ButtonPayload = ButtonPayload;
            Enabled = isInteractive;
        }
        
        public void Serialize(ByteBuilder b){
            b.Write((byte)ENetworkBlockType.ButtonCallback);
            b.WriteVariable(Height);
            b.WriteVariable(Width);
            b.Write(UniqueIdentifier);
            b.Write(InsetLeft);
            b.Write(InsetTop);
            
            b.Write((byte)OnClickActions);
            
            // The flag tells Deserialize whether a JSON token follows; JSONHelper encodes the
            // token.
            if (ButtonPayload!=null){ b.Write(true); JSONHelper.SerializeTokenToMemory(b, ButtonPayload); }
            else b.Write(false);

            Text.WriteTo(b);
            b.Write(Enabled);
            b.Write(TriggerHoverCallback);
        }
        
        public ButtonCallback Deserialize(ByteReader reader){
            Height = reader.ReadVariableInt(); Width = reader.ReadVariableInt();
            UniqueIdentifier = reader.ReadString();
            InsetLeft = reader.ReadF32(); InsetTop = reader.ReadF32();

            // Casting an unknown byte to the enum keeps its raw value rather than failing.
            OnClickActions = (EOnClickActions) (byte) reader.ReadByte();

            // With no payload flag, ButtonPayload keeps its previous value, which is null on a
            // fresh instance.
            if (reader.ReadBool()){
                ButtonPayload = JSONHelper.DeserializeToToken(reader);
            }

            Text = new LabelData(reader);
            Enabled = reader.ReadBool();

            TriggerHoverCallback = reader.ReadBool();

            return this;
        }
        
        /// <summary>Gets called when a menu gets created. Useful when you want </summary>
        /// <param name="parent"> The parent within which this container must fit.</param>
        public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetLeft, float maxWidth)
        {
            if (PrefabButton==null) PrefabButton = Resources.Load<GameObject>("NetworkButton");
            insetLeft += InsetLeft; insetTop += InsetTop;
            // Width -1 falls back to maxWidth, or to the parent's inner width when maxWidth is
            // also non-positive.
            float width = CommonMethods.GetAdjustedWidth(parent, maxWidth, Width);
            var newButton = Object.Instantiate(PrefabButton, parent);

            var newButtonTF = newButton.GetComponent<RectTransform>();
            CommonMethods.SetInsetAndSize(newButtonTF, insetLeft, insetTop, width, Height);
            var newButtonComponent = newButton.GetComponent<Button>();
            newButtonComponent.interactable = Enabled;
            // Patches the local textData: zero alpha becomes white, and Default alignment becomes
            // MiddleCenter.
            var textData = Text;
            if (textData.color.a <= 0) textData.color = Color.white;
            if (textData.alignment == ELabelAlignment.Default) textData.alignment = ELabelAlignment.MiddleCenter;
            // The label is offset 2 from the top and 4 from the side, and sized Height-4 by
            // width-8; a 30 by 200 button gives a 26 by 192 label. Shrinking is off, so the label
            // keeps that full area.
            CommonMethods.CreateLabel(rootMenu.TextColor, textData, newButtonTF, 2, 4, Height-4, width-8, false);
            // Reported height adds InsetTop so the next item starts below the offset: Height 30
            // with InsetTop 5 reports 35.
            return new SpawnResult(Height + InsetTop);
        }
    }
}
