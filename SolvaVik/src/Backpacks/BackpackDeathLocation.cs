/*
 * Groups a grave object id with the death and grave positions.
 */
using UnityEngine;

namespace SolvaVik.Backpacks
{
    internal sealed class BackpackDeathLocation
    {
        internal ZDOID GraveId = ZDOID.None;
        internal Vector3 DeathPoint;
        internal Vector3 GravePoint;
    }
}
