// Stand-in for the RWF mod's follower: it follows its player (a field) every frame.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RWF.UI {
    public class FollowPlayer : MonoBehaviour {
        public Player player;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update() => transform.position = player.transform.position;
    }
}
