// Stand-in for the game's Valheim.UI.HammerItemElement: the radial-menu element for a hammer.
// Its interaction (set by SetInteraction, kept in m_action) selects the hammer's repair piece:
// it equips the hammer when needed and picks the first repair piece of the player's build pieces;
// it reports whether one was found.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Valheim.UI
{
    public class HammerItemElement : MonoBehaviour
    {
        public ItemDrop.ItemData m_hammerRef;
        public Func<bool> m_action;
        public Piece m_selectedRepairPiece;
        public string m_name = "";

        public ItemDrop.ItemData GetItem() => m_hammerRef;

        public void SetItem(ItemDrop.ItemData hammer)
        {
            m_hammerRef = hammer;
            m_name = hammer?.m_shared?.m_name ?? "";
        }

        public void SetInteraction(ItemDrop.ItemData hammer)
        {
            SetItem(hammer);
            m_action = () =>
            {
                Player player = Player.m_localPlayer;
                if (player == null || m_hammerRef == null)
                    return false;
                if (!player.IsItemEquiped(m_hammerRef))
                    player.EquipItem(m_hammerRef, true);
                List<Piece> pieces = player.GetBuildPieces();
                for (int i = 0; i < pieces.Count; i++)
                    if (pieces[i].m_repairPiece)
                    {
                        m_selectedRepairPiece = pieces[i];
                        return true;
                    }
                return false;
            };
        }

        public string GetName() => m_name;

        /// <summary>Runs the element's interaction; false when it has none.</summary>
        public bool Interact() => m_action != null && m_action();

        public void Clear()
        {
            m_hammerRef = null;
            m_action = null;
            m_selectedRepairPiece = null;
        }
    }
}
