/*
 * Integer slider element of a network menu, with an optional number label on one side and an
 * optional JSON payload. Serialize and Deserialize share one field order, with the payload
 * prefixed by a presence flag. Spawn lays out the slider and label side by side and, in
 * interactive menus, writes each new value into the menu's local storage under Identifier.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Welremex;

namespace NetworkUI.Items
{
	[NetworkUIBlockType((byte)ENetworkBlockType.SliderInt)]
	public class SliderInt : IItem
	{
		/// <summary>
		/// Where the current number is shown; None gives the whole width to the slider.
		/// </summary>
		public enum ENumberSide : byte
		{
			None,
			Left,
			Right
		}

		public string Identifier;
		public int Value;
		public int Min;
		public int Max;
		public int Width;
		public int Height;
		public ENumberSide NumberSide;
		public int NumberWidth;
		/// <summary>
		/// Optional JSON carried with the slider; null is sent as a false flag with no token after
		/// it.
		/// </summary>
		public JToken SliderPayload;

		static GameObject PrefabSlider;

		public SliderInt()
		{
		}

		public SliderInt(string identifier, int value, int min, int max, int width, int height)
		{
			Identifier = identifier;
			Value = value;
			Min = min;
			Max = max;
			Width = width;
			Height = height;
		}

		public void Serialize(ByteBuilder b)
		{
			b.Write((byte)ENetworkBlockType.SliderInt);
			b.Write(Identifier);
			b.WriteVariable(Value);
			b.WriteVariable(Min);
			b.WriteVariable(Max);
			b.WriteVariable(Width);
			b.WriteVariable(Height);
			b.Write((byte)NumberSide);
			b.WriteVariable(NumberWidth);
			// The bool tells Deserialize whether a token follows.
			if (SliderPayload != null)
			{
				b.Write(true);
				JSONHelper.SerializeTokenToMemory(b, SliderPayload);
			}
			else
			{
				b.Write(false);
			}
		}

		public SliderInt Deserialize(ByteReader reader)
		{
			Identifier = reader.ReadString();
			Value = reader.ReadVariableInt();
			Min = reader.ReadVariableInt();
			Max = reader.ReadVariableInt();
			Width = reader.ReadVariableInt();
			Height = reader.ReadVariableInt();
			NumberSide = (ENumberSide)reader.ReadU8();
			NumberWidth = reader.ReadVariableInt();
			SliderPayload = reader.ReadBool() ? JSONHelper.DeserializeToToken(reader) : null;
			return this;
		}

		public SpawnResult Spawn(NetworkMenu rootMenu, RectTransform parent, float insetTop, float insetLeft, float maxWidth)
		{
			if (PrefabSlider == null)
			{
				PrefabSlider = Resources.Load<GameObject>("NetworkSliderInt");
			}
			float width = CommonMethods.GetAdjustedWidth(parent, maxWidth, Width);
			// Layout example: width 200 with NumberWidth 40 on the Left puts the slider at
			// insetLeft + 40 with width 160 and the number at insetLeft. On the Right, the slider
			// starts at insetLeft and the number at insetLeft + 160.
			float numberWidth = NumberSide == ENumberSide.None ? 0 : NumberWidth;
			float sliderLeft = NumberSide == ENumberSide.Left ? insetLeft + numberWidth : insetLeft;
			float sliderWidth = width - numberWidth;
			GameObject sliderGO = Object.Instantiate(PrefabSlider, parent);
			CommonMethods.SetInsetAndSize(sliderGO.GetComponent<RectTransform>(), sliderLeft, insetTop, sliderWidth, Height);
			UnityEngine.UI.Slider slider = sliderGO.GetComponent<UnityEngine.UI.Slider>();
			// Min and Max are set before the value, so the slider clamps Value into that range.
			slider.wholeNumbers = true;
			slider.minValue = Min;
			slider.maxValue = Max;
			// Both listeners are added after this assignment, so setting the starting value
			// triggers neither of them.
			slider.value = Value;
			if (NumberSide != ENumberSide.None)
			{
				float numberLeft = NumberSide == ENumberSide.Left ? insetLeft : insetLeft + sliderWidth;
				TMPro.TextMeshProUGUI number = CommonMethods.CreateLabel(rootMenu, new LabelData(Value.ToString(), ELabelAlignment.MiddleCenter, 16, LabelData.ELocalizationType.None), parent, insetTop, numberLeft, Height, numberWidth, false).Item1.GetComponent<TMPro.TextMeshProUGUI>();
				slider.onValueChanged.AddListener(delegate(float newValue)
				{
					// Slider values arrive as floats; rounding keeps the label an integer.
					number.text = Mathf.RoundToInt(newValue).ToString();
				});
			}
			// Only interactive menus record the value; in other menus the slider only updates the
			// number label.
			if (rootMenu.IsInteractive)
			{
				slider.onValueChanged.AddListener(delegate(float newValue)
				{
					// Stored as a rounded int under Identifier, after which local storage is
					// marked dirty.
					rootMenu.LocalStorage[Identifier] = Mathf.RoundToInt(newValue);
					rootMenu.SetLocalStorageDirty();
				});
			}
			return new SpawnResult(Height);
		}
	}
}
