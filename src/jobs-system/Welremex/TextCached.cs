using UnityEngine.UI;

namespace Welremex
{
	/// <summary>
	/// Basic UI text that caches setting the same text, saving unnecessary performance.
	/// </summary>
	public class TextCached : Text
	{
		public override string text
		{
			get => base.text;
			set
			{
				// Since cachedText starts null, a first null assignment is skipped.
				if (!string.Equals(value, cachedText))
				{
					cachedText = value;
					base.text = value;
				}
			}
		}

		private string cachedText;
	}
}
