// The host's driver for the world's objects: registers the networked prefabs the add-ons ask the
// scene for (wood and private chests, the player tombstone, a door, a smelter, a fermenter, a sign
// with its text canvas, a ward) and spawns them into a running session.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

public static partial class Host
{
    /// <summary>Driver: registers the world prefabs (piece_chest_wood, piece_chest_private,
    /// Player_tombstone, wood_door, smelter, fermenter, sign, guard_stone) unless already registered.</summary>
    public static void RegisterWorldPrefabs()
    {
        if (!HavePrefab("piece_chest_wood"))
            ChestPrefab("piece_chest_wood", "$piece_chest_wood", 5, 2, Container.PrivacySetting.Public);
        if (!HavePrefab("piece_chest_private"))
            ChestPrefab("piece_chest_private", "$piece_chest_private", 3, 2, Container.PrivacySetting.Private);
        if (!HavePrefab("Player_tombstone"))
        {
            var grave = NewPrefab("Player_tombstone", typeof(ZNetView), typeof(Rigidbody), typeof(Container), typeof(TombStone));
            grave.GetComponent<ZNetView>().m_persistent = true;
            var container = grave.GetComponent<Container>();
            container.m_name = "$piece_tombstone";
            container.m_width = 8;
            container.m_height = 4;
        }
        if (!HavePrefab("wood_door"))
        {
            var door = NewPrefab("wood_door", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(Door));
            door.GetComponent<ZNetView>().m_persistent = true;
            var leaf = new GameObject("door");
            leaf.transform.SetParent(door.transform, false);
            door.GetComponent<Door>().m_doorObject = leaf;
        }
        if (!HavePrefab("smelter"))
        {
            var smelter = NewPrefab("smelter", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(Smelter));
            smelter.GetComponent<ZNetView>().m_persistent = true;
            smelter.GetComponent<Smelter>().m_outputPoint = Child(smelter, "output", new Vector3(0f, 0.5f, 1.5f));
        }
        if (!HavePrefab("fermenter"))
        {
            var fermenter = NewPrefab("fermenter", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(Fermenter));
            fermenter.GetComponent<ZNetView>().m_persistent = true;
            var barrel = Child(fermenter, "barrel", Vector3.zero).gameObject;
            AddBox(barrel, new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 1.2f, 0.5f), true);
            fermenter.GetComponent<Fermenter>().m_outputPoint = Child(fermenter, "output", new Vector3(0f, 0.4f, 0.8f));
        }
        if (!HavePrefab("sign"))
            SignPrefab();
        if (!HavePrefab("guard_stone"))
        {
            var ward = NewPrefab("guard_stone", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(PrivateArea));
            ward.GetComponent<ZNetView>().m_persistent = true;
        }
    }

    /// <summary>Driver: spawns a wood chest of the given size holding the given items.</summary>
    public static Container SpawnChest(Vector3 position, int width, int height, params ItemDrop.ItemData[] items) =>
        SpawnChest("piece_chest_wood", position, 0L, width, height, items);

    /// <summary>Driver: spawns a chest from the named chest prefab (e.g. piece_chest_private) built by
    /// the given player (0: nobody), of the given size (0: the prefab's), holding the given items.</summary>
    public static Container SpawnChest(string prefabName, Vector3 position, long creator, int width, int height, params ItemDrop.ItemData[] items)
    {
        var source = WorldPrefab(prefabName).GetComponent<Container>();
        int oldWidth = source.m_width, oldHeight = source.m_height;
        GameObject chest;
        try
        {
            if (width > 0)
                source.m_width = width;
            if (height > 0)
                source.m_height = height;
            chest = Object.Instantiate(source.gameObject, position, Quaternion.identity);
        }
        finally
        {
            source.m_width = oldWidth;
            source.m_height = oldHeight;
        }
        if (creator != 0L)
            chest.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, creator);
        var container = chest.GetComponent<Container>();
        foreach (var item in items)
            container.GetInventory().AddItem(item);
        return container;
    }

    /// <summary>Driver: spawns a player tombstone holding the given items and sets it up for its owner.</summary>
    public static TombStone SpawnTombStone(Vector3 position, string ownerName, long ownerUID, params ItemDrop.ItemData[] items)
    {
        var grave = Object.Instantiate(WorldPrefab("Player_tombstone"), position, Quaternion.identity);
        var inventory = grave.GetComponent<Container>().GetInventory();
        foreach (var item in items)
            inventory.AddItem(item);
        var tombstone = grave.GetComponent<TombStone>();
        tombstone.Setup(ownerName, ownerUID);
        return tombstone;
    }

    /// <summary>Driver: spawns a door (optionally one that cannot be closed again, or locked by a key item).</summary>
    public static Door SpawnDoor(Vector3 position, bool canNotBeClosed = false, ItemDrop keyItem = null)
    {
        var door = Object.Instantiate(WorldPrefab("wood_door"), position, Quaternion.identity).GetComponent<Door>();
        door.m_canNotBeClosed = canNotBeClosed;
        door.m_keyItem = keyItem;
        return door;
    }

    /// <summary>Driver: spawns a smelter burning the given fuel and converting the given items.</summary>
    public static Smelter SpawnSmelter(Vector3 position, ItemDrop fuelItem, params Smelter.ItemConversion[] conversions)
    {
        var smelter = Object.Instantiate(WorldPrefab("smelter"), position, Quaternion.identity).GetComponent<Smelter>();
        smelter.m_fuelItem = fuelItem;
        smelter.m_conversion = new List<Smelter.ItemConversion>(conversions);
        return smelter;
    }

    /// <summary>Driver: spawns a fermenter with the given conversions and fermentation time in seconds.</summary>
    public static Fermenter SpawnFermenter(Vector3 position, float fermentationDuration, params Fermenter.ItemConversion[] conversions)
    {
        var fermenter = Object.Instantiate(WorldPrefab("fermenter"), position, Quaternion.identity).GetComponent<Fermenter>();
        fermenter.m_fermentationDuration = fermentationDuration;
        fermenter.m_conversion = new List<Fermenter.ItemConversion>(conversions);
        return fermenter;
    }

    /// <summary>Driver: puts a fermenter under cover or out in the open (exposed barrels do not ferment).</summary>
    public static void SetExposed(Fermenter fermenter, bool exposed) => fermenter.m_exposed = exposed;

    /// <summary>Driver: spawns a sign showing the given text.</summary>
    public static Sign SpawnSign(Vector3 position, string text = "")
    {
        var sign = Object.Instantiate(WorldPrefab("sign"), position, Quaternion.identity).GetComponent<Sign>();
        if (!string.IsNullOrEmpty(text))
            sign.SetText(text);
        return sign;
    }

    /// <summary>Driver: spawns a ward built by the given player, enabled or not, admitting the given players.</summary>
    public static PrivateArea SpawnWard(Vector3 position, long creator, bool enabled = true, float radius = 32f, params long[] permitted)
    {
        var go = Object.Instantiate(WorldPrefab("guard_stone"), position, Quaternion.identity);
        go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_creator, creator);
        var ward = go.GetComponent<PrivateArea>();
        ward.m_radius = radius;
        foreach (long id in permitted)
            ward.AddPermitted(id);
        ward.SetEnabled(enabled);
        return ward;
    }

    /// <summary>Driver: marks a DLC as installed or not.</summary>
    public static void SetDLCInstalled(string name, bool installed) => DLCMan.instance.SetInstalled(name, installed);

    /// <summary>Driver: forgets the world's static state (wards, installed DLCs).</summary>
    public static void ResetWorld()
    {
        PrivateArea.m_allAreas.Clear();
        DLCMan.instance.Clear();
    }

    private static bool HavePrefab(string name) => ZNetScene.instance && ZNetScene.instance.GetPrefab(name);

    private static GameObject WorldPrefab(string name)
    {
        if (!ZNetScene.instance || ZDOMan.instance == null)
            throw new InvalidOperationException("No network session: call StartOffline/StartServer/StartClient first.");
        if (!ZNetScene.instance.GetPrefab(name))
            RegisterWorldPrefabs();
        return ZNetScene.instance.GetPrefab(name) ?? throw new ArgumentException("No prefab named " + name + ".", nameof(name));
    }

    private static void ChestPrefab(string name, string displayName, int width, int height, Container.PrivacySetting privacy)
    {
        var chest = NewPrefab(name, typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(Container));
        chest.GetComponent<ZNetView>().m_persistent = true;
        AddBox(chest, new Vector3(-0.6f, 0f, -0.4f), new Vector3(0.6f, 0.8f, 0.4f), true);
        var container = chest.GetComponent<Container>();
        container.m_name = displayName;
        container.m_width = width;
        container.m_height = height;
        container.m_privacy = privacy;
        container.m_checkGuardStone = true;
        container.m_open = Child(chest, "Open", Vector3.zero).gameObject;
        container.m_open.SetActive(false);
        container.m_closed = Child(chest, "Closed", Vector3.zero).gameObject;
    }

    /// <summary>A wooden board with a collider and, in front of it, a canvas holding the text label.</summary>
    private static void SignPrefab()
    {
        var sign = NewPrefab("sign", typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(Sign));
        sign.GetComponent<ZNetView>().m_persistent = true;
        AddBox(sign, new Vector3(-0.8f, 0f, -0.04f), new Vector3(0.8f, 0.8f, 0.04f), true);
        var canvas = new GameObject("Canvas", typeof(RectTransform));
        canvas.transform.SetParent(sign.transform, false);
        canvas.AddComponent<Canvas>();
        canvas.transform.localPosition = new Vector3(0f, 0.4f, -0.05f);
        canvas.transform.localScale = new Vector3(0.01f, 0.01f, 0.01f);
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(150f, 70f);
        var label = new GameObject("Text", typeof(RectTransform));
        label.transform.SetParent(canvas.transform, false);
        ((RectTransform)label.transform).sizeDelta = new Vector2(150f, 70f);
        var text = label.AddComponent<TMP_Text>();
        text.fontSize = 12f;
        text.horizontalAlignment = HorizontalAlignmentOptions.Center;
        text.verticalAlignment = VerticalAlignmentOptions.Middle;
        var font = new Material((Material)null) { name = "SignFont" };
        font.SetColor("_FaceColor", new Color(0.45f, 0.3f, 0.15f, 1f));
        text.fontSharedMaterial = font;
        sign.GetComponent<Sign>().m_textWidget = text;
    }

    private static Transform Child(GameObject parent, string name, Vector3 localPosition)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = localPosition;
        return child.transform;
    }

    /// <summary>A box mesh from min to max (local space) drawn by a MeshRenderer, with a matching collider.</summary>
    private static void AddBox(GameObject go, Vector3 min, Vector3 max, bool collider)
    {
        var mesh = new Mesh { name = go.name + "_mesh" };
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
            corners[i] = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
        mesh.vertices = corners;
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material((Material)null) { name = "Wood" } };
        if (collider)
        {
            var box = go.AddComponent<Collider>();
            box.center = (min + max) * 0.5f;
            box.size = max - min;
        }
    }
}
