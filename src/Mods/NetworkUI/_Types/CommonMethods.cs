/*
 * Shared layout and widget helpers used by the items' Spawn methods. Positioning is top-left
 * based: SetInsetAndSize pins pivot and anchors to the parent's top-left corner and places a rect
 * by left and top insets. GetAdjustedWidth turns a bounding width and a desired width into the
 * width actually used. The widget helpers load their prefab from Resources on first use and keep
 * it in a static field. Toggles and input fields read their initial state from the menu's
 * LocalStorage.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace NetworkUI.Items{
    public static class CommonMethods {
        private static GameObject PrefabToggle;
        private static GameObject PrefabInputfield;
        private static GameObject PrefabLabel;

        /// <summary> Gets called when a menu gets created. Useful when you want 1 container to store the rest.</summary>
        /// <param name="parent"> The parent within which this container must fit.</param>
        public static RectTransform CreateContainer(string name, RectTransform parent, float insetLeft, float insetTop, float width, float height)
        {
            // A non-positive width fills from insetLeft to the parent's right edge: a 300-wide
            // parent with insetLeft 20 gives 280.
            if (width <= 0) width = parent.rect.width - insetLeft; //extends to the end to the heighest width
            //spawn a new container
            var newContainer = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            newContainer.SetParent(parent);
            SetInsetAndSize(newContainer, insetLeft, insetTop, width, height);
            return newContainer;
        }

        public static void CreateToggle(NetworkMenu rootMenu, string StorageIndexer, float marginLeft, float marginTop, float size, RectTransform parent)
        {
            if (PrefabToggle==null) PrefabToggle = Resources.Load<GameObject>("NetworkToggle");
            var newToggleGO = Object.Instantiate(PrefabToggle, parent);
            var toggleRT = newToggleGO.GetComponent<RectTransform>();
            // Left and top edge sizing makes the toggle a size-by-size square at the margins. The
            // prefab's first child is then made the same square at the toggle's origin, so the
            // prefab must have at least one child.
            toggleRT.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, marginLeft, size);
            toggleRT.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, marginTop, size);
            var BackgroundRT = toggleRT.GetChild(0).GetComponent<RectTransform>();
            BackgroundRT.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, 0, size);
            BackgroundRT.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 0, size);

            var toggle = newToggleGO.GetComponent<UnityEngine.UI.Toggle>();
            toggle.isOn = rootMenu.LocalStorage.Value<bool>(StorageIndexer);
            // Only interactive menus write back. The stored bool is updated and marked dirty only
            // when it differs from the new state.
            if (rootMenu.IsInteractive) toggle.onValueChanged.AddListener(delegate(bool state){
                if (rootMenu.LocalStorage.Value<bool>(StorageIndexer) != state){
                    rootMenu.LocalStorage[StorageIndexer] = state;
                    rootMenu.SetLocalStorageDirty();
                }
            });
        }

        public static void CreateInputfield(NetworkMenu rootMenu, string UniqueIdentifier, float marginLeft, float marginRight, float marginVertical, float width, float height, RectTransform parent, UnityAction<string> onClick)
        {
            if (PrefabInputfield==null) PrefabInputfield = Resources.Load<GameObject>("NetworkInputfield");
            var newInputfieldGO = Object.Instantiate(PrefabInputfield, parent);
            var toggleRT = newInputfieldGO.GetComponent<RectTransform>();
            // The field width is what remains after both side margins: width 200 with margins 10
            // and 10 gives 180. marginVertical only offsets from the top, and height is used as
            // given.
            float inputfieldWidth = width - marginLeft - marginRight;
            toggleRT.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, marginLeft, inputfieldWidth);
            toggleRT.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, marginVertical, height);

            var inputfield = newInputfieldGO.GetComponent<UnityEngine.UI.InputField>();
            // Text is prefilled only when LocalStorage holds the identifier. Saving is left to
            // onClick, which runs on end edit in interactive menus.
            if (rootMenu.LocalStorage.TryGetValue(UniqueIdentifier, out var currentLocalStorageValue)){ inputfield.text = currentLocalStorageValue.Value<string>(); }
            if (rootMenu.IsInteractive) inputfield.onEndEdit.AddListener(onClick);
        }

        /// <summary>
        /// Uses the menu's TextColor as the fallback color.
        /// </summary>
        public static (RectTransform, SpawnResult) CreateLabel(NetworkMenu menu, LabelData labelData, RectTransform parent, float insetTop, float insetSide, float height, float width, bool allowShrinking){
            return CreateLabel(menu.TextColor, labelData, parent, insetTop, insetSide, height, width, allowShrinking);
        }
        
        public static (RectTransform, SpawnResult) CreateLabel(Color fallbackTextColor, LabelData labelData, RectTransform parent, float insetTop, float insetSide, float height, float width, bool allowShrinking)
        {
            if (PrefabLabel==null) PrefabLabel = Resources.Load<GameObject>("NetworkLabel");
            var labelGO = Object.Instantiate(PrefabLabel, parent);
            var labelRT = labelGO.GetComponent<RectTransform>();
            //set initial size, which is full width
            labelRT.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, insetSide, width);
            //set text
            var TMProComponent = labelGO.GetComponent<TMPro.TextMeshProUGUI>();
            TMProComponent.color = labelData.color.a < 0 ? fallbackTextColor : labelData.color;
            TMProComponent.alignment = labelData.ProAlignment;
            // Auto-sizing between 8 and maxFontSize lets the text shrink to fit the box.
            TMProComponent.fontSizeMin = 8;
            TMProComponent.fontSizeMax = labelData.maxFontSize;
            TMProComponent.enableAutoSizing = true;
            TMProComponent.text = labelData.GetLocalizedText();
            // A non-positive height takes the text's preferred height, which depends on the text
            // and font sizes, so it must come after they are set.
            if (height<=0) height = TMProComponent.preferredHeight;
            labelRT.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, insetTop, height);
            
            // Narrows the rect to the text's preferred width when that is smaller, never wider:
            // width 200 with preferred width 120 gives 120.
            if (allowShrinking){
                float desiredWidth = TMProComponent.preferredWidth;
                if (desiredWidth >= 0 && desiredWidth < width) labelRT.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Left, insetSide, desiredWidth);
            }

            // The result carries the final height, including a preferred height chosen above.
            return (labelRT, new SpawnResult(height));
        }

        /// <summary>Gets the width within a rect transform without padding/whatever etc… pulling in internal margins</summary>
        public static float GetWidthInternal(RectTransform rectTF){
            // Starts from the rect width and subtracts a VerticalLayoutGroup's horizontal padding
            // if one is present: 300 wide with padding 10 and 10 gives 280.
            float insetLeft = rectTF.rect.width;
            var unityLayout1 = rectTF.GetComponent<VerticalLayoutGroup>();
            if (unityLayout1!=null) insetLeft -= unityLayout1.padding.horizontal;
            return insetLeft;
        }

        
        [System.Diagnostics.Contracts.Pure]
        public static float GetAdjustedWidth(RectTransform parent, float boundingWidth, float desiredElementWidth)
        {
            // A positive bounding width is capped by a positive desired width, and a non-positive
            // bounding width takes the desired width. If both are non-positive, the parent's inner
            // width is used. Examples: (300, 200) gives 200, (300, -1) gives 300, (0, 150) gives
            // 150, and (0, -1) gives the parent's inner width.
            if (boundingWidth <= 0) boundingWidth = desiredElementWidth;
            else if (desiredElementWidth > 0) boundingWidth = Mathf.Min(boundingWidth, desiredElementWidth);
            if (boundingWidth <= 0) boundingWidth = GetWidthInternal(parent);
            return boundingWidth;
        }
        
        public static void SetInsetAndSize(RectTransform rect, float x, float y, float width, float height)
        {
            // With pivot and both anchors at (0,1), anchoredPosition measures from the parent's
            // top-left to the rect's top-left, so y is negated to move downward. Because the
            // anchors coincide, sizeDelta equals the actual size.
            rect.pivot = new Vector2(0, 1);
            rect.anchorMin = new Vector2(0, 1);
            rect.anchorMax = new Vector2(0, 1);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = new Vector2(x, -y);
        }
    
        /// <summary>
        /// Changes only the height; with the top-left pivot set by SetInsetAndSize, the rect grows
        /// downward and its top edge stays in place.
        /// </summary>
        public static void SetHeight(RectTransform rect, float height)
        {
            Vector2 delta = rect.sizeDelta;
            delta.y = height;
            rect.sizeDelta = delta;
        }
    }
}
