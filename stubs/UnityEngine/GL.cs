// Stand-in for the Unity engine's GL.
namespace UnityEngine
{
    public static class GL
    {
        /// <summary>Clears the active render texture (the screen, which keeps nothing, when none is
        /// active); only the colour is kept, so clearDepth has no visible effect.</summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            var target = RenderTexture.active;
            if (target == null || !clearColor)
                return;
            if (!target.IsCreated())
                target.Create();
            target.clearedTo = backgroundColor;
        }
    }
}
