// Stand-in for the Genie mod (Systems.R00t.Genie): a wish sends its delayed RPC to GenieCard,
// while SyncDelayed is on CardItem.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using UnboundLib.Networking;

namespace Genie {
    [BepInPlugin("Systems.R00t.Genie", "Genie", "1.0.0")]
    public sealed class GeniePlugin : BaseUnityPlugin { }

    public class GenieCard { }

    public class CardItem {
        static readonly ManualLogSource Log = Logger.CreateLogSource("Genie");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DoGenieWish(string card) => NetworkingManager.RPC(typeof(GenieCard), "SyncDelayed", card);

        static void SyncDelayed(string card) => Log.LogInfo("Genie.CardItem.SyncDelayed granted the wish for " + card + ".");
    }
}
