// Stand-in for the game's Piece: a buildable world object (name, build cost m_resources, the
// station it needs) and its creator kept in its ZDO; Requirement is one resource of a cost
// (item, amount, amount per extra quality level, recovered on deconstruction).
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

public partial class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public CraftingStation m_craftingStation;
    public bool m_repairPiece;
    public bool m_canBeRemoved = true;
    public string m_dlc = "";

    private static readonly List<Piece> s_allPieces = new List<Piece>();
    private ZNetView m_nview;
    private long m_creator;

    public static List<Piece> GetAllPieces() => new List<Piece>(s_allPieces);
    internal static void ClearPieces() => s_allPieces.Clear();

    private void Awake()
    {
        s_allPieces.Add(this);
        m_nview = GetComponent<ZNetView>();
        if (m_nview && m_nview.IsValid())
            m_creator = m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
    }

    private void OnDestroy() => s_allPieces.Remove(this);

    /// <summary>Records who built the piece (kept in its ZDO).</summary>
    public void SetCreator(long uid)
    {
        m_creator = uid;
        if (m_nview && m_nview.IsValid() && m_nview.IsOwner())
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public long GetCreator()
    {
        if (m_nview && m_nview.IsValid())
            return m_nview.GetZDO().GetLong(ZDOVars.s_creator, 0L);
        return m_creator;
    }

    /// <summary>The global key under which building costs nothing.</summary>
    public string FreeBuildKey() => GlobalKeys.NoCost.ToString();

    public partial class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        /// <summary>The amount for crafting at a quality level: m_amount for level 1 (or 0), then
        /// m_amountPerLevel for each upgrade.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}
