// Stand-in for Unity's UnityEngine.GUILayout: immediate-mode GUI calls; a server shows no GUI, so a button or toggle is pressed and a text field typed into only by Click and Type, other fields keep their values.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public static class GUILayout
	{
		private static readonly List<string> s_Clicks = new List<string>();
		private static readonly Dictionary<string, string> s_Typed = new Dictionary<string, string>();
		private static string s_LastLabel;

		public static void Click(string buttonText)
		{
			lock (s_Clicks)
			{
				s_Clicks.Add(buttonText);
			}
		}

		public static void Type(string labelText, string text)
		{
			lock (s_Typed)
			{
				s_Typed[labelText] = text;
			}
		}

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
			s_LastLabel = text;
		}

		public static void Box(string text)
		{
		}

		public static void Box(Texture image)
		{
		}

		/// <summary>
		/// Unity returns true when clicked; here each matching Click gives one true result and is
		/// used up.
		/// </summary>
		public static bool Button(string text)
		{
			lock (s_Clicks)
			{
				return s_Clicks.Remove(text);
			}
		}

		public static bool Toggle(bool value, string text)
		{
			lock (s_Clicks)
			{
				return s_Clicks.Remove(text) ? !value : value;
			}
		}

		/// <summary>
		/// Returns, once, what Type stored under the last Label's text; otherwise the given text,
		/// where Unity would take keyboard input.
		/// </summary>
		public static string TextField(string text)
		{
			lock (s_Typed)
			{
				return s_LastLabel != null && s_Typed.Remove(s_LastLabel, out string typed) ? typed : text;
			}
		}

		public static string TextField(string text, int maxLength)
		{
			string typed = TextField(text);
			return typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
		}

		public static string PasswordField(string password, char maskChar)
		{
			return TextField(password);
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
