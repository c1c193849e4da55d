// Stand-in for the Unity engine's Time: the simulated clock the frame loop advances.
namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }
}
