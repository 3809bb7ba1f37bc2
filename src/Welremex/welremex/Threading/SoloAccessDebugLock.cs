using System.Diagnostics;

namespace Welremex.Threading
{
    /// <summary>
    /// Ownership hooks marked Conditional on UNITY_ASSERTIONS, so calls to them are compiled out
    /// unless that symbol is defined; each body is empty.
    /// </summary>
    public struct SoloAccessDebugLock
    {
        [Conditional("UNITY_ASSERTIONS")]
        public void TakeOwnership()
        {
        }

        [Conditional("UNITY_ASSERTIONS")]
        public void ReturnOwnership()
        {
        }

        [Conditional("UNITY_ASSERTIONS")]
        public void AssertCanTakeOwnership()
        {
        }
    }
}
