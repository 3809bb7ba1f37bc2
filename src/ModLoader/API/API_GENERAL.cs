/*
 * Collects small extension helpers: typed lookups on Newtonsoft JObject and JToken values, enum
 * attribute access, copy-returning and in-place array edits, list helpers, Unity hierarchy and
 * colour utilities, and a repeatable string hash. None of the helpers hold state. Most stand
 * alone. GetAsOrDefault relies on the generic TryGetValue extension defined here, and
 * FindRecursive hands its work to a private depth-first search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Welremex;
using Shared;
using UnityEngine;
using Path = System.IO.Path;

namespace Welremex
{
  public static class Extensions
  {
    #region Non-Unity Specific
    // ---------------------------
    // Newtonsoft.Json extensions
    // ---------------------------

    #region JToken/JObject
    public static bool TryGetValue<T>(this JObject token, string propertyName, out T result) where T : JToken
    {
      // Cleared first so that callers see null whenever false is returned, including when the
      // property is absent.
      result = null;

      // Attempt to grab the value.
      if (token.TryGetValue(propertyName, out JToken value))
      {
        // Cast it to T if possible.
        result = value as T;
        // A property that exists but holds a different token kind, such as asking for JArray when
        // it holds a JValue, fails the as-cast, so the method returns false instead of throwing.
        return result != null;
      }

      // We did not retrieve a value.
      return false;
    }
    public static T ValueEnum<T>(this JToken token) where T : struct, Enum
    {
      // Enum.TryParse is case-sensitive here and also accepts numeric strings. Anything it cannot
      // parse yields default(T), the value 0, so callers cannot tell a failed parse from a real
      // zero member.
      return Enum.TryParse(token.Value<string>(), out T state) ? state : default;
    }
    public static T ValueEnum<T>(this JToken token, string key) where T : struct, Enum
    {
      // Works like the overload above, but reads the named child property first.
      return Enum.TryParse(token.Value<string>(key), out T result) ? result : default;
    }
    public static void SetAs(this JObject token, string propertyName, JToken val)
    {
      token[propertyName] = val;
    }
    public static T GetAsOrDefault<T>(this JObject token, string propertyName, T defaultValue)
    {
      // Because the out variable is JValue, this binds to the generic TryGetValue<T> extension
      // above, so a property holding an object or array falls through to defaultValue. A null
      // token also returns defaultValue.
      if (token != null && token.TryGetValue(propertyName, out JValue value))
      {
        return value.Value<T>();
      }

      return defaultValue;
    }
    public static bool TryGetAs<T>(this JObject token, string propertyName, out T result)
    {
      // Unlike GetAsOrDefault, any token kind is accepted and the conversion is left to Value<T>.
      // True only means that the property existed.
      if (token != null && token.TryGetValue(propertyName, out JToken value))
      {
        result = value.Value<T>();
        return true;
      }
      result = default;
      return false;
    }
    #endregion

    public static bool TryGetAttributeOfType<TAttribute>(this Enum enumVal, out TAttribute attribute) where TAttribute : Attribute
    {
      // The name produced by ToString selects the matching field on the enum type. The attribute
      // is read from that field with inherited attributes ignored, and the first one of type
      // TAttribute wins.
      var members = enumVal.GetType().GetMember(enumVal.ToString());
      attribute = members[0].GetCustomAttributes(false).OfType<TAttribute>().FirstOrDefault();

      return attribute != null;
    }
    #endregion

    #region Array Extensions
    public static void FillWithDefault<T>(this IList<T> collection, int upToCount)
    {
      // Pads with default(T) until Count reaches upToCount. A list already at or above that size
      // is left unchanged.
      while (collection.Count < upToCount)
      {
        collection.Add(default);
      }
    }

    public static bool ContainsByReference<T>(this T[] array, T item) where T : class
    {
      for (int i = 0; i < array.Length; i++)
      {
        // Under the class constraint, == on T compares references, so an equal but distinct object
        // is not found.
        if (array[i] == item)
          return true;
      }

      return false;
    }

    public static bool ContainsByReference<T>(this T[] array, T item, out int index) where T : class
    {
      for (int i = 0; i < array.Length; i++)
      {
        if (array[i] == item)
        {
          index = i;
          return true;
        }
      }

      // -1 signals that the item was not found.
      index = -1;
      return false;
    }

    /// <summary>
    /// Removes a member at the specified index. This is not an in-place operation,
    /// instead a duplicate array is created.
    /// </summary>
    /// <param name="array"></param>
    /// <param name="index"></param>
    /// <returns></returns>
    public static T[] RemoveAt<T>(this T[] array, int index)
    {
      // A one-element array yields an empty array whatever the index, and null is treated the same
      // way. Otherwise the input array is not modified.
      if (array == null || array.Length == 1)
        return new T[0];

      var newArray = new T[array.Length - 1];
      // Two copies skip the removed slot. For [a, b, c] and index 1, the first copy takes a, the
      // second moves c into slot 1, giving [a, c].
      Array.Copy(array, newArray, index);
      Array.Copy(array, index + 1, newArray, index, array.Length - index - 1);
      return newArray;
    }

    /// <summary>
    /// Appends to array. This is not an in-place operation,
    /// instead a duplicate array is created.
    /// </summary>
    /// <param name="array"></param>
    /// <param name="item"></param>
    /// <returns></returns>
    public static T[] Append<T>(this T[] array, T item)
    {
      // Null and empty arrays both produce a new single-element array.
      if (array == null || array.Length == 0)
        return new T[] { item };

      var newArray = new T[array.Length + 1];
      Array.Copy(array, newArray, array.Length);
      newArray[newArray.Length - 1] = item;
      return newArray;
    }
    public static void Insert<T>(this T[] array, T item, int index, int arrayLength = -1)
    {
      // By default the last element is treated as spare room and is overwritten when everything
      // from index onward moves right by one.
      if (arrayLength == -1)
        arrayLength = array.Length - 1;

      // Make room to insert the item at the desired index.
      // After this operation the items at index and either index + 1 or index must have the same value.
      Array.Copy(array, index, array, index + 1, arrayLength - index);
      // For [a, b, c, d] and inserting x at 1 with the default length, b and c move to slots 2 and
      // 3, d is overwritten, and the result is [a, x, b, c]. Array.Copy handles the overlapping
      // ranges correctly.
      array[index] = item;
    }

    public static bool Contains<T>(this T[] array, T item, int startIndex = -1, int endIndex = -1) where T : IEquatable<T>
    {
      if (array == null || array.Length == 0)
        return false;

      // -1 for either bound means the array's start or its end. endIndex is inclusive, so both
      // ends are checked.
      if (startIndex == -1)
        startIndex = 0;

      if (endIndex == -1)
        endIndex = array.Length - 1;

      for (int i = startIndex; i <= endIndex; i++)
      {
        if (array[i].Equals(item))
          return true;
      }

      return false;
    }

    public static void Insert<T>(this T[] array, T item1, T item2, int index, int arrayLength = -1)
    {
      // The default leaves the last two slots as room, so the final two elements are overwritten
      // by the shift of two.
      if (arrayLength == -1)
        arrayLength = array.Length - 2;

      // Make room to insert the items at the desired index.
      // After this operation the items at index and index + 1 must have the same value.
      Array.Copy(array, index, array, index + 2, arrayLength - index);
      array[index] = item1;
      array[index + 1] = item2;
    }

    public static void Shift<T>(this T[] array, int index, int count, int offset)
    {
      // Moves count items starting at index by offset positions within the same array, where a
      // negative offset moves left. Array.Copy handles overlapping ranges, and a zero offset skips
      // the copy entirely.
      if (offset != 0)
        Array.Copy(array, index, array, index + offset, count);
    }

    public static T[] ToArray<T>(this HashSet<T> hashset)
    {
      var array = new T[hashset.Count];

      int i = 0;
      // Element order follows the HashSet's enumeration order, which is not guaranteed to be
      // insertion order.
      foreach (var element in hashset)
      {
        array[i++] = element;
      }

      return array;
    }
    #endregion

    #region List Extensions

    /// <summary>
    /// Add if it's not already present
    /// </summary>
    public static bool AddIfUnique<T>(this IList<T> list, T item) where T : IEquatable<T>
    {
      // Linear scan with the default comparer, so each call costs O(n). It returns false without
      // adding when an equal item is found.
      var comparer = EqualityComparer<T>.Default;
      for (var i = 0; i < list.Count; i++)
      {
        if (comparer.Equals(list[i], item))
          return false;
      }
      list.Add(item);
      return true;
    }

    public static void Add<T>(this IList<T> thisList, IList<T> list)
    {
      // Either list being null makes this a no-op. Otherwise items are appended in source order.
      if (thisList == null || list == null)
        return;

      for (int i = 0; i < list.Count; i++)
        thisList.Add(list[i]);
    }
    #endregion

    #region Unity-Specific

    public static Color32 Linear(this Color32 col)
    {
      // Goes through Color to apply the sRGB-to-linear conversion, then converts back to byte
      // channels.
      return (Color32)((Color)col).linear;
    }

    public static Bounds Shift(this Bounds bounds, Vector3 vector)
    {
      // Bounds is a struct, so the input is left untouched and a moved copy with the same size is
      // returned.
      return new Bounds(bounds.center + vector, bounds.size);
    }

    public static void UpdateTextIfDifferent(this UnityEngine.UI.Text text, string newText)
    {
      // Assigns only when the string differs, so the setter is skipped for unchanged text.
      if (text.text != newText)
        text.text = newText;
    }

    public static void SetLayerRecursive(this GameObject gameObject, int layer)
    {
      Transform transform = gameObject.transform;
      if (transform.childCount > 0)
      {
        // Children get the new layer depth-first, before the object itself.
        for (int i = 0; i < transform.childCount; i++)
          transform.GetChild(i).gameObject.SetLayerRecursive(layer);
      }

      gameObject.layer = layer;
    }

    public static Transform FindRecursive(this Transform transform, string name)
    {
      Transform result = null;
      FindRecursiveCase(transform, name, ref result);
      return result;
    }

    /// <summary>
    /// Returns the transform with that name in the hierarchy
    /// </summary>
    private static bool FindRecursiveCase(Transform transform, string name, ref Transform result)
    {
      // string.Compare without options is case-sensitive and culture-aware. The first match in a
      // parent-before-children, depth-first walk is returned, and result stays null when nothing
      // matches.
      if (string.Compare(transform.name, name) == 0)
      {
        result = transform;
        return true;
      }

      if (transform.childCount > 0)
      {
        for (int i = 0; i < transform.childCount; i++)
        {
          // A true result from any child stops the search at once, so later siblings are not
          // visited.
          if (FindRecursiveCase(transform.GetChild(i), name, ref result))
            return true;
        }
      }

      return false;
    }
    #endregion
  }

  public static class Hashing
  {
    /// <summary>
    /// Quick reproducable string hash (same string same result)
    /// </summary>
    /// <param name="str"></param>
    public static int HashToSeed(string str)
    {
      int hash = 0;
      for (int i = 0; i < str.Length; i++)
      {
        // Overflow wraps in the default unchecked context, so long strings still give a stable
        // value. For "ab" the hash is 97, then 37*97+98 = 3687, and an empty string gives 0.
        hash = 37 * hash + str[i];
      }
      return hash;
    }
  }
}
