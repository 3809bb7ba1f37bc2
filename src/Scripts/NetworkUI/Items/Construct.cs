/*
 * Value types shared by menu items: SpawnResult carries the height an item used when laid out, and
 * LabelData describes a label's color, text, alignment, font size cap and how its text is
 * localized. LabelData is written by WriteTo and read back by its ByteReader constructor in the
 * same field order, so the two must change together.
 */
using Newtonsoft.Json.Linq;
using Welremex;
using UnityEngine;

namespace NetworkUI
{
    public struct SpawnResult
    {
        public float Height;

        public SpawnResult(float height)
        {
            Height = height;
        }
    }

    public struct LabelData
    {
        public enum ELocalizationType : byte
        {
            None,
            Sentence,
            Type,
            TypeUse,
            /// <summary>
            /// Localize and ForceLocalized share Sentence's value, so all three serialize as the
            /// same byte and take the same branch in GetLocalizedText.
            /// </summary>
            Localize = Sentence,
            ForceLocalized = Sentence
        }
        
        public Color color;
        public string text;
        public ELabelAlignment alignment;
        public int maxFontSize;
        public ELocalizationType localizationType;

        /// <summary>
        /// Reads in WriteTo's order: four floats r, g, b, a, then the text, then alignment and font
        /// size as variable ints, then one byte for the localization type.
        /// </summary>
        public LabelData(ByteReader reader)
        {
            color = new Color(reader.ReadF32(), reader.ReadF32(), reader.ReadF32(), reader.ReadF32());
            text = reader.ReadString();
            alignment = (ELabelAlignment)reader.ReadVariableInt();
            maxFontSize = reader.ReadVariableInt();
            localizationType = (ELocalizationType)reader.ReadU8();
        }

        public LabelData(string text, TextAnchor alignment, int maxFont, ELocalizationType localizationType)
        {
            // Every component is -1, outside Unity's usual 0 to 1 range; the text-only constructor
            // passes the same color on.
            color = new Color(-1, -1, -1, -1);
            this.text = text;
            // Only UpperLeft, MiddleCenter and MiddleRight carry over; any other anchor, such as
            // LowerRight or UpperCenter, becomes MiddleLeft.
            switch (alignment)
            {
                case TextAnchor.UpperLeft:
                    this.alignment = ELabelAlignment.UpperLeft;
                    break;
                case TextAnchor.MiddleCenter:
                    this.alignment = ELabelAlignment.MiddleCenter;
                    break;
                case TextAnchor.MiddleRight:
                    this.alignment = ELabelAlignment.MiddleRight;
                    break;
                default:
                    this.alignment = ELabelAlignment.MiddleLeft;
                    break;
            }

            this.maxFontSize = maxFont;
            this.localizationType = localizationType;
        }

        public LabelData(string text, Color color, TextAnchor alignment, int maxFont = 16, ELocalizationType localizationType = ELocalizationType.Sentence)
        {
            this.color = color;
            this.text = text;
            switch (alignment)
            {
                case TextAnchor.UpperLeft:
                    this.alignment = ELabelAlignment.UpperLeft;
                    break;
                case TextAnchor.MiddleCenter:
                    this.alignment = ELabelAlignment.MiddleCenter;
                    break;
                case TextAnchor.MiddleRight:
                    this.alignment = ELabelAlignment.MiddleRight;
                    break;
                default:
                    this.alignment = ELabelAlignment.MiddleLeft;
                    break;
            }

            this.maxFontSize = maxFont;
            this.localizationType = localizationType;
        }

        /// <summary>
        /// Delegates to the color constructor with the same all -1 color, so every field is set in
        /// one place.
        /// </summary>
        public LabelData(string text, ELabelAlignment alignment = ELabelAlignment.Default, int maxFont = 16, ELocalizationType localizationType = ELocalizationType.Sentence) : this(text, new Color(-1, -1, -1, -1), alignment, maxFont, localizationType)
        {
        }

        public LabelData(string text, Color color, ELabelAlignment alignment = ELabelAlignment.Default, int maxFontSize = 16, ELocalizationType localizationType = ELocalizationType.Sentence)
        {
            this.localizationType = localizationType;
            this.color = color;
            this.text = text;
            this.alignment = alignment;
            this.maxFontSize = maxFontSize;
        }

        public TMPro.TextAlignmentOptions ProAlignment
        {
            get
            {
                // Default maps to Left; any other value is cast straight to TextAlignmentOptions,
                // which relies on ELabelAlignment's numbers matching TMPro's.
                if (alignment == ELabelAlignment.Default)
                {
                    return TMPro.TextAlignmentOptions.Left;
                }

                return (TMPro.TextAlignmentOptions)alignment;
            }
        }

        /// <summary>
        /// Returns the stored text unchanged; only the overload taking a locale performs a lookup.
        /// </summary>
        public string GetLocalizedText()
        {
            return text;
        }
        
        /// <summary>
        /// Sentence looks the text up as a sentence key, while Type and TypeUse treat it as an item
        /// type name resolved through ItemTypes. TypeUse falls back to the raw text when no use
        /// string exists, as do None and any unlisted byte value.
        /// </summary>
        public string GetLocalizedText(string locale)
        {
            switch (this.localizationType)
            {
                case ELocalizationType.Sentence:
                    return Localization.GetSentence(locale, text);
                case ELocalizationType.Type:
                    return Localization.GetType(locale, ItemTypes.GetType(text));
                case ELocalizationType.TypeUse:
                    if (Localization.TryGetTypeUse(locale, ItemTypes.GetType(text), out var result))
                    {
                        return result;
                    }
				
                    return text;
                default:
                    return text;
            }
        }

        /// <summary>
        /// The wire layout read by the ByteReader constructor; reordering a write here without the
        /// matching read shifts every later field.
        /// </summary>
        public void WriteTo(ByteBuilder b)
        {
            b.Write(this.color.r);
            b.Write(this.color.g);
            b.Write(this.color.b);
            b.Write(this.color.a);
            b.Write(this.text);
            b.WriteVariable((int)this.alignment);
            b.WriteVariable(this.maxFontSize);
            b.Write((byte)this.localizationType);
        }
    }
}
