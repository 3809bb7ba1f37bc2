/*
 * Holds two dropdown items. DropDown is a deprecated labeled dropdown that exists only to be
 * converted on the wire. DropDownNoLabel is serialized and spawned itself. DropDown.Serialize
 * writes a HorizontalRow holding a Label and a DropDownNoLabel, so a receiver never decodes a
 * DropDown, and DropDown's Spawn throws. DropDownNoLabel spawns a TMP dropdown whose selected
 * index comes from the menu's LocalStorage under StorageIndexer. In interactive menus, a changed
 * selection is written back there and the storage is marked dirty.
 */
using System.Collections.Generic;
using Welremex;
using TMPro;
using UnityEngine;

namespace NetworkUI.Items{
    /// <summary>Legacy dropdown with a label, sent as a HorizontalRow holding a Label and a DropDownNoLabel.</summary>
    [NetworkUIBlockType((byte)ENetworkBlockType.DropDown)]
    public class DropDown : IItem{
        /// <summary>
        /// The labeled constructor stores the caller's list reference, so the Add methods grow that
        /// same list.
        /// </summary>
        public List<string> Options;
        public LabelData Label;
        public string StorageIndexer;
        public int Height, MarginHorizontal, MarginVertical;
        /// <summary>
        /// Static, so the deprecation warning is logged once, on the first construction of any
        /// DropDown.
        /// </summary>
        private static bool warnedObsolete;

        public DropDown(){
            Options = new List<string>();
            if (!warnedObsolete){
                warnedObsolete = true;
                Log.WriteWarning("Using legacy API: DropDown is deprecated and emulated using DropDownNoLabel");
            }
        }
        /// <summary>
        /// Wraps the string in a Sentence-localized LabelData with font size 16 and default
        /// alignment, then uses height 30, horizontal margin 4 and vertical margin 2.
        /// </summary>
        public DropDown(string label, string storageIndexer, List<string> options
        ) : this(new LabelData(label, ELabelAlignment.Default, 16, LabelData.ELocalizationType.Sentence), storageIndexer, options, 30, 4, 2){ }
        
        public DropDown(LabelData label, string storageIndexer, List<string> options, 
        int height=30, int marginHorizontal=4, int marginVertical=2)
        {
            Label = label;
            StorageIndexer = storageIndexer;
            Options = options;
            Height = height;
            MarginHorizontal = marginHorizontal;
            MarginVertical = marginVertical;
            if (!warnedObsolete){
                warnedObsolete = true;
                Log.WriteWarning("Using legacy API: DropDown is deprecated and emulated using DropDownNoLabel");
            }
        }

        /// <summary>
        /// Each setter returns this so calls can be chained.
        /// </summary>
        public DropDown SetHeight(int height){ Height = height; return this; }
        public DropDown SetLabel(string label){ Label = new LabelData(label, ELabelAlignment.Default, 16, LabelData.ELocalizationType.Sentence); return this; }
        public DropDown SetLabel(LabelData label){ Label = label; return this; }
        public DropDown AddOption(string option){ Options.Add(option); return this; }
        public DropDown AddOptions(IList<string> options){ Options.AddRange(options); return this; }
        public DropDown AddOptions(params string[] options){ Options.AddRange(options); return this; }
        public DropDown SetStorageIndexer(string storageIndexer){ StorageIndexer = storageIndexer; return this; }

        
        public void Serialize(ByteBuilder b) {
            // The label's row width is estimated from the English text length times maxFontSize
            // times 0.6; 10 characters at size 16 give 96. The dropdown is given width 150 but row
            // width 100. Spawn uses the smaller of the two, so it ends up 100 wide. The two
            // margins become the dropdown's insetLeft and insetTop.
            new HorizontalRow(new List<(IItem, int)>(){
                (new Label(Label, Height), Mathf.RoundToInt(Label.GetLocalizedText("en-US").Length * Label.maxFontSize * 0.6f)),
                (new DropDownNoLabel(StorageIndexer, Options, Height, 150, MarginHorizontal, MarginVertical), 100),
            }).Serialize(b);
        }

