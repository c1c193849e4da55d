/*
 * Carries where a player died, and optionally which grave stood there and where, inside a network
 * package. It then turns that data into the point where a backpack's drop should go. Write and
 * Read share a fixed field order, guarded by a leading marker and the character ID. Read rejects
 * trailing bytes, non-finite or out-of-range coordinates, and a grave far from the death point.
 * Resolve prefers a spot beside the live grave and falls back to the recorded grave position when
 * the grave isn't loaded. It uses the death point when the grave fails its checks.
 */
using System;
using UnityEngine;

namespace SolvaVik.Backpacks {
    /// <summary>
    /// GraveId stays None when no grave was recorded, and Read and Resolve then use only
    /// DeathPoint.
    /// </summary>
    sealed class BackpackDeathLocation {
        internal Vector3 DeathPoint;
        internal ZDOID GraveId = ZDOID.None;
        internal Vector3 GravePoint;
    }

    static class BackpackDeathPlacement {
        internal const string AnchorKey = "RHSQOL_RustyBackpack_DeathAnchor";
        internal const float GraveSpacing = 1.25f;
        /// <summary>
        /// Read must find this value first; any other leading int makes the package invalid.
        /// </summary>
        const int WireMarker = 0x52484231;

        internal static bool Finite(Vector3 point) =>
            Coordinate(point.x) && Coordinate(point.y) && Coordinate(point.z);

        /// <summary>
        /// Rejects NaN, infinity, and any coordinate whose magnitude is 100000 or more.
        /// </summary>
        static bool Coordinate(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) < 100000f;

        /// <summary>
        /// Example: a grave at (10, 0, 5) gives (11.25, 0, 5), an offset along world X.
        /// </summary>
        internal static Vector3 Beside(Vector3 point) =>
            point + Vector3.right * GraveSpacing;

        /// <summary>
        /// Field order here must match Read exactly: marker, character, death point, grave ID,
        /// grave point.
        /// </summary>
        internal static void Write(ZPackage report, ZDOID character, BackpackDeathLocation location) {
            report.Write(WireMarker);
            report.Write(character);
            report.Write(location.DeathPoint);
            report.Write(location.GraveId);
            report.Write(location.GravePoint);
        }

        internal static DeathLocationRead Read(
            ZPackage report, ZDOID character, out BackpackDeathLocation location) {
            location = null;
            // A package with nothing left to read is reported as Legacy rather than Invalid.
            if (report.GetPos() == report.Size()) return DeathLocationRead.Legacy;
            try {
                // The character check refuses a location written for a different character.
                if (report.ReadInt() != WireMarker || report.ReadZDOID() != character)
                    return DeathLocationRead.Invalid;
                var value = new BackpackDeathLocation {
                    DeathPoint = report.ReadVector3(),
                    GraveId = report.ReadZDOID(),
                    GravePoint = report.ReadVector3()
                };
                // Leftover bytes after the last field also make the package invalid.
                if (report.GetPos() != report.Size() || !Finite(value.DeathPoint) ||
                    !Finite(value.GravePoint)) return DeathLocationRead.Invalid;
                // A recorded grave more than 4 units from the death point (squared distance over
                // 16) is refused.
                if (!value.GraveId.IsNone() &&
                    (value.GravePoint - value.DeathPoint).sqrMagnitude > 16f)
                    return DeathLocationRead.Invalid;
                location = value;
                return DeathLocationRead.Valid;
            } catch {
                // Any exception while reading is reported as Invalid instead of propagating.
                return DeathLocationRead.Invalid;
            }
        }

        /// <summary>
        /// True only for a player tombstone owned by playerId that isn't marked as a backpack
        /// grave, either by flag or by the owner name suffix. A playerId of 0 never matches.
        /// </summary>
        internal static bool IsInventoryGrave(ZDO grave, long playerId) =>
            grave != null && grave.IsValid() && playerId != 0 &&
            grave.GetPrefab() == "Player_tombstone".GetStableHashCode() &&
            grave.GetLong(ZDOVars.s_owner, 0L) == playerId &&
            !grave.GetBool("RHSQOL_RustyBackpack_Grave", false) &&
            !grave.GetString(ZDOVars.s_ownerName, "").EndsWith(" - Rusty Backpack",
                StringComparison.Ordinal);

        internal static Vector3 Resolve(
            BackpackDeathLocation location, Vector3 frozenDeathPoint,
            ZDO grave, long playerId, out ZDOID anchor) {
            // anchor stays None unless a grave position is used for the result.
            anchor = ZDOID.None;
            if (location == null) return frozenDeathPoint;
            // No grave was recorded, so the drop goes to the death point.
            if (location.GraveId.IsNone()) return location.DeathPoint;
            if (grave != null) {
                // A loaded grave that is a different object, no longer qualifies, or has a bad
                // position falls back to the death point.
                if (grave.m_uid != location.GraveId || !IsInventoryGrave(grave, playerId) ||
                    !Finite(grave.GetPosition())) return location.DeathPoint;
                anchor = grave.m_uid;
                return Beside(grave.GetPosition());
            }
            // The grave isn't loaded, so the position carried in the location is used. When it
            // came through Read, that position lies within 4 units of the death point.
            anchor = location.GraveId;
            return Beside(location.GravePoint);
        }
    }
}
