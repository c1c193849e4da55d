// Stand-in for the Unity engine's Application. The driver sets isBatchMode for a headless server.
namespace UnityEngine
{
    public static class Application
    {
        public static bool isBatchMode { get; set; }
    }
}
