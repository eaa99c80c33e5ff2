// The game's part, and no more: starts the plugin as the mod loader does, takes the Commando from
// the catalogue, picks Billy's skin, then walks, turns, swings the arms, shoots and cloaks at 60
// frames a second, printing what it sees; at the end it picks the default skin again.
using System;
using System.Linq;
using BillyCommando;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

// Plugin.Awake runs inside AddComponent, so its changes to the Commando model are made before
// anything below reads it. Each loop pass sets one frame's pose, shots and cloak, and lets
// Engine.Frame run the LateUpdate work. Every half second it reads back where Billy's bones, guns
// and materials ended up. Values kept before Billy's skin is applied let the last line tell
// whether the default skin restored the Commando.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

var body = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").WaitForCompletion();
var characterBody = body.GetComponent<CharacterBody>();
var model = body.GetComponent<ModelLocator>().modelTransform;
var characterModel = model.GetComponent<CharacterModel>();
var skins = model.GetComponent<ModelSkinController>();
// Searches inactive objects too, depth first, and gives the first match or null; it is called
// afresh each time, so objects made after the skin change are found.
Transform Find(string name) => model.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

// An item display, as picking up an item puts one on a bone.
var item = new GameObject("DisplayBandolier");
item.AddComponent<ItemDisplay>();
var itemRenderer = item.AddComponent<MeshRenderer>();
item.transform.SetParent(Find("chest"), false);

// Kept before the skin changes, for the final comparison.
var commandoMesh = characterModel.baseRendererInfos[0].renderer as SkinnedMeshRenderer;
var originalMesh = commandoMesh.sharedMesh;
var originalPortrait = characterBody.portraitIcon;
string[] muzzleNames = { "MuzzleLeft", "MuzzleRight" };
var muzzleRest = muzzleNames.Select(m => Find(m).localPosition).ToArray();

// Billy's skin is the one the plugin put after the Commando's own.
skins.ApplySkin(skins.skins.Length - 1);

var upperArm = Find("upper_arm.l");
var pelvis = Find("pelvis");
var data = BillyAssets.Data;
const float dt = 1f / 60f;
// Frames 0 to 360 span six seconds. The walk covers frames 0 to 179 at 0.05 m a frame, nine metres
// in all, and the yaw is set outright each frame, reaching nearly 60° by the end.
for (int frame = 0; frame <= 360; frame++)
{
    float t = frame * dt;
    // Walks forward for three seconds while turning, then stands.
    if (t < 3f) body.transform.SetPositionAndRotation(body.transform.position + body.transform.TransformDirection(Vector3.forward) * (3f * dt),
        Quaternion.Euler(0f, 20f * t, 0f));
    upperArm.localRotation = Quaternion.Euler(0f, 0f, 40f * MathF.Sin(t * 4f));
    pelvis.localPosition = new Vector3(0f, 1f + 0.03f * MathF.Sin(t * 8f), 0f);
    // Every sixth frame before 1.5 s fires, alternating sides: frame 0 gives MuzzleLeft, frame 6
    // MuzzleRight, 15 shots in all.
    if (frame % 6 == 0 && t < 1.5f) EffectManager.SimpleMuzzleFlash(null, body, muzzleNames[frame / 6 % 2], false);
    // Left only, at frames 126, 132, 138 and 144, since 2.0 s and 2.5 s themselves fall outside.
    if (frame % 6 == 0 && t > 2f && t < 2.5f) EffectManager.SimpleMuzzleFlash(null, body, "MuzzleLeft", false);
    // Cloaked for frames 240 to 269, so the report at 4.00 s falls inside and the one at 4.50 s
    // just after.
    characterModel.invisibilityCount = t >= 4f && t < 4.5f ? 1 : 0;
    Engine.Frame(dt);

    if (frame % 30 != 0) continue;
    var billy = Find("BillyKid");
    if (!billy || !billy.gameObject.activeSelf) { Console.WriteLine($"t={t:0.00}s Billy not shown"); continue; }
    var billyMesh = Find("BillyMesh").GetComponent<SkinnedMeshRenderer>();
    // Midpoint of the Commando's thighs less that of 左足 and 右足; 0 means Billy's legs sit on the
    // Commando's.
    var hips = (Find("thigh.l").position + Find("thigh.r").position) * 0.5f - (Find("左足").position + Find("右足").position) * 0.5f;
    float arm = Vector3.Angle(Find("forearm.l").position - upperArm.position, Find("左ひじ").position - Find("左腕").position);
    string guns = "", heat = "";
    for (int s = 0; s < 2; s++)
    {
        var gun = Find(s == 0 ? "BillyGunL" : "BillyGunR");
        var hand = Find(s == 0 ? "左手首" : "右手首");
        // Palm is a rest-pose point; less the hand bone's rest position it is relative to that
        // bone, and TransformPoint then puts it in world space.
        var palm = hand.TransformPoint(data.Palm[s] - data.Bones[data[hand.name]].Pos);
        // The grip is taken as the gun mesh's first vertex.
        var grip = gun.TransformPoint(gun.GetComponent<MeshFilter>().sharedMesh.vertices[0]);
        guns += $" {(gun.GetComponent<MeshRenderer>().enabled ? "shown" : "hidden")} grip-palm {Vector3.Distance(grip, palm):0.0000}m";
        heat += $" {gun.GetComponent<MeshRenderer>().sharedMaterial.GetColor("_EmColor").r:0.00}";
    }
    // Both points are put in the body's frame, so walking and turning leave the vector alone and
    // only the hanging part's own swing moves it.
    var tip = body.transform.worldToLocalMatrix.MultiplyPoint3x4(Find("左髪2").position) - body.transform.worldToLocalMatrix.MultiplyPoint3x4(Find("頭").position);
    Console.WriteLine($"t={t:0.00}s Billy {(billyMesh.enabled ? "shown" : "hidden (cloaked)")}, hips off by {hips.magnitude:0.0000}m, " +
        $"upper arm off by {arm:0.0}°, guns:{guns}, heat L/R:{heat}, item display {(itemRenderer.enabled ? "on" : "off")}, " +
        $"portrait {characterBody.portraitIcon.name}, hanging tip {tip}");
}

skins.ApplySkin(0);
Engine.Frame(dt);
var billyRoot = Find("BillyKid");
Console.WriteLine($"Default skin: Billy {(billyRoot && billyRoot.gameObject.activeSelf ? "still shown" : "hidden")}, " +
    $"Commando's mesh {(commandoMesh.sharedMesh == originalMesh ? "back" : "missing")}, portrait {characterBody.portraitIcon.name}" +
    $"{(characterBody.portraitIcon == originalPortrait ? " (the original)" : "")}, muzzles " +
    $"{(muzzleNames.Select(Find).Select(m => m.localPosition).SequenceEqual(muzzleRest) ? "back" : "moved")}, item display {(itemRenderer.enabled ? "on" : "off")}");
