// Stand-in for the game's assembly (RoR2, ChildLocator), its generated hook events (On.RoR2), and
// the Commando body that the catalogue hands out.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Named transforms of a model, looked up by name or by index.
public sealed class ChildLocator : MonoBehaviour
{
    internal readonly List<(string name, Transform transform)> pairs = new List<(string, Transform)>();
    public int Count => pairs.Count;
    public Transform FindChild(string childName) => pairs.FirstOrDefault(p => p.name == childName).transform;
    public Transform FindChild(int index) => index >= 0 && index < Count ? pairs[index].transform : null;
    public string FindChildName(int index) => index >= 0 && index < Count ? pairs[index].name : null;
}

namespace RoR2
{
    public sealed class CharacterBody : MonoBehaviour
    {
        public Texture portraitIcon;
    }

    public sealed class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public sealed class CharacterModel : MonoBehaviour
    {
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
        }

        public RendererInfo[] baseRendererInfos;
        public CharacterBody body;
        internal SkinnedMeshRenderer mainSkinnedMeshRenderer;
        // Above 0 while the character is cloaked.
        public int invisibilityCount;
    }

    public sealed class SkinDef : ScriptableObject { }

    public sealed class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
        // -1 until a skin is applied.
        public int currentSkinIndex { get; private set; } = -1;

        public void ApplySkin(int skinIndex) =>
            On.RoR2.ModelSkinController.Run((self, index) => self.currentSkinIndex = index, this, skinIndex);
    }

    // On the root of each item display that the game puts on a model.
    public sealed class ItemDisplay : MonoBehaviour { }

    public static class EffectManager
    {
        // Shows no effect, as nothing is drawn; the hooks run.
        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit) =>
            On.RoR2.EffectManager.Run((e, o, m, t) => { }, effectPrefab, obj, muzzleName, transmit);
    }

    // The Commando body: the body over its model, a humanoid rig in metres in a T-pose, facing +Z
    // with his left side at -X; some bones in the ChildLocator, the rest found by name.
    internal static class CommandoBody
    {
        internal static GameObject Build()
        {
            var body = new GameObject("CommandoBody");
            var model = new GameObject("mdlCommandoDualies");
            model.transform.SetParent(body.transform, false);
            var characterBody = body.AddComponent<CharacterBody>();
            characterBody.portraitIcon = new Texture2D(128, 128) { name = "texCommandoIcon" };
            body.AddComponent<ModelLocator>().modelTransform = model.transform;
            var characterModel = model.AddComponent<CharacterModel>();
            var skins = model.AddComponent<ModelSkinController>();
            skins.skins = new[] { ScriptableObject.CreateInstance<SkinDef>() };
            skins.skins[0].name = "skinCommandoDefault";
            var locator = model.AddComponent<ChildLocator>();

            var bones = new List<Transform>();
            Transform Bone(string name, Transform parent, float x, float y, float z, string locatorName = null)
            {
                var t = new GameObject(name).transform;
                t.SetParent(parent ? parent : model.transform, false);
                t.position = new Vector3(x, y, z);
                bones.Add(t);
                if (locatorName != null) locator.pairs.Add((locatorName, t));
                return t;
            }
            var root = Bone("ROOT", null, 0f, 0f, 0f);
            var pelvis = Bone("pelvis", root, 0f, 1f, 0f, "Pelvis");
            var chest = Bone("chest", Bone("stomach", pelvis, 0f, 1.15f, 0f), 0f, 1.35f, 0f, "Chest");
            Bone("head", chest, 0f, 1.6f, 0f, "Head");
            for (int s = 0; s < 2; s++)
            {
                // Left (-X) then right.
                float x = s == 0 ? -1f : 1f;
                string l = s == 0 ? "l" : "r", side = s == 0 ? "Left" : "Right";
                var hand = Bone("hand." + l, Bone("forearm." + l, Bone("upper_arm." + l, chest, 0.2f * x, 1.45f, 0f), 0.47f * x, 1.45f, 0f),
                    0.72f * x, 1.45f, 0f, "Hand" + l.ToUpperInvariant());
                // The gun's x runs along the barrel: forwards on the left, backwards on the right.
                var gun = Bone("gun." + l, hand, 0.74f * x, 1.43f, 0.05f);
                gun.localRotation = Quaternion.Euler(0f, 90f * x, 0f);
                Bone("Muzzle" + side, gun, 0.74f * x, 1.48f, 0.3f, "Muzzle" + side);
                Bone("finger1.1." + l, hand, 0.77f * x, 1.46f, 0.07f);
                Bone("finger2.1." + l, hand, 0.77f * x, 1.44f, 0.07f);
                Bone("finger4.1." + l, hand, 0.76f * x, 1.39f, 0.06f);
                var foot = Bone("foot." + l, Bone("calf." + l, Bone("thigh." + l, pelvis, 0.12f * x, 0.95f, 0f), 0.12f * x, 0.5f, 0f), 0.12f * x, 0.05f, 0f);
                Bone("toe." + l, foot, 0.12f * x, 0f, 0.12f);
            }

            var meshObject = new GameObject("CommandoMesh");
            meshObject.transform.SetParent(model.transform, false);
            var renderer = meshObject.AddComponent<SkinnedMeshRenderer>();
            // One vertex on each bone, in a fan of triangles; the bind poses are the rest pose.
            var mesh = new Mesh { name = "meshCommandoDualies" };
            mesh.vertices = bones.Select(b => b.position).ToArray();
            mesh.boneWeights = bones.Select((b, i) => new BoneWeight { boneIndex0 = i, weight0 = 1f }).ToArray();
            mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * meshObject.transform.localToWorldMatrix).ToArray();
            mesh.triangles = Enumerable.Range(1, bones.Count - 2).SelectMany(i => new[] { 0, i, i + 1 }).ToArray();
            var material = new Material(new Shader("Hopoo Games/Deferred/HGStandard", "_MainTex", "_Color", "_NormalTex", "_EmTex", "_EmColor",
                "_EmPower", "_NormalStrength", "_Smoothness", "_SpecularStrength", "_FlowHeightmap", "_FresnelRamp")) { name = "matCommandoDualies" };
            renderer.sharedMesh = mesh;
            renderer.bones = bones.ToArray();
            renderer.rootBone = root;
            renderer.sharedMaterials = new[] { material };

            characterModel.body = characterBody;
            characterModel.mainSkinnedMeshRenderer = renderer;
            characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material } };
            return body;
        }
    }
}