        /// <summary>
        /// Never reached on a receiver, because the wire format carries a HorizontalRow instead.
        /// </summary>
        public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform rectParent, float insetTop, float insetSide, float width) => throw new System.NotSupportedException("DropDown is sent as a HorizontalRow and is never spawned directly");
    }

    [NetworkUIBlockType((byte)ENetworkBlockType.DropdownNoLabel)]
    public class DropDownNoLabel : IItem{
        public List<string> Options;
        public string StorageIndexer;
        public int Height;
        public float Width, InsetLeft, InsetTop;
        private static GameObject PrefabDropDown;
        public bool Enabled = true;

        public DropDownNoLabel(){ Options = new List<string>(); }
        /// <summary>
        /// Defaults to width 100 with no insets.
        /// </summary>
        public DropDownNoLabel(string storageIndexer, List<string> options, int height) : this(storageIndexer, options, height, 100, 0,0){ }
        public DropDownNoLabel(string storageIndexer, List<string> options, int height=30, float width=100, float insetLeft=0, float insetTop=0)
        {
            Height = height;
            StorageIndexer = storageIndexer;
            Options = options;
            Width = width;
            InsetLeft = insetLeft;
            InsetTop = insetTop;
        }

        public void Serialize(ByteBuilder b){
            b.Write((byte)ENetworkBlockType.DropdownNoLabel);
            b.WriteVariable(Height);
            b.Write(StorageIndexer);
            b.Write(Width);
            b.Write(InsetLeft);
            b.Write(InsetTop);
            // The count is written as a variable-length uint ahead of the option strings, so
            // Deserialize knows how many strings to read.
            b.WriteVariable((uint) Options.Count);
            for (int i = 0; i < Options.Count; i++) b.Write(Options[i]);
            b.Write(Enabled);
        }
        
        public DropDownNoLabel Deserialize(ByteReader reader){
            Height = reader.ReadVariableInt();
            StorageIndexer = reader.ReadString();
            Width = reader.ReadF32();
            InsetLeft = reader.ReadF32();
            InsetTop = reader.ReadF32();
            // Clears first so repeated Deserialize calls on the same instance do not append;
            // Options must already exist, which the parameterless constructor ensures.
            int NumOptions = (int)reader.ReadVariableUInt();
            Options.Clear();
            for (int i = 0; i < NumOptions; i++){
                Options.Add(reader.ReadString());
            }
            Enabled = reader.ReadBool();
            return this;
        }
        
        /// <summary>Gets called when a menu gets created. Useful when you want </summary>
        /// <param name="parent"> The parent within which this container must fit.</param>
        public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetLeft, float maxWidth)
        {
            if (PrefabDropDown==null) PrefabDropDown = Resources.Load<GameObject>("NetworkDropdown");
            insetLeft += InsetLeft; insetTop += InsetTop;
            // Width 100 with maxWidth 0 gives 100, and with maxWidth 80 gives 80.
            maxWidth = CommonMethods.GetAdjustedWidth(parent, maxWidth, Width);
            var newDropdown = Object.Instantiate(PrefabDropDown, parent);
            var rectTF = newDropdown.GetComponent<RectTransform>();
            CommonMethods.SetInsetAndSize(rectTF, insetLeft, insetTop, maxWidth, Height);
            var dropdownComponent = newDropdown.GetComponent<TMP_Dropdown>();
            dropdownComponent.options = Options.ConvertAll((string str) => new TMP_Dropdown.OptionData(str));
            // The initial selection is the index stored in LocalStorage under StorageIndexer.
            dropdownComponent.value = rootMenu.LocalStorage.Value<int>(StorageIndexer);
            dropdownComponent.interactable = Enabled;
            // Only interactive menus get the listener. It writes the index and marks storage dirty
            // only when the index actually differs from the stored one.
            if (rootMenu.IsInteractive) dropdownComponent.onValueChanged.AddListener(delegate(int index){
                if (rootMenu.LocalStorage.Value<int>(StorageIndexer) != index){
                    rootMenu.LocalStorage.SetAs(StorageIndexer, index);
                    rootMenu.SetLocalStorageDirty();
                }
            });
            // Reported height includes InsetTop so following items clear the offset.
            return new SpawnResult(Height + InsetTop);
        }
    }
}
