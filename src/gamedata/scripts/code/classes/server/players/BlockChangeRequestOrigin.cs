/*
 * Records who asked for a block change: a player, a colony, or only a type tag such as Misc for
 * world generation, together with an optional payload. Implicit conversions let a Player or Colony
 * be passed directly wherever an origin is expected. The TryResolve methods map whichever object
 * is stored to the colony or colony group it acts for.
 */
using UnityEngine;
using Welremex;
using Jobs;
using Monsters;

public struct BlockChangeRequestOrigin
{
    /// <summary>
    /// Stored as a byte; default(BlockChangeRequestOrigin) has Type Unknown and no RawData, so both
    /// resolve methods return false for it.
    /// </summary>
    public enum EType : byte
    {
        Unknown=0,
        Player=1,
        Colony=2,
		Misc=3
    }
    public object RawData { get; }
	public object Payload { get; }
	public EType Type { get; }

    /// <summary>
    /// Uses as, so the result is null when the origin is a colony or carries no object.
    /// </summary>
    public Players.Player AsPlayer { get { return RawData as Players.Player; } }
    public Colony AsColony { get { return RawData as Colony; } }


    public BlockChangeRequestOrigin(Players.Player player, object payload = null)
    {
		Payload = payload;
        RawData = player;
        Type = EType.Player;
    }

    /// <summary>
    /// For origins with no object behind them; the payload and data stay null.
    /// </summary>
    public BlockChangeRequestOrigin(EType type)
    {
        Payload = null;
        RawData = null;
        Type = type;
    }

    public BlockChangeRequestOrigin(Colony colony, object payload = null)
    {
		Payload = payload;
        RawData = colony;
        Type = EType.Colony;
    }

    public bool TryResolveToColony(out Colony colony)
    {
        // A player without an active colony resolves to false; no other colony is tried.
        if (RawData is Players.Player player)
        {
            if (player.ActiveColony != null)
            {
                colony = player.ActiveColony;
                return true;
            }
        }
        else if (RawData is Colony rawColony)
        {
            colony = rawColony;
            return true;
        }

        colony = null;
        return false;
    }

	public bool TryResolveToColonyGroup(out ColonyGroup group)
    {
        if (RawData is Players.Player player)
        {
            if (player.ActiveColonyGroup != null)
            {
                group = player.ActiveColonyGroup;
                return true;
            }
        }
        else if (RawData is Colony rawColony)
        {
            // A colony returns true together with its ColonyGroup exactly as stored.
            group = rawColony.ColonyGroup;
            return true;
        }
        else if (RawData is ColonyGroup meta)
        {
            group = meta;
            return true;
        }

        group = null;
        return false;
    }

    public static BlockChangeRequestOrigin AutomaticWorldGen()
    {
        return new BlockChangeRequestOrigin(EType.Misc);
    }

    /// <summary>
    /// The payload defaults to null here.
    /// </summary>
    public static implicit operator BlockChangeRequestOrigin(Players.Player player)
    {
        return new BlockChangeRequestOrigin(player);
    }

    public static implicit operator BlockChangeRequestOrigin(Colony colony)
    {
        return new BlockChangeRequestOrigin(colony);
    }
}
