/*
 * Runs the Billy skin through the Game harness and checks what players would see. Each test first
 * calls Game.Reset, then picks a skin with Game.Choose: Game.Billy for Billy, 0 for the Commando's
 * own. Game.Frames steps the game, optionally running an action on every frame. Game.Logged
 * returns what its action logged. Options are changed by setting Plugin's config values directly.
 * Results are checked on transforms found by name with Game.Find.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BillyCommando;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class BillyTests
    {
        [Fact]
        public void BillyTakesTheCommandosPlaceAndPoseWhileHisSkinIsChosen()
        {
            Game.Reset();
            // Kept so the test can check that the very same mesh instance comes back when Billy is
            // put away.
            var mesh = Game.CommandoMesh.sharedMesh;
            Game.Choose(Game.Billy);
            Assert.EndsWith("_hiddenByBilly", Game.CommandoMesh.sharedMesh.name);

            // Arm, pelvis and body are all moved off their rest pose, so the checks below prove
            // that Billy follows the live rig and not a stored pose.
            Game.Find("upper_arm.l").localRotation = Quaternion.Euler(20f, 10f, 60f);
            Game.Find("pelvis").localPosition += new Vector3(0.05f, -0.1f, 0.02f);
            Game.Body.transform.SetPositionAndRotation(new Vector3(2f, 0f, 3f), Quaternion.Euler(0f, 40f, 0f));
            Game.Frames(1);
            Vector3 Mid(string a, string b) => (Game.Find(a).position + Game.Find(b).position) * 0.5f;
            Vector3 Bone(string from, string to) => Game.Find(to).position - Game.Find(from).position;
            // The midpoint of Billy's 左足 and 右足 must land within 0.1 mm of the midpoint of the
            // Commando's thighs.
            Assert.True(Vector3.Distance(Mid("thigh.l", "thigh.r"), Mid("左足", "右足")) < 1e-4f);
            Assert.True(Vector3.Angle(Bone("upper_arm.l", "forearm.l"), Bone("左腕", "左ひじ")) < 0.5f);
            // The Commando's leg is 0.9 m; SizeMultiplier is 1.2.
            Assert.Equal(0.9f * 1.2f, Bone("左足", "左ひざ").magnitude + Bone("左ひざ", "左足首").magnitude, 3);

            // Going back to skin 0 restores the Commando's mesh and deactivates BillyKid rather
            // than destroying it.
            Game.Choose(0);
            Assert.Same(mesh, Game.CommandoMesh.sharedMesh);
            Assert.False(Game.Find("BillyKid").gameObject.activeSelf);
        }

        [Fact]
        public void ThePortraitIsBillysWhileHeIsShown()
        {
            Game.Reset();
            var body = Game.Body.GetComponent<CharacterBody>();
            var original = body.portraitIcon;
            Game.Choose(Game.Billy);
            Assert.Same(BillyUI.Portrait, body.portraitIcon);
            Game.Choose(0);
            Assert.Same(original, body.portraitIcon);

            // With the Portrait option off, choosing Billy leaves the Commando's own icon in
            // place.
            Plugin.Portrait.Value = false;
            Game.Choose(Game.Billy);
            Assert.Same(original, body.portraitIcon);
        }

        [Fact]
        public void GunsSitInBillysPalmsWithTheMuzzlesOnThem()
        {
            Game.Reset();
            var data = BillyAssets.Data;
            var muzzles = new[] { Game.Find("MuzzleLeft"), Game.Find("MuzzleRight") };
            // The muzzles' local rest positions are recorded before Billy is chosen, so they can
            // be compared exactly after he is put away.
            var rest = muzzles.Select(m => m.localPosition).ToArray();
            Game.Choose(Game.Billy);
            Game.Find("upper_arm.r").localRotation = Quaternion.Euler(0f, 30f, -50f);
            Game.Frames(1);
            for (int s = 0; s < 2; s++)
            {
                var gun = Game.Find(s == 0 ? "BillyGunL" : "BillyGunR");
                var hand = Game.Find(s == 0 ? "左手首" : "右手首");
                // The gun mesh's first vertex is where the palm holds the grip.
                var grip = gun.TransformPoint(gun.GetComponent<MeshFilter>().sharedMesh.vertices[0]);
                // The palm point is stored in model space. Subtracting the rest position of the
                // hand bone, found through data's name indexer, puts it in that bone's local space
                // before the live hand transforms it.
                Assert.True(Vector3.Distance(grip, hand.TransformPoint(data.Palm[s] - data.Bones[data[hand.name]].Pos)) < 1e-4f);
                // The Commando's gun bones run along the barrel forwards on the left, backwards on the right.
                var barrel = Game.Find(s == 0 ? "gun.l" : "gun.r").TransformDirection(Vector3.right) * (s == 0 ? 1f : -1f);
                // The gun's forward axis must lie along the barrel within half a degree.
                Assert.True(Vector3.Angle(barrel, gun.TransformDirection(Vector3.forward)) < 0.5f);
                // Each muzzle transform is moved onto its gun's muzzle point.
                Assert.True(Vector3.Distance(muzzles[s].position, gun.TransformPoint(data.Guns[s].Muzzle)) < 1e-4f);
            }
            Assert.Equal(data.FingerCurl[data["左中指１"]], Game.Find("左中指１").localRotation);
            Game.Choose(0);
            // Leaving Billy puts the muzzles back exactly where they were.
            Assert.Equal(rest, muzzles.Select(m => m.localPosition));

            // With MoveMuzzles off, choosing Billy leaves the muzzles at rest.
            Plugin.MoveMuzzles.Value = false;
            Game.Choose(Game.Billy);
            Assert.Equal(rest, muzzles.Select(m => m.localPosition));
            // Turning Guns off takes effect on the next frame, which disables both gun renderers.
            Plugin.Guns.Value = false;
            Game.Frames(1);
            Assert.False(Game.Find("BillyGunL").GetComponent<MeshRenderer>().enabled);
            Assert.False(Game.Find("BillyGunR").GetComponent<MeshRenderer>().enabled);
        }

        [Fact]
        public void HangingPartsSwingBackStayOffTheBackAndSettle()
        {
            Game.Reset();
            Game.Choose(Game.Billy);
            var body = Game.Body.transform;
            var head = Game.Find("頭");
            // Where the first hanging particle is.
            var tip = Game.Find("左髪2");
            // Both points are taken into the body's local space, so moving the body alone leaves
            // the offset unchanged unless the hanging chain lags behind.
            Vector3 Offset() => body.worldToLocalMatrix.MultiplyPoint3x4(tip.position) - body.worldToLocalMatrix.MultiplyPoint3x4(head.position);
            // Moves the body along z by speed / 60 per frame; a speed of 4 gives about 0.067 per
            // frame.
            void Walk(float speed) => body.position += new Vector3(0f, 0f, speed / 60f);
            var rest = Offset();

            Game.Frames(20, () => Walk(4f));
            // After 20 frames of walking forwards, the tip must trail the head by more than 1 cm
            // along z.
            Assert.True(Offset().z < rest.z - 0.01f);

            // Walking backwards throws the chains forwards, onto the capsule on Billy's back.
            var data = BillyAssets.Data;
            var back = data.Colliders[0];
            var bone = Game.Find(data.Bones[back.Bone].Name);
            float closest = float.MaxValue;
            Game.Frames(40, () =>
            {
                Walk(-6f);
                // Projects the tip onto segment A–B, clamps the parameter to 0–1 and keeps the
                // smallest distance from the tip to that segment.
                Vector3 a = bone.TransformPoint(back.A), ab = bone.TransformPoint(back.B) - a;
                closest = Mathf.Min(closest, Vector3.Distance(tip.position, a + ab * Mathf.Clamp01(Vector3.Dot(tip.position - a, ab) / ab.sqrMagnitude)));
            });
            // Collider and particle radii are in model units, so they are scaled by BillyKid's
            // world scale.
            float scale = Game.Find("BillyKid").lossyScale.x;
            // The tip must touch the capsule, no more than 5% inside and no more than 20% beyond
            // the sum of the radii.
            Assert.InRange(closest, (back.Radius + data.Particles[0].Radius) * scale * 0.95f, (back.Radius + data.Particles[0].Radius) * scale * 1.2f);

            // After 300 idle frames, one more frame may move the tip by under 0.1 mm, and it must
            // be back within 2 cm of rest.
            Game.Frames(300);
            var settled = Offset();
            Game.Frames(1);
            Assert.True(Vector3.Distance(settled, Offset()) < 1e-4f);
            Assert.True(Vector3.Distance(settled, rest) < 0.02f);

            // With no inertia the chains are carried along with the body.
            Plugin.Inertia.Value = 0f;
            Game.Frames(20, () => Walk(4f));
            Assert.True(Vector3.Distance(settled, Offset()) < 1e-3f);

            Plugin.Inertia.Value = 1f;
            // With Physics off, the tip holds its rest offset to 1e-5 while walking.
            Plugin.Physics.Value = false;
            Game.Frames(20, () => Walk(4f));
            Assert.True(Vector3.Distance(rest, Offset()) < 1e-5f);
        }

        [Fact]
        public void BillyIsInvisibleWhileTheCommandoIsCloaked()
        {
            Game.Reset();
            Game.Choose(Game.Billy);
            var renderers = Game.Find("BillyKid").GetComponentsInChildren<Renderer>();
            // Billy has exactly three renderers under BillyKid.
            Assert.Equal(3, renderers.Length);
            // A nonzero invisibilityCount hides all three after one frame, and zero shows them
            // again.
            Game.CharacterModel.invisibilityCount = 1;
            Game.Frames(1);
            Assert.All(renderers, r => Assert.False(r.enabled));
            Game.CharacterModel.invisibilityCount = 0;
            Game.Frames(1);
            Assert.All(renderers, r => Assert.True(r.enabled));
        }

        [Fact]
        public void DebugLogLogsTheCommandosRigOnce()
        {
            var log = Game.Logged(() =>
            {
                // Two full Reset-and-Choose rounds run in one capture, with DebugLog switched on
                // after each reset. The rig dump must still appear only once.
                for (int i = 0; i < 2; i++)
                {
                    Game.Reset();
                    Plugin.DebugLog.Value = true;
                    Game.Choose(Game.Billy);
                }
            });
            Assert.Single(Regex.Matches(log, @"Commando rig \(mdlCommandoDualies\)"));
            // Each bone is logged as its name followed by its parent in parentheses.
            Assert.Contains("upper_arm.l (parent chest)", log);
        }

        [Fact]
        public void AnUnrecognisedRigIsLoggedAndTheCommandoStays()
        {
            Game.Reset();
            var mesh = Game.CommandoMesh.sharedMesh;
            var calf = Game.Find("calf.l");
            // Renaming one bone is enough to make the rig unrecognised. The finally block restores
            // the name so later tests see the normal rig.
            calf.name = "knee.l";
            try
            {
                Assert.Contains("Commando rig not recognised", Game.Logged(() => Game.Choose(Game.Billy)));
                Assert.Same(mesh, Game.CommandoMesh.sharedMesh);
            }
            finally { calf.name = "calf.l"; }
        }

        [Fact]
        public void BillysDataIsReadAndAMissingOrBadFileLeavesTheCommando()
        {
            Game.Reset();
            var mesh = Game.CommandoMesh.sharedMesh;
            var assets = Plugin.AssetsDir;
            // A fresh empty temporary folder makes billy.txt missing.
            Plugin.AssetsDir = Directory.CreateTempSubdirectory("billy-assets").FullName;
            var file = Path.Combine(Plugin.AssetsDir, "billy.txt");
            try
            {
                Assert.Contains("billy.txt is missing", Game.Logged(BillyAssets.Load));
                Assert.Null(BillyAssets.Data);
                Game.Choose(Game.Billy);
                Assert.Same(mesh, Game.CommandoMesh.sharedMesh);

                File.WriteAllText(file, "b センター - 0 8 0\nb 下半身 腰 0 11 0\n");
                Assert.Contains("line 2: unknown bone 腰", Game.Logged(BillyAssets.Load));
                Assert.Null(BillyAssets.Data);

                // A parent may come after its child; a link keeps its rest length.
                File.WriteAllText(file, "b 下 上 0 1 0 # after\nb 上 - 0 2 0 下 -0.5\nv 0 0 0 0 0 下 0.25 上 0.75\nt a.png 0 0 0\nt b.png 0 0 0\n" +
                    "p 下 -1 0 0 0 0 0 1 0 0 1\np 上 0 3 4 0 0 0 1 0 0 1\nl 0 1\n");
                BillyAssets.Load();
                var d = BillyAssets.Data;
                // Bones[0].Parent is 1 because 上 is the second bone, even though it comes later in
                // the file.
                Assert.Equal((1, 0, -0.5f), (d.Bones[0].Parent, d.Bones[1].InheritFrom, d.Bones[1].InheritRatio));
                Assert.Equal(new[] { "a.png", "b.png" }, d.SubmeshTextures);
                Assert.Equal((0, 0.25f, 1, 0.75f), (d.Body.boneWeights[0].boneIndex0, d.Body.boneWeights[0].weight0, d.Body.boneWeights[0].boneIndex1, d.Body.boneWeights[0].weight1));
                // The bindpose of 上 takes its rest position (0, 2, 0) to the origin.
                Assert.Equal(Vector3.zero, d.Body.bindposes[1].MultiplyPoint3x4(new Vector3(0f, 2f, 0f)));
                // The link's length is the rest distance between its two particles, 5 here.
                Assert.Equal(5f, d.Links[0].length);
            }
            finally
            {
                // Restores the real folder and reloads, so other tests again get valid Data.
                Plugin.AssetsDir = assets;
                BillyAssets.Load();
            }
        }
    }
}
