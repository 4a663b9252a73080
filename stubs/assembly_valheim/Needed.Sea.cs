// Stand-in for the game members the sea part reaches (assembly_valheim): Attack's count of fired bursts.
using System;

public partial class Attack
{
    [NonSerialized] private int m_projectileBurstsFired;
}
