/*
 * Hosts the pooled list for plain strings shown with legacy UI Text. It builds the generic
 * implementation in Awake and forwards enable, disable, late-update and resize calls to it. Its
 * Sizer measures each string with the prototype's own text settings, so measured heights match
 * what the instances render.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Welremex.UI
{
    [RequireComponent(typeof(ScrollRect))]
    public class PooledScrollRectTextUGUI : MonoBehaviour
    {
        public GameObject Prototype;
        public int Capacity;
        private PooledScrollRectGeneric<string, Sizer> implementation;

        public PooledScrollRectGeneric<string, Sizer> Implementation => implementation;

        private void Awake()
        {
            this.implementation = new PooledScrollRectGeneric<string, Sizer>(this.GetComponent<ScrollRect>(),
                Prototype, new Sizer(Prototype.GetComponent<Text>()), Capacity);
        }

        private void OnEnable()
        {
            this.implementation.OnEnable();
        }

        private void OnDisable()
        {
            this.implementation.OnDisable();
        }

        private void LateUpdate()
        {
            this.implementation.LateUpdate();
        }

        private void OnRectTransformDimensionsChange()
        {
            // Skipped while Awake has not created the implementation.
            this.implementation?.OnResize();
        }

        public class Sizer : IScrollRectDataSizer<string>
        {
            private Text sizer;

            public Sizer(Text sizer)
            {
                this.sizer = sizer;
            }

            public void ApplyData(GameObject instance, int dataIndex, string data)
            {
                instance.GetComponent<Text>().text = data;
            }

            public float GetHeight(string data, float width)
            {
                // Uses the prototype's layout text generator with its generation settings at the
                // given width. The returned preferred height becomes the item's stored height.
                return this.sizer.cachedTextGeneratorForLayout.GetPreferredHeight(data,
                    this.sizer.GetGenerationSettings(new Vector2(width, 25f)));
            }

            public void Reset(GameObject instance, int dataIndex, string data)
            {
            }
        }
    }
}
