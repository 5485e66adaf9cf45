// Stand-in for the PlayerTimeScale mod: each player's time scale, kept on a component.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PlayerTimeScale {
    public class TimeScale : MonoBehaviour {
        public float scale = 1f;
    }

    public static class PlayerExtension {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float GetTimeScale(this Player player) => player.GetComponent<TimeScale>().scale;
    }
}
