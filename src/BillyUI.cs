using UnityEngine;

namespace BillyCommando
{
    // Billy's portrait, put on the body while he is shown.
    internal static class BillyUI
    {
        internal static Texture2D Portrait;

        internal static void Load() => Portrait = BillyAssets.Texture("billy_portrait.png");
    }
}
