// Stand-in for the game's ZDOVars: the key hashes of the values game objects keep in their ZDOs,
// each the stable hash of a plain key name.
using System;

public static partial class ZDOVars
{
    public static int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static int s_cheatedQueued = "cheatedQueued".GetStableHashCode();
    public static int s_dead = "dead".GetStableHashCode();
    public static int s_emote = "emote".GetStableHashCode();
    public static int s_emoteID = "emoteID".GetStableHashCode();
    public static int s_fuel = "fuel".GetStableHashCode();
    public static int s_inUse = "inUse".GetStableHashCode();
    public static int s_itemData = "itemData".GetStableHashCode();
    public static int s_items = "items".GetStableHashCode();
    public static int s_owner = "owner".GetStableHashCode();
    public static int s_ownerName = "ownerName".GetStableHashCode();
    public static int s_piece = "piece".GetStableHashCode();
    public static int s_playerID = "playerID".GetStableHashCode();
    public static int s_queued = "queued".GetStableHashCode();
    public static int s_spawnPoint = "spawnPoint".GetStableHashCode();
    public static int s_spawnTime = "spawnTime".GetStableHashCode();
    public static int s_state = "state".GetStableHashCode();
    public static int s_creator = "creator".GetStableHashCode();
    public static int s_health = "health".GetStableHashCode();
    public static int s_text = "text".GetStableHashCode();
    public static int s_author = "author".GetStableHashCode();
    public static int s_content = "content".GetStableHashCode();
    public static int s_startTime = "startTime".GetStableHashCode();
    public static int s_accTime = "accTime".GetStableHashCode();
    public static int s_spawnAmount = "spawnAmount".GetStableHashCode();
    public static int s_timeOfDeath = "timeOfDeath".GetStableHashCode();
    public static int s_permitted = "permitted".GetStableHashCode();
    public static int s_enabled = "enabled".GetStableHashCode();
}
