// Stand-in for the WWC mod's follower: it follows its player (an auto-property) every frame.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace WWC.UI {
    public class FollowPlayer : MonoBehaviour {
        public Player player { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update() => transform.position = player.transform.position;
    }
}
