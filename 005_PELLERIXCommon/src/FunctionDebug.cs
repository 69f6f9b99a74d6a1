using System.Diagnostics;

namespace PELLERIX.Common
{
    /// <summary>
    /// Debug brackets around a function: traced in debug builds only.
    /// </summary>
    public static class FunctionDebug
    {
        [Conditional("DEBUG")]
        public static void BeginFunction(string name)
        {
            Debug.WriteLine("> " + name);
        }

        [Conditional("DEBUG")]
        public static void EndFunction(string name)
        {
            Debug.WriteLine("< " + name);
        }
    }
}
