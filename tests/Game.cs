using System;
using System.IO;
using System.Linq;
using BillyCommando;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

// The plugin and the Commando are one per process, as in the game, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The game's part: the plugin started once, as the mod loader does, in a new working folder,
    // and the Commando from the catalogue.
    static class Game
    {
        internal static readonly string Folder = Directory.CreateTempSubdirectory("billy").FullName;
        internal static readonly StringWriter Log = new StringWriter();
        internal static readonly GameObject Body;
        internal static readonly Transform Model;
        internal static readonly CharacterModel CharacterModel;
        internal static readonly ModelSkinController Skins;
        static readonly (Transform t, Vector3 pos, Quaternion rot)[] rest;

        static Game()
        {
            Console.SetOut(Log);
            Directory.SetCurrentDirectory(Folder);
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            Body = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion();
            Model = Body.GetComponent<ModelLocator>().modelTransform;
            CharacterModel = Model.GetComponent<CharacterModel>();
            Skins = Model.GetComponent<ModelSkinController>();
            rest = Model.GetComponentsInChildren<Transform>(true).Select(t => (t, t.localPosition, t.localRotation)).ToArray();
        }

        internal static SkinnedMeshRenderer CommandoMesh => (SkinnedMeshRenderer)CharacterModel.baseRendererInfos[0].renderer;

        // What the mod logs while action runs.
        internal static string Logged(Action action)
        {
            int from = Log.GetStringBuilder().Length;
            action();
            return Log.ToString().Substring(from);
        }

        internal static int Billy => Array.IndexOf(Skins.skins, Plugin.Skin);

        // The Commando at rest with the default skin, the options at their defaults, and a new
        // BillyModel in place of the last, as a new body from the prefab would have.
        internal static void Reset()
        {
            Choose(0);
            UnityEngine.Object.Destroy(Model.GetComponent<BillyModel>());
            foreach (var (t, pos, rot) in rest) { t.localPosition = pos; t.localRotation = rot; }
            Body.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            CharacterModel.invisibilityCount = 0;
            Plugin.Guns.Value = Plugin.MoveMuzzles.Value = Plugin.Overheat.Value = Plugin.HideItems.Value = Plugin.Portrait.Value = Plugin.Physics.Value = true;
            Plugin.DebugLog.Value = false;
            Plugin.Inertia.Value = Plugin.OverheatBrightness.Value = 1f;
            Model.gameObject.AddComponent<BillyModel>();
        }

        internal static void Choose(int skin)
        {
            Skins.ApplySkin(skin);
            Frames(1);
        }

        internal static void Frames(int n, Action each = null)
        {
            for (int i = 0; i < n; i++)
            {
                each?.Invoke();
                Engine.Frame(1f / 60f);
            }
        }

        internal static Transform Find(string name) => Model.GetComponentsInChildren<Transform>(true).First(t => t.name == name);
    }
}
