// Stand-in for the Unity engine's MonoBehaviour: a scripted component whose message methods
// (Awake, Start, Update, LateUpdate, FixedUpdate, OnEnable, OnDisable, OnDestroy) the frame loop
// calls, and which runs coroutines.
using System.Collections;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken;
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }
}
