// Stand-in for the Unity engine's coroutine handle.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's opaque coroutine handle, this one holds the coroutine's whole run state,
    /// which Engine steps.
    /// </summary>
    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> frames = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal float resumeTime = float.MinValue;
        internal bool realtime;
        internal Coroutine waitingFor;
        internal bool done;
    }
}