// The hook events that the game's hook generator makes: each hook gets the original (or the next
// hook in) and the arguments; the last one added runs outermost.
namespace On.RoR2
{
    public static class ModelSkinController
    {
        public delegate void orig_ApplySkin(global::RoR2.ModelSkinController self, int skinIndex);
        public delegate void hook_ApplySkin(orig_ApplySkin orig, global::RoR2.ModelSkinController self, int skinIndex);
        public static event hook_ApplySkin ApplySkin;

        internal static void Run(orig_ApplySkin orig, global::RoR2.ModelSkinController self, int skinIndex)
        {
            foreach (hook_ApplySkin hook in ApplySkin?.GetInvocationList() ?? new System.Delegate[0])
            {
                var inner = orig;
                orig = (s, i) => hook(inner, s, i);
            }
            orig(self, skinIndex);
        }
    }

    public static class EffectManager
    {
        public delegate void orig_SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit);
        public delegate void hook_SimpleMuzzleFlash(orig_SimpleMuzzleFlash orig, GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit);
        public static event hook_SimpleMuzzleFlash SimpleMuzzleFlash;

        internal static void Run(orig_SimpleMuzzleFlash orig, GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit)
        {
            foreach (hook_SimpleMuzzleFlash hook in SimpleMuzzleFlash?.GetInvocationList() ?? new System.Delegate[0])
            {
                var inner = orig;
                orig = (e, o, m, t) => hook(inner, e, o, m, t);
            }
            orig(effectPrefab, obj, muzzleName, transmit);
        }
    }
}
