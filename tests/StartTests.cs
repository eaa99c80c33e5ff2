/*
 * Checks the plugin's start-up and the gun overheat glow. The first test reads the config the
 * plugin wrote with its defaults, checks that Billy's skin, model component, data and portrait are
 * in place, then edits the file and starts a second Plugin to see the change read back. The second
 * test fires muzzle flashes through EffectManager and reads each gun material's _EmColor red
 * channel as its heat.
 */
using System.IO;
using System.Linq;
using BillyCommando;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void StartWritesTheOptionsAddsBillysSkinAndReadsTheOptionsOnTheNextStart()
        {
            var cfg = Path.Combine(Game.Folder, "BepInEx", "config", "BillyCommando.cfg");
            var text = File.ReadAllText(cfg);
            // All options must appear in the written file with their default values.
            foreach (var option in new[] { "Guns = true", "MoveMuzzles = true", "Overheat = true", "HideItems = true", "Portrait = true",
                "Physics = true", "DebugLog = false", "Inertia = 1", "OverheatBrightness = 1", "SizeMultiplier = 1.2" })
                Assert.Contains(option, text);
            Assert.Equal(2, Game.Skins.skins.Length);
            Assert.Same(Plugin.Skin, Game.Skins.skins[1]);
            Assert.NotNull(Game.Model.GetComponent<BillyModel>());
            Assert.NotNull(BillyAssets.Data);
            Assert.Equal(128, BillyUI.Portrait.width);

            // Only Guns is changed in the file. After the next start it reads false while Physics
            // keeps its default.
            File.WriteAllText(cfg, text.Replace("Guns = true", "Guns = false"));
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            // The second start put a second BillyModel on the Commando; one is his.
            UnityEngine.Object.Destroy(Game.Model.GetComponentsInChildren<BillyModel>(true).Last());
            Assert.False(Plugin.Guns.Value);
            Assert.True(Plugin.Physics.Value);
        }

        [Fact]
        public void EachFlashHeatsItsSidesBarrelWhichCoolsAfter()
        {
            Game.Reset();
            Game.Choose(Game.Billy);
            // Heat is the red channel of _EmColor on that side's gun material.
            float Heat(int s) => Game.Find(s == 0 ? "BillyGunL" : "BillyGunR").GetComponent<MeshRenderer>().sharedMaterial.GetColor("_EmColor").r;
            void Flash(string muzzle)
            {
                EffectManager.SimpleMuzzleFlash(null, Game.Body, muzzle, false);
                Game.Frames(1);
            }

            Flash("MuzzleLeft");
            float left = Heat(0);
            Assert.True(left > 0f);
            Assert.Equal(0f, Heat(1));
            // A muzzle of neither side heats both.
            Flash("MuzzleCenter");
            Assert.True(Heat(0) > left && Heat(1) > 0f);
            // After 600 frames both barrels have cooled to exactly 0, so the next flash starts
            // from the same cold state as the first.
            Game.Frames(600);
            Assert.Equal(0f, Heat(0));
            Assert.Equal(0f, Heat(1));

            Plugin.OverheatBrightness.Value = 2f;
            Flash("MuzzleLeft");
            // A single flash on a cold barrel gives twice the first reading, to four decimals.
            Assert.Equal(2f * left, Heat(0), 4);
            // With Overheat off, a flash leaves both barrels at 0.
            Plugin.Overheat.Value = false;
            Flash("MuzzleRight");
            Assert.Equal(0f, Heat(0));
            Assert.Equal(0f, Heat(1));
        }
    }
}
