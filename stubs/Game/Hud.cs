// Stand-in for the game's Hud: the build HUD shown while the local player is in placement mode,
// with the piece selection window (toggled with the "BuildMenu" button), the radial menu, and the
// selected piece's name and requirement rows (res_icon, res_name, res_amount, UITooltip, filled
// through InventoryGui.SetupRequirement).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

public partial class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }

    public GameObject m_buildHud;
    public GameObject m_pieceSelectionWindow;
    public GameObject m_radialMenu;
    public TMP_Text m_buildSelection;
    public TMP_Text m_pieceDescription;
    public RectTransform m_pieceListRoot;
    public float m_pieceIconSpacing = 64f;
    public GameObject[] m_requirementItems = new GameObject[0];
    public readonly List<Image> m_pieceIcons = new List<Image>();
    private readonly List<Piece> m_listedPieces = new List<Piece>();
    private Piece m_shownPiece;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    private void Update()
    {
        // Only the build HUD is driven here. The game's Hud.Update also drives the health,
        // stamina, food, status-effect and crosshair displays, which this stub leaves alone.
        Player player = Player.m_localPlayer;
        if (!player || player.IsDead())
        {
            SetActive(m_buildHud, false);
            SetActive(m_pieceSelectionWindow, false);
            return;
        }
        UpdateBuild(player, false);
    }

    private static void SetActive(GameObject go, bool active)
    {
        if (go && go.activeSelf != active)
            go.SetActive(active);
    }

    public static bool IsPieceSelectionVisible() =>
        instance && instance.m_buildHud && instance.m_buildHud.activeSelf && instance.m_pieceSelectionWindow && instance.m_pieceSelectionWindow.activeSelf;

    public static bool InRadial() => instance && instance.m_radialMenu && instance.m_radialMenu.activeSelf;

    public void TogglePieceSelection()
    {
        SetActive(m_pieceSelectionWindow, !(m_pieceSelectionWindow && m_pieceSelectionWindow.activeSelf));
        if (IsPieceSelectionVisible() && Player.m_localPlayer)
        {
            UpdatePieceList(Player.m_localPlayer);
            UpdatePieceBuildStatusAll(Player.m_localPlayer);
        }
    }

    private void UpdateBuild(Player player, bool forceUpdateAllBuildStatuses)
    {
        if (!player.InPlaceMode())
        {
            SetActive(m_buildHud, false);
            SetActive(m_pieceSelectionWindow, false);
            m_shownPiece = null;
            return;
        }
        SetActive(m_buildHud, true);
        if (!InRadial() && (ZInput.GetButtonDown("BuildMenu") || ZInput.GetButtonDown("JoyButtonY")))
        {
            ZInput.ResetButtonStatus("BuildMenu");
            TogglePieceSelection();
        }
        else if (IsPieceSelectionVisible() && forceUpdateAllBuildStatuses)
            UpdatePieceBuildStatusAll(player);
        Piece selected = player.GetSelectedPiece();
        if (selected != m_shownPiece || forceUpdateAllBuildStatuses)
            SetupPieceInfo(selected);
        else if (selected)
            UpdatePieceBuildStatus(player, selected);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupPieceInfo(Piece piece)
    {
        m_shownPiece = piece;
        Player player = Player.m_localPlayer;
        if (!piece || !player)
        {
            if (m_buildSelection)
                m_buildSelection.text = Localize("$hud_nothingtobuild");
            if (m_pieceDescription)
                m_pieceDescription.text = "";
            foreach (GameObject row in m_requirementItems)
                SetActive(row, false);
            return;
        }
        // For a chosen piece only the name and the requirement rows are filled in.
        // m_pieceDescription keeps whatever text it had. The game's Hud also shows the piece's
        // description and icon.
        if (m_buildSelection)
            m_buildSelection.text = Localize(piece.m_name);
        Piece.Requirement[] resources = piece.m_resources ?? new Piece.Requirement[0];
        int next = 0;
        foreach (Piece.Requirement requirement in resources)
            if (next < m_requirementItems.Length && m_requirementItems[next]
                && InventoryGui.SetupRequirement(m_requirementItems[next].transform, requirement, player, false, 0, 1))
                next++;
        for (int i = next; i < m_requirementItems.Length; i++)
            SetActive(m_requirementItems[i], false);
        UpdatePieceBuildStatus(player, piece);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePieceBuildStatus(Player player, Piece piece)
    {
        if (m_buildSelection)
            m_buildSelection.color = player.HaveRequirements(piece, Player.RequirementMode.CanBuild) ? Color.white : new Color(1f, 0.3f, 0.3f, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePieceList(Player player)
    {
        List<Piece> pieces = player.GetBuildPieces() ?? new List<Piece>();
        while (m_pieceIcons.Count < pieces.Count)
        {
            var go = new GameObject("piece_icon", typeof(RectTransform));
            if (m_pieceListRoot)
                go.transform.SetParent(m_pieceListRoot, false);
            m_pieceIcons.Add(go.AddComponent<Image>());
        }
        m_listedPieces.Clear();
        m_listedPieces.AddRange(pieces);
        for (int i = 0; i < m_pieceIcons.Count; i++)
        {
            Image icon = m_pieceIcons[i];
            if (!icon)
                continue;
            bool used = i < pieces.Count;
            SetActive(icon.gameObject, used);
            if (!used)
                continue;
            ((RectTransform)icon.transform).anchoredPosition = new Vector2(i % 15 * m_pieceIconSpacing, -(i / 15) * m_pieceIconSpacing);
            icon.gameObject.name = pieces[i] ? pieces[i].m_name : "piece_icon";
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePieceBuildStatusAll(Player player)
    {
        for (int i = 0; i < m_listedPieces.Count && i < m_pieceIcons.Count; i++)
            if (m_pieceIcons[i] && m_listedPieces[i])
                m_pieceIcons[i].color = player.HaveRequirements(m_listedPieces[i], Player.RequirementMode.CanBuild) ? Color.white : new Color(1f, 0f, 1f, 0.5f);
    }

    private static string Localize(string text) => Localization.instance != null ? Localization.instance.Localize(text) : text;
}
