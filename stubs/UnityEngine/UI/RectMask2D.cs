// Stand-in for the Unity engine's RectMask2D.
using UnityEngine;

namespace UnityEngine.UI
{
    /// <summary>Clips its children to its rectangle; nothing is drawn, so its presence is all it keeps.</summary>
    public class RectMask2D : MonoBehaviour
    {
    }
}
