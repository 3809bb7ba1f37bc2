// Stand-in for Unity's TMPro.TMP_Text: TextMesh Pro text; a server has no fonts, so it keeps the text and it takes no room.
using UnityEngine;

namespace TMPro
{
	public class TMP_Text : Behaviour
	{
		public string text { get; set; }

		public Color color { get; set; } = Color.white;

		public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;

		public float fontSizeMin { get; set; }

		public float fontSizeMax { get; set; }

		public bool enableAutoSizing { get; set; }

		public float preferredWidth
		{
			get
			{
				return 0f;
			}
		}

		public float preferredHeight
		{
			get
			{
				return 0f;
			}
		}

		public void SetText(string sourceText, bool syncTextInputBox)
		{
			text = sourceText;
		}

		public Vector2 GetPreferredValues(string text, float width, float height)
		{
			return Vector2.zero;
		}
	}
}
