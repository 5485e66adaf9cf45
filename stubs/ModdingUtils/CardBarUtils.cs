// Stand-in for the ModdingUtils mod's card bar colours: a team's bar is recoloured through its
// CarrdOrange graphic.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace ModdingUtils.Utils {
    public class CardBarUtils {
        public static readonly CardBarUtils instance = new CardBarUtils();

        public CardBar PlayersCardBar(int teamID) => Resources.FindObjectsOfTypeAll<CardBar>()[teamID];

        /// <summary>Returns the bar's previous colour.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Color ChangePlayersBarColor(int teamID, Color color) {
            var graphic = PlayersCardBar(teamID).GetComponentsInChildren<Graphic>().First(g => g.gameObject.name.Contains("CarrdOrange"));
            var previous = graphic.color;
            graphic.color = color;
            return previous;
        }
    }
}
