// Stand-in for the Unity engine's WaitForSeconds yield instruction (scaled game time).
namespace UnityEngine
{
    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }
}
