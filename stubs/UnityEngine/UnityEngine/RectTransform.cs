// Stand-in for Unity's UnityEngine.RectTransform: a UI rectangle laid out against its parent's rectangle; nothing is drawn.
namespace UnityEngine
{
	public sealed class RectTransform : Transform
	{
		public enum Edge
		{
			Left = 0,
			Right = 1,
			Top = 2,
			Bottom = 3
		}

		public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

		public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

		public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

		public Vector2 sizeDelta { get; set; }

		public Vector2 anchoredPosition { get; set; }

		public Vector2 offsetMax
		{
			get
			{
				return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
			}
		}

		public Rect rect
		{
			get
			{
				Vector2 parentSize = parent is RectTransform parentRect ? parentRect.rect.size : Vector2.zero;
				Vector2 size = sizeDelta + Vector2.Scale(anchorMax - anchorMin, parentSize);
				return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
			}
		}

		public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
		{
			int axis = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
			bool fromEnd = edge == Edge.Top || edge == Edge.Right;
			float anchor = fromEnd ? 1f : 0f;
			Vector2 min = anchorMin;
			Vector2 max = anchorMax;
			Vector2 delta = sizeDelta;
			Vector2 position = anchoredPosition;
			float pivotValue = axis == 0 ? pivot.x : pivot.y;
			float offset = fromEnd ? -inset - size * (1f - pivotValue) : inset + size * pivotValue;
			if (axis == 0)
			{
				min.x = anchor;
				max.x = anchor;
				delta.x = size;
				position.x = offset;
			}
			else
			{
				min.y = anchor;
				max.y = anchor;
				delta.y = size;
				position.y = offset;
			}
			anchorMin = min;
			anchorMax = max;
			sizeDelta = delta;
			anchoredPosition = position;
		}

		/// <summary>
		/// An array shorter than four throws IndexOutOfRangeException here, while Unity logs an
		/// error and returns without filling it.
		/// </summary>
		public void GetWorldCorners(Vector3[] fourCornersArray)
		{
			Rect local = rect;
			fourCornersArray[0] = TransformPoint(new Vector3(local.xMin, local.yMin, 0f));
			fourCornersArray[1] = TransformPoint(new Vector3(local.xMin, local.yMax, 0f));
			fourCornersArray[2] = TransformPoint(new Vector3(local.xMax, local.yMax, 0f));
			fourCornersArray[3] = TransformPoint(new Vector3(local.xMax, local.yMin, 0f));
		}
	}
}
