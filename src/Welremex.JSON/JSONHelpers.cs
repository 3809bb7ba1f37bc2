/*
 * Binds and reads JSON tokens as SQLite text columns, reads blob columns into pooled builders, and
 * checks SQLite status codes. The static constructor uses reflection to bind two delegates to the
 * provider's non-public NativeMethods type. Text can then be read as a raw native pointer and a
 * length. ReadJToken parses straight from that memory instead of going through a managed string or
 * array.
 */
using Newtonsoft.Json.Linq;
using Welremex.Collections.Native;
using Welremex.LZ4;
using SQLitePCL;

namespace Welremex
{
  public static class SQLiteHelper
  {
    private static readonly sqlite3_column_bytes_delegate sqlite3_column_bytes;
    private static readonly sqlite3_column_text_delegate sqlite3_column_text;

    /// <summary>
    /// Initializes static members of the <see cref="SQLiteHelper" /> class.
    /// This uses reflection once to get the NativeMethods.sqlite3_column_text and NativeMethods.sqlite3_column_bytes methods, which return
    /// unsafe byte pointers, whereas the normal ones return strings or byte array, resulting in additional heap allocations.
    /// </summary>
    static SQLiteHelper()
    {
      // yeah, let's hack it to call mostly internal methods
      sqlite3_column_bytes = (sqlite3_column_bytes_delegate)typeof(SQLite3Provider_e_sqlite3).GetNestedType("NativeMethods", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
        .GetMethod("sqlite3_column_bytes", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
        .CreateDelegate(typeof(sqlite3_column_bytes_delegate));
      // Uses the same lookup as above, for the text accessor. If the reflection chain finds
      // nothing it throws, and the type initializer fails.
      sqlite3_column_text = (sqlite3_column_text_delegate)typeof(SQLite3Provider_e_sqlite3).GetNestedType("NativeMethods", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
        .GetMethod("sqlite3_column_text", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
        .CreateDelegate(typeof(sqlite3_column_text_delegate));

    }

    public static void BindJToken(sqlite3_stmt stmt, JToken token, int index)
    {
      if (token == null)
      {
        CheckResult(raw.sqlite3_bind_text(stmt, index, (string)null));
      }
      else
        using (var bytes = ByteBuilder.Get())
        {
          // The token is serialized into the pooled builder as a C-style string, so its written
          // bytes can be passed as utf8z.
          JSONHelper.SerializeTokenToMemoryCString(bytes, token);
          CheckResult(raw.sqlite3_bind_text(stmt, index, utf8z.FromSpan(bytes.WrittenBufferAsReadonlySpan())));
        }
    }

    public static unsafe JToken ReadJToken(sqlite3_stmt stmt, int index)
    {
      // SQLite expects the text pointer to be fetched before the byte count. The pointer stays
      // valid only until the statement is stepped, reset or finalized, so the token has to be
      // fully parsed within this call.
      var ptr = sqlite3_column_text(stmt, index);
      var bytes = sqlite3_column_bytes(stmt, index);
      // The dummy allocator wraps the native column memory without copying or owning it.
      UnsafeNativeArray<byte, UnsafeDummyAllocator> array = new UnsafeNativeArray<byte, UnsafeDummyAllocator>(ptr, bytes);

      using (var reader = ByteReader.Get<UnsafeDummyAllocator>(array, 0, -1))
      {
        return reader.ReadJToken(array.Length);
      }
    }

    public static ByteBuilder ReadColumnBlob(sqlite3_stmt stmt, int index)
    {
      var bytes = raw.sqlite3_column_blob(stmt, index);
      // The pooled builder is returned undisposed, so the caller takes ownership of it.
      var result = ByteBuilder.Get();
      result.InitializeFrom(bytes);

      return result;
    }

    public static void CheckResult(int val)
    {
      switch (val)
      {
        // OK, ROW and DONE are all normal outcomes. Any other code is only logged, so execution
        // continues without an exception.
        case raw.SQLITE_OK:
        case raw.SQLITE_ROW:
        case raw.SQLITE_DONE:
          return;
        default:
          Log.WriteError($"Unexpected SQLite result type: {val}");
          break;
      }
    }


    private unsafe delegate byte* sqlite3_column_text_delegate(sqlite3_stmt stmt, int index);

    private delegate int sqlite3_column_bytes_delegate(sqlite3_stmt stmt, int index);


  }
}
