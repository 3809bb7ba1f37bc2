// Stand-in for Unity's UnityEngine.GUILayout: immediate-mode GUI calls; a server shows no GUI, so no button is ever pressed and fields keep their values.
using System;

namespace UnityEngine
{
	public static class GUILayout
	{
		public sealed class AreaScope : IDisposable
		{
			public AreaScope(Rect screenRect)
			{
				BeginArea(screenRect);
			}

			public void Dispose()
			{
				EndArea();
			}
		}

		public sealed class ScrollViewScope : IDisposable
		{
			public ScrollViewScope(Vector2 scrollPosition, params GUILayoutOption[] options)
			{
				this.scrollPosition = scrollPosition;
			}

			public Vector2 scrollPosition { get; set; }

			public void Dispose()
			{
				EndScrollView();
			}
		}

		public static void BeginArea(Rect screenRect)
		{
		}

		public static void EndArea()
		{
		}

		public static Vector2 BeginScrollView(Vector2 scrollPosition)
		{
			return scrollPosition;
		}

		public static void EndScrollView()
		{
		}

		public static void BeginHorizontal()
		{
		}

		public static void EndHorizontal()
		{
		}

		public static void Label(string text)
		{
		}

		public static void Box(string text)
		{
		}

		public static void Box(Texture image)
		{
		}

		public static bool Button(string text)
		{
			return false;
		}

		public static bool Toggle(bool value, string text)
		{
			return value;
		}

		public static string TextField(string text)
		{
			return text;
		}

		public static string TextField(string text, int maxLength)
		{
			return text;
		}

		public static string PasswordField(string password, char maskChar)
		{
			return password;
		}

		public static float HorizontalSlider(float value, float leftValue, float rightValue)
		{
			return value;
		}

		public static int SelectionGrid(int selected, string[] texts, int xCount)
		{
			return selected;
		}

		public static void Space(float pixels)
		{
		}

		public static GUILayoutOption Width(float width)
		{
			return new GUILayoutOption();
		}
	}
}
