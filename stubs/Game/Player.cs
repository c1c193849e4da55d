// Stand-in for the game's Player: the humanoid a person plays. It keeps the player id, custom data
// (which also holds the unique key-values), an 8x4 inventory saved with the profile, eaten foods
// whose timers run down, an equip action queue, building (place mode, selected piece, placement
// ghost, TryPlacePiece and ConsumeResources), crafting checks, teleporting, emotes written to its
// ZDO (the sit button toggles sitting), and death, which moves the inventory into a tombstone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    // Custom data: the add-ons' own entries and the unique key-values (AddUniqueKeyValue) alike.
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private long m_playerID;
    private string m_playerName = "";

    // Food.
    public int m_maxFoods = 3;
    private List<Food> m_foods = new List<Food>();

    // Equip action queue.
    public float m_equipDuration = 0.5f;
    private List<EquipQueueData> m_equipQueue = new List<EquipQueueData>();

    // Building.
    public float m_placeDelay = 0.4f;
    public float m_placeDistance = 2f;
    public List<Piece> m_buildPieces = new List<Piece>();
    private HashSet<string> m_knownMaterial = new HashSet<string>();
    private Piece m_selectedPiece;
    private GameObject m_placementGhost;
    private bool m_noPlacementCost;
    private float m_placePressedTime = -9999f;
    private float m_lastToolUseTime;

    // Teleport.
    private bool m_teleporting;
    private bool m_teleportMoved;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot = Quaternion.identity;
    private bool m_distantTeleport;

    // Emote.
    private string m_emote = "";
    private bool m_emoteOneshot;

    public class Food
    {
        public string m_name;
        public ItemDrop.ItemData m_item;
        public float m_time;
        public float m_health;
        public float m_stamina;
        public float m_eitr;

        public bool CanEatAgain() => m_item == null || m_time < m_item.m_shared.m_foodBurnTime / 2f;
    }

    public enum RequirementMode
    {
        CanBuild,
        IsKnown,
        CanAlmostBuild,
    }

    private class EquipQueueData
    {
        public ItemDrop.ItemData m_item;
        public bool m_equip;
        public float m_duration;
        public float m_time;
    }

    protected override void Awake()
    {
        base.Awake();
        // An instantiated copy gets its own collections, not the prefab's.
        m_customData = new Dictionary<string, string>(m_customData);
        m_foods = new List<Food>();
        m_equipQueue = new List<EquipQueueData>();
        m_buildPieces = new List<Piece>(m_buildPieces);
        s_players.Add(this);
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register("OnDeath", RPC_OnDeath);
            m_playerID = m_nview.GetZDO().GetLong(ZDOVars.s_playerID, 0L);
        }
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this)
            m_localPlayer = null;
        if (m_placementGhost)
            Object.Destroy(m_placementGhost);
    }

    internal static void ClearPlayers() => s_players.Clear();

    // ---------------------------------------------------------------- identity and key values

    public long GetPlayerID()
    {
        if (m_nview != null && m_nview.IsValid())
            return m_nview.GetZDO().GetLong(ZDOVars.s_playerID, m_playerID);
        return m_playerID;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name ?? "";
        if (m_nview != null && m_nview.IsValid())
            m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
    }

    public string GetPlayerName() => m_playerName;

    public void AddUniqueKeyValue(string key, string value) => m_customData[key] = value;

    public bool TryGetUniqueKeyValue(string key, out string value) => m_customData.TryGetValue(key, out value);

    // ---------------------------------------------------------------- frame update

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            return;
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        UpdateFood(dt);
        UpdateTeleport(dt);
        if (IsDead())
            return;
        UpdateEquipQueue(dt);
        if (this != m_localPlayer)
            return;
        bool takeInput = !InventoryGui.IsVisible() && !Console.IsVisible() && !Menu.IsVisible();
        if (InPlaceMode())
            UpdatePlacement(takeInput, dt);
        else if (m_placementGhost)
        {
            Object.Destroy(m_placementGhost);
            m_placementGhost = null;
        }
        // The sit button toggles sitting (the "sit" emote, held until stopped).
        if (takeInput && (ZInput.GetButtonDown("Sit") || ZInput.GetButtonDown("JoySit")))
            StartEmote(m_emote == "sit" && !m_emoteOneshot ? "" : "sit", false);
    }

    // ---------------------------------------------------------------- spawn, save and load

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        m_dead = false;
        m_teleporting = false;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
            m_nview.GetZDO().Set(ZDOVars.s_dead, false);
    }

    /// <summary>Sets the number of inventory rows and remembers it among the unique keys.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInventorySize(int rows)
    {
        rows = Math.Max(1, rows);
        m_inventory.SetSize(m_inventory.GetWidth(), rows);
        AddUniqueKeyValue("invrows", rows.ToString());
    }

    /// <summary>
    /// Writes the stub's own profile layout: a version number of 1, the custom data pairs, each
    /// food's name and remaining time, the inventory row count, then the inventory. The game's
    /// Player save has a different layout with more fields, so data written here only reads back
    /// through the Load below, which reads the same fields in the same order.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(1);
        pkg.Write(m_customData.Count);
        foreach (var pair in m_customData)
        {
            pkg.Write(pair.Key);
            pkg.Write(pair.Value);
        }
        pkg.Write(m_foods.Count);
        foreach (var food in m_foods)
        {
            pkg.Write(food.m_name ?? "");
            pkg.Write(food.m_time);
        }
        pkg.Write(m_inventory.GetHeight());
        m_inventory.Save(pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string key = pkg.ReadString();
            m_customData[key] = pkg.ReadString();
        }
        m_foods.Clear();
        count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            float time = pkg.ReadSingle();
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null && drop.m_itemData != null)
                m_foods.Add(NewFood(drop.m_itemData.Clone(), time));
        }
        int rows = pkg.ReadInt();
        if (TryGetUniqueKeyValue("invrows", out string stored) && int.TryParse(stored, out int storedRows))
            rows = storedRows;
        foreach (var item in EquippedItems())
            UnequipItem(item, false);
        SetInventorySize(rows);
        m_inventory.Load(pkg);
        foreach (var item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
            if (item.m_equipped)
            {
                item.m_equipped = false;
                EquipItem(item, false);
            }
        DropInvalidItems();
    }

    // ---------------------------------------------------------------- food

    public List<Food> GetFoods() => m_foods;

    private static Food NewFood(ItemDrop.ItemData item, float time) => new Food
    {
        m_name = item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name,
        m_item = item,
        m_time = time,
        m_health = item.m_shared.m_food,
        m_stamina = item.m_shared.m_foodStamina,
        m_eitr = item.m_shared.m_foodEitr,
    };

    public bool CanEat(ItemDrop.ItemData item, bool showMessages)
    {
        if (item == null || item.m_shared == null)
            return false;
        if (item.m_shared.m_food <= 0f && item.m_shared.m_foodStamina <= 0f && item.m_shared.m_foodEitr <= 0f)
            return false;
        foreach (var food in m_foods)
            if (food.m_item != null && food.m_item.m_shared.m_name == item.m_shared.m_name)
            {
                if (food.CanEatAgain())
                    return true;
                if (showMessages)
                    Message(MessageHud.MessageType.Center, "$msg_nomore " + item.m_shared.m_name);
                return false;
            }
        if (m_foods.Count < m_maxFoods)
            return true;
        foreach (var food in m_foods)
            if (food.CanEatAgain())
                return true;
        if (showMessages)
            Message(MessageHud.MessageType.Center, "$msg_isfull");
        return false;
    }

    /// <summary>Eats the food: a new entry (or the one it replaces) starts at the full burn time.</summary>
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (!CanEat(item, true))
            return false;
        foreach (var food in m_foods)
            if (food.m_item != null && food.m_item.m_shared.m_name == item.m_shared.m_name)
            {
                food.m_item = item;
                food.m_time = item.m_shared.m_foodBurnTime;
                return true;
            }
        if (m_foods.Count >= m_maxFoods)
        {
            Food weakest = null;
            foreach (var food in m_foods)
                if (food.CanEatAgain() && (weakest == null || food.m_time < weakest.m_time))
                    weakest = food;
            m_foods.Remove(weakest);
        }
        m_foods.Add(NewFood(item, item.m_shared.m_foodBurnTime));
        return true;
    }

    private void UpdateFood(float dt)
    {
        for (int i = m_foods.Count - 1; i >= 0; i--)
        {
            m_foods[i].m_time -= dt;
            if (m_foods[i].m_time <= 0f)
                m_foods.RemoveAt(i);
        }
    }

    protected override bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item) => EatFood(item);

    // ---------------------------------------------------------------- equip queue and hotbar

    protected override bool ToggleEquipped(ItemDrop.ItemData item)
    {
        QueueEquipAction(item);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QueueEquipAction(ItemDrop.ItemData item)
    {
        if (item == null)
            return;
        if (IsEquipActionQueued(item))
        {
            RemoveEquipAction(item);
            return;
        }
        // Every queued action here waits the same fixed m_equipDuration, whatever the item. The
        // game instead takes the wait from the item's own equip duration and equips at once when
        // that duration is zero, so in this stub even an item with no equip time takes half a
        // second.
        m_equipQueue.Add(new EquipQueueData { m_item = item, m_equip = !IsItemEquiped(item), m_duration = m_equipDuration });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveEquipAction(ItemDrop.ItemData item)
    {
        m_equipQueue.RemoveAll(entry => entry.m_item == item);
    }

    public bool IsEquipActionQueued(ItemDrop.ItemData item)
    {
        if (item == null)
            return false;
        foreach (var entry in m_equipQueue)
            if (entry.m_item == item)
                return true;
        return false;
    }

    private void UpdateEquipQueue(float dt)
    {
        if (m_equipQueue.Count == 0)
            return;
        var entry = m_equipQueue[0];
        entry.m_time += dt;
        if (entry.m_time < entry.m_duration)
            return;
        m_equipQueue.RemoveAt(0);
        if (entry.m_equip)
            EquipItem(entry.m_item, true);
        else
            UnequipItem(entry.m_item, true);
    }

    /// <summary>Uses the item in the hotbar slot (1..8 = first inventory row).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseHotbarItem(int index)
    {
        ItemDrop.ItemData item = m_inventory.GetItemAt(index - 1, 0);
        if (item == null)
            return false;
        UseItem(null, item, false);
        return true;
    }

    // ---------------------------------------------------------------- emotes

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartEmote(string emote, bool oneshot = true)
    {
        m_emote = emote ?? "";
        m_emoteOneshot = oneshot;
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_emote, m_emote);
        zdo.Set(ZDOVars.s_emoteID, zdo.GetInt(ZDOVars.s_emoteID, 0) + 1);
    }

    public string GetEmote() => m_emote;

    // ---------------------------------------------------------------- building

    public bool InPlaceMode()
    {
        ItemDrop.ItemData tool = GetRightItem();
        return tool != null && tool.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool && m_buildPieces.Count > 0;
    }

    public List<Piece> GetBuildPieces() => m_buildPieces;

    public Piece GetSelectedPiece() => m_selectedPiece;

    public void SetSelectedPiece(Piece piece)
    {
        m_selectedPiece = piece;
        if (m_placementGhost)
            Object.Destroy(m_placementGhost);
        m_placementGhost = null;
        if (piece != null)
        {
            // The ghost is an empty GameObject named after the piece, with no mesh or collider.
            // The game instead instantiates a copy of the piece as the preview, so code that reads
            // renderers or components from the ghost finds none in this stub.
            m_placementGhost = new GameObject(piece.name + "_ghost");
            UpdatePlacementGhost();
        }
    }

    public GameObject GetPlacementGhost() => m_placementGhost;

    public bool NoCostCheat() => m_noPlacementCost;

    public void SetNoPlacementCost(bool value) => m_noPlacementCost = value;

    private void UpdatePlacementGhost()
    {
        if (!m_placementGhost)
            return;
        // The ghost goes to a fixed point m_placeDistance ahead of the player at the player's
        // rotation. For example, with the default 2 and a player facing +z at the origin, it
        // stands at (0, 0, 2). The game instead aims the ghost by a ray from the camera onto
        // terrain or other pieces, with snapping and rotation input.
        m_placementGhost.transform.position = transform.position + transform.forward * m_placeDistance;
        m_placementGhost.transform.rotation = transform.rotation;
    }

    /// <summary>On a place press, places the selected piece and pays for it; then the ghost
    /// follows the aim (a press acts on the preview the player saw last frame).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacement(bool takeInput, float dt)
    {
        if (!InPlaceMode())
            return;
        if (m_selectedPiece != null && !m_placementGhost)
            SetSelectedPiece(m_selectedPiece);
        if (takeInput && !Hud.IsPieceSelectionVisible())
        {
            if (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyPlace"))
                m_placePressedTime = Time.time;
            if (Time.time - m_placePressedTime < 0.2f && Time.time - m_lastToolUseTime > m_placeDelay)
            {
                m_placePressedTime = -9999f;
                Piece piece = m_selectedPiece;
                if (piece != null && TryPlacePiece(piece))
                {
                    m_lastToolUseTime = Time.time;
                    if (!NoCostCheat())
                        ConsumeResources(piece.m_resources, 0, -1, 1);
                }
            }
        }
        UpdatePlacementGhost();
    }

    /// <summary>Aims the ghost where the player now looks, checks the requirements and places the
    /// piece where the ghost stands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        if (piece == null || !m_placementGhost)
            return false;
        UpdatePlacementGhost();
        // The requirement check is the only test before placing. The game also rejects a spot
        // whose placement status is invalid, such as blocked ground or an enabled ward that does
        // not admit the player. Here a piece is instantiated wherever the ghost stands.
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        Vector3 position = m_placementGhost.transform.position;
        Quaternion rotation = m_placementGhost.transform.rotation;
        string placed = "Placed " + piece.m_name;
        Piece instance = Object.Instantiate(piece, position, rotation);
        instance.SetCreator(GetPlayerID());
        Message(MessageHud.MessageType.Center, placed);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (piece == null)
            return false;
        bool noWorkbench = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench);
        if (piece.m_craftingStation != null && mode != RequirementMode.IsKnown && !noWorkbench &&
            !CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position))
            return false;
        if (!string.IsNullOrEmpty(piece.m_dlc) && (DLCMan.instance == null || !DLCMan.instance.IsDLCInstalled(piece.m_dlc)))
            return false;
        if (mode == RequirementMode.IsKnown)
        {
            // A material is known once the player has carried it.
            foreach (var item in m_inventory.GetAllItems())
                m_knownMaterial.Add(item.m_shared.m_name);
            foreach (var requirement in piece.m_resources ?? Array.Empty<Piece.Requirement>())
                if (requirement.m_resItem != null && requirement.m_amount > 0 &&
                    !m_knownMaterial.Contains(requirement.m_resItem.m_itemData.m_shared.m_name))
                    return false;
            return true;
        }
        if (NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
            return true;
        foreach (var requirement in piece.m_resources ?? Array.Empty<Piece.Requirement>())
        {
            if (requirement.m_resItem == null || requirement.m_amount <= 0)
                continue;
            int count = m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name);
            if (mode == RequirementMode.CanAlmostBuild ? count <= 0 : count < requirement.m_amount)
                return false;
        }
        return true;
    }

    /// <summary>Removes the requirements (times the multiplier) from the inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
    {
        if (requirements == null)
            return;
        foreach (var requirement in requirements)
        {
            if (requirement == null || requirement.m_resItem == null)
                continue;
            int amount = requirement.GetAmount(qualityLevel) * multiplier;
            if (amount > 0)
                m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality, false);
        }
    }

    // ---------------------------------------------------------------- crafting

    /// <summary>With discover, whether the player has seen each material; otherwise whether the
    /// inventory holds the amounts for the quality level (any one of them when the recipe needs
    /// only one ingredient).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount)
    {
        if (piece == null)
            return false;
        if (!discover && (NoCostCheat() || ZoneSystem.instance != null &&
                          ZoneSystem.instance.GetGlobalKey(qualityLevel > 1 ? GlobalKeys.NoUpgradeCost : GlobalKeys.NoCraftCost)))
            return true;
        bool any = false;
        foreach (var requirement in piece.m_resources ?? Array.Empty<Piece.Requirement>())
        {
            if (requirement == null || requirement.m_resItem == null)
                continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            int count = m_inventory.CountItems(name);
            if (discover)
            {
                if (requirement.GetAmount(qualityLevel) > 0 && count <= 0)
                    return false;
                continue;
            }
            int needed = requirement.GetAmount(qualityLevel) * amount;
            if (needed <= 0)
                continue;
            if (count >= needed)
                any = true;
            else if (!piece.m_requireOnlyOneIngredient)
                return false;
        }
        return !piece.m_requireOnlyOneIngredient || any || discover;
    }

    /// <summary>The first ingredient of the recipe the inventory holds enough of, at the lowest
    /// quality that suffices.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, out int extraAmount, int craftMultiplier)
    {
        amount = 0;
        extraAmount = 0;
        if (inventory == null || recipe == null)
            return null;
        foreach (var requirement in recipe.m_resources ?? Array.Empty<Piece.Requirement>())
        {
            if (requirement == null || requirement.m_resItem == null)
                continue;
            int needed = requirement.GetAmount(qualityLevel) * craftMultiplier;
            if (needed <= 0)
                continue;
            var shared = requirement.m_resItem.m_itemData.m_shared;
            for (int quality = 0; quality <= shared.m_maxQuality; quality++)
            {
                if (inventory.CountItems(shared.m_name, quality) < needed)
                    continue;
                foreach (var item in inventory.GetAllItems())
                    if (item.m_shared.m_name == shared.m_name && item.m_quality == quality)
                    {
                        amount = needed;
                        extraAmount = requirement.m_extraAmountOnlyOneIngredient;
                        return item;
                    }
            }
        }
        return null;
    }

    /// <summary>The nearest station in range.</summary>
    public CraftingStation GetCurrentCraftingStation()
    {
        // Each call scans every registered station and returns the nearest one within that
        // station's own m_useDistance, or null when none is in range. For example, a station 3
        // units away with m_useDistance 4 beats one 1 unit away with m_useDistance 0.5. The game
        // instead returns the station the player is currently using, which is set on interaction.
        CraftingStation best = null;
        float bestDistance = float.MaxValue;
        foreach (var station in CraftingStation.Instances)
        {
            if (!station)
                continue;
            float distance = Vector3.Distance(station.transform.position, transform.position);
            if (distance <= station.m_useDistance && distance < bestDistance)
            {
                best = station;
                bestDistance = distance;
            }
        }
        return best;
    }

    // ---------------------------------------------------------------- teleport

    public override bool IsTeleporting() => m_teleporting;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting() || IsDead())
            return false;
        m_teleporting = true;
        m_teleportMoved = false;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        m_distantTeleport = distantTeleport;
        return true;
    }

    /// <summary>After two seconds moves the player to the target, and ends the teleport on the next
    /// update.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTeleport(float dt)
    {
        if (!m_teleporting)
            return;
        m_teleportTimer += dt;
        if (m_teleportMoved)
        {
            m_teleporting = false;
            return;
        }
        // After a fixed two seconds the player is moved, and the teleport ends on the next update
        // whatever the target holds. The game also waits for the target area to be loaded before
        // it ends the teleport.
        if (m_teleportTimer < 2f)
            return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        if (m_nview != null && m_nview.IsValid())
            m_nview.GetZDO().SetPosition(m_teleportTargetPos);
        m_teleportMoved = true;
    }

    // ---------------------------------------------------------------- death

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDeath()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
            return;
        m_dead = true;
        m_equipQueue.Clear();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_dead, true);
            m_nview.InvokeRPC(ZNetView.Everybody, "OnDeath");
        }
        CreateTombStone();
        m_foods.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_OnDeath(long sender)
    {
        m_dead = true;
    }

    /// <summary>Spawns the player's tombstone and moves the inventory into it (equipped items stay
    /// with the player when the death penalty is off).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0)
            return;
        bool keepEquipped = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathPenaltyOff);
        if (!keepEquipped)
            UnequipAllItems();
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player_tombstone") : null;
        if (!prefab)
            return;
        GameObject grave = Object.Instantiate(prefab, GetCenterPoint(), transform.rotation);
        Container container = grave.GetComponent<Container>();
        Inventory graveInventory = container.GetInventory();
        graveInventory.SetSize(Math.Max(graveInventory.GetWidth(), m_inventory.GetWidth()), Math.Max(graveInventory.GetHeight(), m_inventory.GetHeight()));
        foreach (var item in new List<ItemDrop.ItemData>(m_inventory.GetAllItems()))
        {
            if (keepEquipped && IsItemEquiped(item))
                continue;
            if (graveInventory.AddItem(item, item.m_gridPos) || graveInventory.AddItem(item))
                m_inventory.RemoveItem(item);
        }
        grave.GetComponent<TombStone>().Setup(GetPlayerName(), GetPlayerID());
    }
}
