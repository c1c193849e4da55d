// Driver for the game stand-in: tears down every area's singletons and the engine's objects.
public static partial class Host
{
    /// <summary>Driver: ends the session and destroys the world, the player and the UI.</summary>
    public static void Shutdown()
    {
        ResetUi();
        ResetPlayer();
        ResetWorld();
        ResetItems();
        ResetNet();
        UnityEngine.Engine.Reset();
    }
}
