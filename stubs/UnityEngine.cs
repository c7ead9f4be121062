// Stand-in for the Unity engine: only the Debug.Log that the library calls, writing to standard output.
using System;

namespace UnityEngine
{
    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }
    }
}
