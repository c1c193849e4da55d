// Stand-in for the game's Game: the world's difficulty level (m_worldLevel), which scales item
// levels.
using System;

public partial class Game
{
    public static int m_worldLevel;
}
