/*
 * Reports ticks per second by stamping every OnUpdate call into a queue and keeping only stamps
 * from the last TICK_CUTOFF ticks, ten seconds at 1e7 ticks per second.
 */
using System.Collections.Generic;
using static ModLoader;
using Welremex;

namespace Chatting.Commands
{
    [ModLoader.ModManager]
    [ChatCommandAutoLoader]
    public class TicksPerSecond : IChatCommand
    {
        private const long TICK_CUTOFF = 100_000_000;

        private static Queue<long> DoneTicks = new Queue<long>();
        private static long LastTickAdded = 0;

        public bool TryDoCommand (Players.Player player, string chatItem, List<string> splits)
        {
            if (splits [0] != "/tps") {
                return false;
            }
            
            // The span runs from the oldest kept stamp to now; e.g. 600 stamps over 1e8 ticks give
            // 600 * 1e7 / 1e8 = 60.
            var ticks2add = Welremex.Time.TicksSinceStart - (DoneTicks.Count > 0 ? DoneTicks.Peek() : TICK_CUTOFF);
            Chat.Send(player, $"Ticks per second: {DoneTicks.Count * (1e7 /* Amount of ticks per second */ / ticks2add):F3}");
            return true;
        }


        [ModCallback(EModCallbackType.OnUpdate, "welremex.server.tickscounter")]
        [ModDocumentation("Counts framerate for /tps")]
        private static void Update ()
        {
            LastTickAdded = Welremex.Time.TicksSinceStart;
            var initTick2Rem = LastTickAdded - TICK_CUTOFF;
            // Stamps older than the cutoff are dropped before the new one is added.
            while (DoneTicks.Count > 0 && DoneTicks.Peek() < initTick2Rem) {
                _ = DoneTicks.Dequeue();
            }
            DoneTicks.Enqueue(LastTickAdded);
        }
    }
}
