// Stand-in for the Unity engine's WaitForSecondsRealtime yield instruction (real time).
namespace UnityEngine
{
    public class WaitForSecondsRealtime
    {
        internal readonly float seconds;

        public WaitForSecondsRealtime(float time)
        {
            seconds = time;
        }
    }
}
