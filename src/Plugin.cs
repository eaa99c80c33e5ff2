/*
 * Sets up Billy when the loader starts the plugin and links him to the game. Awake sets Log and
 * AssetsDir first, because the asset loaders read them. It then binds the options into static
 * fields that other classes share, loads the data, and puts BillyModel and the extra SkinDef on
 * the Commando's model. Two hooks call the game's own method first and then pass the skin index,
 * or the firing side, to that model's BillyModel if it has one.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace BillyCommando
{
    // The start that the mod loader calls: binds the options, loads Billy, puts BillyModel on the
    // Commando's model with Billy's skin after his own, and feeds it skin changes and shots.
    [BepInPlugin(Guid, "Billy Commando", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also names the config file, GUID.cfg.
        /// </summary>
        internal const string Guid = "BillyCommando";

        // The heat one shot adds to its barrel, where 1 is as hot as it gets.
        const float HeatPerShot = 0.08f;

        internal static ManualLogSource Log;
        internal static SkinDef Skin;
        internal static string AssetsDir;
        /// <summary>
        /// Null until Awake has bound them.
        /// </summary>
        internal static ConfigEntry<bool> Guns, MoveMuzzles, Overheat, HideItems, Portrait, Physics, DebugLog;
        internal static ConfigEntry<float> Inertia, OverheatBrightness, SizeMultiplier;

        internal static T LoadAsset<T>(string key) => Addressables.LoadAssetAsync<T>(key).WaitForCompletion();

        void Awake()
        {
            Log = Logger;
            AssetsDir = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "assets");

            Guns = Config.Bind("Billy", "Guns", true, "Show Billy's guns in his palms, turned like the Commando's, with his fingers curled round them.");
            MoveMuzzles = Config.Bind("Billy", "MoveMuzzles", true, "Move the Commando's muzzles onto Billy's guns, so the shots leave from them.");
            Overheat = Config.Bind("Billy", "Overheat", true, "Each shot heats its gun's barrel, which cools on its own after.");
            OverheatBrightness = Config.Bind("Billy", "OverheatBrightness", 1f, "How brightly a hot barrel glows.");
            HideItems = Config.Bind("Billy", "HideItems", true, "Hide the item displays on the Commando's bones while Billy is shown.");
            Portrait = Config.Bind("Billy", "Portrait", true, "Show Billy's portrait while he is shown.");
            Physics = Config.Bind("Billy", "Physics", true, "Let Billy's loose parts swing.");
            Inertia = Config.Bind("Billy", "Inertia", 1f, "How far the swinging parts stay behind when the body moves or turns: 0 carries them along with it, 1 leaves them all to the swing.");
            SizeMultiplier = Config.Bind("Billy", "SizeMultiplier", 1.2f, "Billy's size against the Commando's, leg for leg.");
            DebugLog = Config.Bind("Billy", "DebugLog", false, "Log the Commando's rig once, when Billy is first built.");

            // If billy.txt fails, Data stays null, but the model and skin below are still added.
            BillyAssets.Load();
            BillyUI.Load();

            var model = LoadAsset<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").GetComponent<ModelLocator>().modelTransform;
            // Put on the prefab's model, so every Commando made from it carries a BillyModel.
            model.gameObject.AddComponent<BillyModel>();
            Skin = ScriptableObject.CreateInstance<SkinDef>();
            Skin.name = "skinBillyCommando";
            var skins = model.GetComponent<ModelSkinController>();
            // Appended last, so Billy's index is the old count: with two skins before it, his
            // index is 2.
            skins.skins = skins.skins.Append(Skin).ToArray();

            On.RoR2.ModelSkinController.ApplySkin += (orig, self, skinIndex) =>
            {
                // orig runs first, so BillyModel hears of the index only after the game has
                // applied that skin.
                orig(self, skinIndex);
                if (self.TryGetComponent<BillyModel>(out var billy)) billy.SkinRequested(skinIndex);
            };
            On.RoR2.EffectManager.SimpleMuzzleFlash += (orig, effectPrefab, obj, muzzleName, transmit) =>
            {
                orig(effectPrefab, obj, muzzleName, transmit);
                var locator = obj ? obj.GetComponent<ModelLocator>() : null;
                // obj may be null or have no model, and only a model with a BillyModel reacts.
                // MuzzleLeft is side 0, MuzzleRight 1 and any other name -1. At 0.08 a shot, 13
                // shots on one barrel with no cooling pass 1.
                if (locator && locator.modelTransform && locator.modelTransform.TryGetComponent<BillyModel>(out var billy))
                    billy.Shot(muzzleName == "MuzzleLeft" ? 0 : muzzleName == "MuzzleRight" ? 1 : -1, HeatPerShot);
            };
            Log.LogInfo("Billy's skin added to the Commando");
        }
    }
}
