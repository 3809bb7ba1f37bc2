/*
 * Collects stockpiles whose contents changed and, at the end of an update, sends each one to its
 * owners at most once every half second, so many changes are batched into a single send.
 */
using static ModLoader;
using Monsters;
using System.Collections.Generic;

[ModManager]
public static class StockpileManager
{
    /// <summary>
    /// The Contains check keeps each stockpile in the list only once; the check is a linear scan.
    /// </summary>
    private static List<Stockpile> DirtyStockpiles = new List<Stockpile>();
    private static double LastDirtySend = 0.0;
    private const double DIRTY_SEND_CD = 0.5f; //Prevents mass spam.

    public static void AddDirtyStockpile(Stockpile pile)
    {
        if (!DirtyStockpiles.Contains(pile))
        {
            DirtyStockpiles.Add(pile);
        }
    }

    [ModCallback(ModLoader.EModCallbackType.OnUpdateEnd, "welremex.server.senddirtystockpiles")]
    public static void SendDirtyStockpiles()
    {
        if (DirtyStockpiles.Count == 0)
        {
            return;
        }
        // Example: after a send at 10.0 s, a frame at 10.3 s holds off and one at 10.6 s sends;
        // the stockpiles stay queued in the meantime.
        if ((Welremex.Time.SecondsSinceStartDoubleThisFrame - LastDirtySend) < DIRTY_SEND_CD)
        {
            return; //Hold off for this frame.
        }
        LastDirtySend = Welremex.Time.SecondsSinceStartDoubleThisFrame;
        for (int i = 0; i < DirtyStockpiles.Count; i++)
        {
            DirtyStockpiles[i].SendToOwners();
        }
        DirtyStockpiles.Clear();
    }
}
