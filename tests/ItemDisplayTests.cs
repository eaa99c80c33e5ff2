/*
 * Checks that item displays parented under the Commando's rig are hidden while Billy is shown, and
 * that hiding gives back each renderer's earlier state.
 */
using BillyCommando;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ItemDisplayTests
    {
        [Fact]
        public void ItemDisplaysAreHiddenWhileBillyIsShown()
        {
            Game.Reset();
            var display = new GameObject("DisplayBandolier");
            display.AddComponent<ItemDisplay>();
            var shown = display.AddComponent<MeshRenderer>();
            // This child is already off before Billy appears, so leaving Billy must not switch it
            // on. Only what was hidden gets restored.
            var turnedOffByTheGame = new GameObject("Strap").AddComponent<MeshRenderer>();
            turnedOffByTheGame.enabled = false;
            turnedOffByTheGame.transform.SetParent(display.transform, false);
            display.transform.SetParent(Game.Find("chest"), false);
            try
            {
                Game.Choose(Game.Billy);
                Assert.False(shown.enabled);
                Game.Choose(0);
                Assert.True(shown.enabled);
                Assert.False(turnedOffByTheGame.enabled);

                Game.Choose(Game.Billy);
                // Turning HideItems off re-enables the display after one frame, and choosing Billy
                // again no longer hides it.
                Plugin.HideItems.Value = false;
                Game.Frames(1);
                Assert.True(shown.enabled);
                Game.Choose(0);
                Game.Choose(Game.Billy);
                Assert.True(shown.enabled);
            }
            finally { UnityEngine.Object.Destroy(display); }
        }
    }
}
