// Stand-in for the game's ZDOID: the id of a network object, the creating peer's uid plus a
// per-peer counter. None is (0, 0).
using System;

public struct ZDOID : IEquatable<ZDOID>
{
    private readonly long m_userID;
    private readonly uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public long UserID => m_userID;
    public uint ID => m_id;

    public bool IsNone() => m_userID == 0L && m_id == 0u;
    public static ZDOID None { get; } = new ZDOID(0L, 0u);

    public static bool operator ==(ZDOID a, ZDOID b) => a.m_userID == b.m_userID && a.m_id == b.m_id;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID other && this == other;
    public override int GetHashCode() => m_userID.GetHashCode() ^ ((int)m_id * 397);
    public override string ToString() => m_userID + ":" + m_id;
}
