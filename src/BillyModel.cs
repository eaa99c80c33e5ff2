using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace BillyCommando
{
    // Draws Billy in place of the Commando while Billy's skin is selected. The vanilla meshes
    // are swapped for blank ones, and Billy's own rig is posed from the Commando's bones every
    // frame: the mapped bones copy the Commando's rotation relative to its bind pose, the hips
    // are moved to the Commando's hips, the hands follow the guns, and the loose parts swing
    // in a small particle simulation.
    //
    // Runs late, so the Commando's bones already hold this frame's pose when we read them.
    [DefaultExecutionOrder(10000)]
    public sealed class BillyModel : MonoBehaviour
    {
        // Looked up once per process rather than on every frame of every model.
        static readonly PropertyInfo currentSkinIndex = typeof(ModelSkinController).GetProperty(
            "currentSkinIndex", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        // One blank mesh per distinct original.
        static readonly Dictionary<Mesh, Mesh> blanks = new Dictionary<Mesh, Mesh>();

        // The grip of Billy's gun mesh, in gun space, and how far along its axis the palm sits.
        static readonly Vector3 GripCentre = new Vector3(0f, 0.608f, -0.692f);
        static readonly Vector3 GripAxis = new Vector3(0.007f, 0.824f, 0.566f).normalized;
        /// <summary>
        /// The grip frame's up runs down the grip and its forward is gun-forward made square to it;
        /// handFrame is matched against this in Pose.
        /// </summary>
        static readonly Quaternion gripFrame = Quaternion.LookRotation(Vector3.ProjectOnPlane(Vector3.forward, GripAxis), -GripAxis);
        /// <summary>
        /// The palm target on the gun is GripCentre + GripAxis * 0.3, in gun space.
        /// </summary>
        const float GripAlong = 0.300f;
        // The palm of Billy's hand, in hand space.
        const float PalmDepth = 0.250f;
        const float PalmAlong = 0.550f;

        static readonly FieldInfo mainSkinnedMeshRenderer = typeof(CharacterModel).GetField(
            "mainSkinnedMeshRenderer", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        // When the Commando is invisible (cloaked), Billy is too.
        static readonly FieldInfo invisibilityCount = typeof(CharacterModel).GetField(
            "invisibilityCount", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        /// <summary>
        /// -1 means no request; WantBilly rejects any negative index.
        /// </summary>
        int requestedSkin = -1;   // fed by SkinRequested

        // One material per texture, shared by every model.
        static readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

        // Shared base material for Billy's paint, and the barrel heat mask for the guns.
        static Material baseMaterial;
        static Texture2D heatMask;
        static bool heatMaskTried;
        static readonly int EmColor = Shader.PropertyToID("_EmColor");

        CharacterModel model;
        ModelSkinController skins;
        ChildLocator locator;
        SkinnedMeshRenderer vanillaMain;

        GameObject root;
        Transform[] bones;
        Vector3[] restLocalPos;       // local bind translations, per bone
        Quaternion restRot = Quaternion.identity;
        float scale = 1f;
        SkinnedMeshRenderer body;
        GameObject[] guns = new GameObject[2];
        Material[] gunMaterials = new Material[2];    // per-gun emission, so each barrel heats on its own

        // Heat is per gun, because each barrel is: 0 = cool, 1 = as hot as the material gets.
        readonly float[] heat = new float[2];
        readonly float[] flash = new float[2];
        /// <summary>
        /// Starts well past 0.25 s so cooling applies at once.
        /// </summary>
        readonly float[] sinceShot = { 99f, 99f };

        bool active, broken;
        BillyData data;
        readonly List<(Renderer r, Mesh original)> hidden = new List<(Renderer, Mesh)>();
        readonly Dictionary<Transform, Vector3> muzzleRest = new Dictionary<Transform, Vector3>();
        readonly ItemDisplayHider itemHider = new ItemDisplayHider();
        float nextItemScan;

        readonly List<Map> maps = new List<Map>();
        sealed class Map { public int Bone; public Transform Src, SrcB; public Quaternion Bind, BindB, Fix = Quaternion.identity; }
        int centreBone;               // centre; moved so Billy's hips sit on the Commando's
        int[] hipBones = new int[2];  // the left / right hip bones whose mean is matched
        Transform[] vHip = new Transform[2], vHand = new Transform[2], vMuzzle = new Transform[2];
        Transform[] vGun = new Transform[2], vFinger = new Transform[2], vIndex = new Transform[2], vPinky = new Transform[2];
        int[] handBone = new int[2], indexBone = new int[2], pinkyBone = new int[2], middleBone = new int[2];
        readonly Quaternion[] handFrame = new Quaternion[2];
        readonly Vector3[] palmLocal = new Vector3[2];
        readonly float[] gunSign = { 1f, -1f };

        CharacterBody portraitBody;
        Texture portraitOriginal;

        // Swinging parts: one particle per physics bone, at the bone's tip.
        Vector3[] px;
        Vector3[] pprev;
        Vector3[] restLocal;
        float[] plen;
        Quaternion[] prot;
        int[][] groups;
        Vector3 lastRootPos;
        Quaternion lastRootRot;
        float accumulator;
        bool physicsReady;
        const float Step = 1f / 60f;

        static bool rigLogged;

        int Invisibility()
        {
            if (!model || invisibilityCount == null) return 0;
            // An unreadable count is treated as visible.
            try { return (int)invisibilityCount.GetValue(model); } catch { return 0; }
        }

        void Awake()
        {
            model = GetComponent<CharacterModel>();
            skins = GetComponent<ModelSkinController>();
            locator = GetComponent<ChildLocator>();
        }

        // The skin the player asked for, used when currentSkinIndex cannot be read.
        internal void SkinRequested(int index) => requestedSkin = index;

        internal bool ShowsBilly => active || WantBilly();

        int CurrentSkin()
        {
            if (currentSkinIndex != null && skins)
            {
                // A negative index counts as unknown and falls through to the request.
                try { var s = (int)currentSkinIndex.GetValue(skins); if (s >= 0) return s; }
                catch { }
            }
            return requestedSkin;
        }

        // Billy is shown whenever the current skin is his and he has not failed to build.
        bool WantBilly()
        {
            if (broken || !Plugin.Skin || !skins || skins.skins == null) return false;
            var index = CurrentSkin();
            return index >= 0 && index < skins.skins.Length && skins.skins[index] == Plugin.Skin;
        }

        // Swaps the body's portrait for Billy's, remembering the original so it can be put back.
        void SetPortrait(bool billy)
        {
            if (billy)
            {
                var b = model ? model.body : null;
                if (!b || !BillyUI.Portrait || !Plugin.Portrait.Value) return;
                // The original is recorded only on a new body, so Billy's own portrait is never
                // saved as it.
                if (b != portraitBody) { portraitBody = b; portraitOriginal = b.portraitIcon; }
                if (b.portraitIcon != BillyUI.Portrait) b.portraitIcon = BillyUI.Portrait;
            }
            else if (portraitBody)
            {
                // Put back only if Billy's portrait is still there, leaving any later change
                // alone.
                if (portraitBody.portraitIcon == BillyUI.Portrait) portraitBody.portraitIcon = portraitOriginal;
                portraitBody = null; portraitOriginal = null;
            }
        }

        void LateUpdate()
        {
            bool want = WantBilly() && BillyAssets.Data != null;
            if (want && !active) Activate();
            else if (!want && active) Deactivate();
            if (!active) return;

            try
            {
                KeepVanillaHidden();
                SetPortrait(true);
                if (Plugin.HideItems.Value)
                {
                    // Unscaled time keeps the scan going at 4 per second whatever the time scale;
                    // the hiding itself runs every frame.
                    if (Time.unscaledTime >= nextItemScan) { nextItemScan = Time.unscaledTime + 0.25f; itemHider.Scan(transform); }
                    itemHider.KeepHidden();
                }
                else itemHider.Restore();
                Pose(Time.deltaTime);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Billy disabled on " + name + ": " + e);
                broken = true;
                // broken stays set, so Billy is not shown again on this model.
                Deactivate();
            }
        }

        void OnDisable() { if (active) Deactivate(); }

        void OnDestroy()
        {
            if (root) Destroy(root);
            // Only the gun copies belong to this model; body materials are shared through the
            // static cache.
            foreach (var m in gunMaterials) if (m) Destroy(m);
        }

        void Activate()
        {
            try
            {
                // Built once per component; the rig is kept while hidden and reused.
                if (!root && !Build()) { broken = true; return; }
                root.SetActive(true); active = true;
                HideVanilla();
                // The particles then start from rest, not from where they were when Billy was
                // hidden.
                ResetPhysics();
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogError("Could not build Billy: " + e);
                broken = true;
                if (root) root.SetActive(false);
            }
        }

        void Deactivate()
        {
            active = false;
            for (int i = 0; i < 2; i++)
            {
                heat[i] = flash[i] = 0f;
                // A gun shown again does not keep its old glow.
                if (gunMaterials[i]) gunMaterials[i].SetColor(EmColor, Color.black);
            }
            if (root) root.SetActive(false);
            foreach (var (r, m) in hidden)
                if (r)
                {
                    // Renderers destroyed in the meantime are skipped.
                    if (r is SkinnedMeshRenderer smr) smr.sharedMesh = m;
                    else if (r.TryGetComponent<MeshFilter>(out var mf)) mf.sharedMesh = m;
                }
            hidden.Clear();
            itemHider.Restore();
            SetPortrait(false);

            // Put the muzzle markers back where the game put them.
            foreach (var kv in muzzleRest)
                if (kv.Key) kv.Key.localPosition = kv.Value;
        }

        static Mesh Blank(Mesh original)
        {
            if (!original) return null;
            // A destroyed blank is rebuilt.
            if (blanks.TryGetValue(original, out var m) && m) return m;
            // A single degenerate triangle: the renderer stays valid but draws nothing.
            m = new Mesh { name = original.name + "_hiddenByBilly", hideFlags = HideFlags.DontUnloadUnusedAsset };
            // All three vertices at the origin and all three indices zero.
            m.vertices = new Vector3[3];
            m.boneWeights = new BoneWeight[3];
            m.triangles = new int[3];
            // The same bind pose count keeps the renderer's bone array length matching the mesh.
            m.bindposes = original.bindposes;
            // Copied bounds keep culling as it was.
            m.bounds = original.bounds;
            blanks[original] = m;
            return m;
        }

        // Not SetActive(false): the vanilla renderers and their bones stay alive, only their
        // meshes are swapped for blank ones.
        void HideVanilla()
        {
            if (!model || model.baseRendererInfos == null) return;
            foreach (var info in model.baseRendererInfos)
            {
                var r = info.renderer;
                if (!r) continue;
                if (r is SkinnedMeshRenderer smr)
                {
                    // The suffix check stops a blank from being recorded as an original, which
                    // would later put a blank back as the real mesh.
                    if (smr.sharedMesh && !smr.sharedMesh.name.EndsWith("_hiddenByBilly"))
                    { hidden.Add((smr, smr.sharedMesh)); smr.sharedMesh = Blank(smr.sharedMesh); }
                }
                else if (r.TryGetComponent<MeshFilter>(out var mf))
                {
                    if (mf.sharedMesh && !mf.sharedMesh.name.EndsWith("_hiddenByBilly"))
                    { hidden.Add((r, mf.sharedMesh)); mf.sharedMesh = Blank(mf.sharedMesh); }
                }
            }
        }

        // Skins can put a real mesh back on a vanilla renderer after we have hidden it;
        // if one shows up, hide again.
        void KeepVanillaHidden()
        {
            // Only skinned renderers are checked here, though HideVanilla rescans all of them.
            foreach (var info in model.baseRendererInfos)
            {
                if (info.renderer is SkinnedMeshRenderer smr && smr.sharedMesh && !smr.sharedMesh.name.EndsWith("_hiddenByBilly"))
                {
                    HideVanilla();
                    return;
                }
            }
        }

        // A Commando bone, by ChildLocator name first and then by transform name.
        Transform Find(params string[] names)
        {
            if (locator)
                foreach (var n in names)
                {
                    var t = locator.FindChild(n);
                    if (t) return t;
                }
            // The fallback compares names without case, trying each name in turn.
            var all = GetComponentsInChildren<Transform>(true);
            foreach (var n in names)
            {
                var l = n.ToLowerInvariant();
                var t = all.FirstOrDefault(x => x.name.ToLowerInvariant() == l);
                if (t) return t;
            }
            return null;
        }

        // A bone's bind pose in model space, from the mesh's bind matrices. Bones that are not
        // part of the skinned mesh fall back to their current pose.
        bool VanillaBind(Transform t, out Quaternion rot, out Vector3 pos)
        {
            var inv = transform.worldToLocalMatrix;
            int i = vanillaMain ? System.Array.IndexOf(vanillaMain.bones, t) : -1;
            if (i >= 0 && vanillaMain.sharedMesh && i < vanillaMain.sharedMesh.bindposes.Length)
            {
                // The bind matrix maps from the renderer's space into the bone's bind space, so
                // its inverse, carried through the renderer's world matrix and back into this
                // model's space, gives the bone's bind pose in model space.
                var m = inv * vanillaMain.transform.localToWorldMatrix * vanillaMain.sharedMesh.bindposes[i].inverse;
                rot = m.rotation; pos = m.GetColumn(3);
                return true;
            }
            // Not a skinned bone: its current pose in model space is used.
            rot = Quaternion.Inverse(transform.rotation) * t.rotation;
            pos = inv.MultiplyPoint3x4(t.position);
            return false;
        }
        Vector3 BindPos(Transform t) { VanillaBind(t, out _, out var p); return p; }

        // Maps one of Billy's bones to a Commando bone (or the mean of two). When both
        // directions are given, the bone is also turned so Billy's bone points where the
        // Commando's does in the bind pose.
        void AddMap(string billy, Transform src, Transform srcB = null, Vector3? billyDir = null, Vector3? srcDir = null)
        {
            int b = data[billy];
            if (b < 0 || !src) return;
            var m = new Map { Bone = b, Src = src, SrcB = srcB };
            VanillaBind(src, out m.Bind, out _);
            if (srcB) VanillaBind(srcB, out m.BindB, out _);

            if (billyDir.HasValue && srcDir.HasValue && billyDir.Value.sqrMagnitude > 1e-8f && srcDir.Value.sqrMagnitude > 1e-8f)
                m.Fix = Quaternion.FromToRotation(restRot * billyDir.Value, srcDir.Value);
            maps.Add(m);
        }

        // ----- build ----------------------------------------------------------

        bool Build()
        {
            data = BillyAssets.Data;
            if (data == null) return false;

            vanillaMain = model ? mainSkinnedMeshRenderer?.GetValue(model) as SkinnedMeshRenderer : null;
            if (!vanillaMain)
                vanillaMain = GetComponentsInChildren<SkinnedMeshRenderer>(true)
                    .OrderByDescending(r => r.sharedMesh ? r.sharedMesh.vertexCount : 0).FirstOrDefault();
            if (!vanillaMain) { Plugin.Log.LogError("No Commando mesh found on " + name); return false; }

            Transform pelvis = Find("Pelvis", "pelvis"), stomach = Find("Stomach", "stomach"), chest = Find("Chest", "chest"), head = Find("Head", "head");
            Transform[] uArm = { Find("UpperArmL", "upper_arm.l"), Find("UpperArmR", "upper_arm.r") };
            Transform[] lArm = { Find("LowerArmL", "lower_arm.l", "forearm.l"), Find("LowerArmR", "lower_arm.r", "forearm.r") };
            vHand = new[] { Find("HandL", "hand.l"), Find("HandR", "hand.r") };
            vHip = new[] { Find("ThighL", "thigh.l"), Find("ThighR", "thigh.r") };
            Transform[] vShin = { Find("CalfL", "calf.l", "shin.l"), Find("CalfR", "calf.r", "shin.r") };
            Transform[] vFoot = { Find("FootL", "foot.l"), Find("FootR", "foot.r") };
            vMuzzle = new[] { Find("MuzzleLeft", "MuzzleL"), Find("MuzzleRight", "MuzzleR") };
            vGun = new[] { Find("GunL", "gun.l"), Find("GunR", "gun.r") };
            vFinger = new[] { Find("finger2.1.l"), Find("finger2.1.r") };
            vIndex = new[] { Find("finger1.1.l"), Find("finger1.1.r") };
            vPinky = new[] { Find("finger4.1.l"), Find("finger4.1.r") };

            if (Plugin.DebugLog.Value && !rigLogged) { rigLogged = true; LogRig(); }

            if (!pelvis || !chest || !head || vHip.Any(x => !x) || vShin.Any(x => !x) || vFoot.Any(x => !x) ||
                uArm.Any(x => !x) || lArm.Any(x => !x) || vHand.Any(x => !x))
            { Plugin.Log.LogError("Commando rig not recognised, Billy cannot be shown. Send the BepInEx log to the mod author."); return false; }

            Vector3 P(string bone) => data.Bones[data[bone]].Pos;

            // Without a stomach bone, the chest's parent is used unless it is the pelvis, then the
            // chest itself.
            if (!stomach) stomach = chest.parent && chest.parent != pelvis ? chest.parent : chest;

            // Billy's facing comes from the Commando's bind pose: the hips give left-right,
            // pelvis to head gives up.
            Vector3 left = BindPos(vHip[1]) - BindPos(vHip[0]);
            Vector3 up = BindPos(head) - BindPos(pelvis);
            Vector3 forward = Vector3.Cross(left, up);
            up = Vector3.Cross(forward, left);
            restRot = Quaternion.LookRotation(forward.normalized, up.normalized);

            float vanillaHeight = (BindPos(vShin[0]) - BindPos(vHip[0])).magnitude + (BindPos(vFoot[0]) - BindPos(vShin[0])).magnitude;
            float billyHeight = (P("左ひざ") - P("左足")).magnitude + (P("左足首") - P("左ひざ")).magnitude;
            // With a 0.9 Commando leg, a 9 Billy leg and a size multiplier of 1.2, scale is 0.9 /
            // 9 * 1.2 = 0.12; the floors keep a zero leg or zero multiplier from dividing by zero
            // or shrinking Billy to nothing.
            scale = vanillaHeight / Mathf.Max(billyHeight, 0.0001f) * Mathf.Max(0.05f, Plugin.SizeMultiplier.Value);

            // Billy's root, with his bones as child transforms under it.
            root = new GameObject("BillyKid");
            root.layer = vanillaMain.gameObject.layer;
            root.transform.SetParent(transform, false);
            root.transform.localRotation = restRot;
            // Uniform scale; StepPhysics reads lossyScale.x as Billy's scale.
            root.transform.localScale = Vector3.one * scale;

            int nBones = data.Bones.Length;
            bones = new Transform[nBones]; restLocalPos = new Vector3[nBones];

            // Two passes, because a bone's parent may come later in the array than the bone
            // itself.
            for (int i = 0; i < nBones; i++)
            {
                var t = new GameObject(data.Bones[i].Name).transform;
                t.gameObject.layer = root.layer; bones[i] = t;
            }
            for (int i = 0; i < nBones; i++)
            {
                int p = data.Bones[i].Parent;
                bones[i].SetParent(p >= 0 ? bones[p] : root.transform, false);
                // Rest positions are in model space with no rest rotations, so a bone's local
                // offset is just its position minus its parent's.
                restLocalPos[i] = p >= 0 ? data.Bones[i].Pos - data.Bones[p].Pos : data.Bones[i].Pos;
                bones[i].localPosition = restLocalPos[i];
            }

            centreBone = data["センター"];
            hipBones = new[] { data["左足"], data["右足"] };

            var bodyGo = new GameObject("BillyMesh");
            bodyGo.layer = root.layer;
            bodyGo.transform.SetParent(root.transform, false);
            body = bodyGo.AddComponent<SkinnedMeshRenderer>();
            body.sharedMesh = data.Body;
            body.bones = bones;
            body.rootBone = bones[centreBone];
            // Fixed, generous bounds in the mesh's own space: bones move it every frame and
            // offscreen updates are off.
            body.localBounds = new Bounds(new Vector3(0f, -2f, 0f), new Vector3(40f, 40f, 40f));
            body.updateWhenOffscreen = false;
            body.quality = SkinQuality.Bone4;
            body.shadowCastingMode = ShadowCastingMode.On;
            body.sharedMaterials = data.SubmeshTextures.Select(MakeMaterial).ToArray();

            // A neck only when the head's parent is not the chest.
            Transform neck = head.parent && head.parent != chest ? head.parent : null;

            AddMap("下半身", pelvis);
            AddMap("上半身", stomach);
            // Shares the turn between stomach and chest; Pose blends the two halfway.
            AddMap("上半身1", stomach, chest);
            AddMap("上半身2", chest);
            if (neck) AddMap("首", neck); else AddMap("首", chest, head);
            AddMap("頭", head);
            for (int s = 0; s < 2; s++)
            {
                string o = s == 0 ? "左" : "右";
                // A shoulder only when the upper arm's parent is not the chest.
                var sh = uArm[s].parent && uArm[s].parent != chest ? uArm[s].parent : null;
                if (sh) AddMap(o + "肩", sh,
                    billyDir: P(o + "腕") - P(o + "肩"), srcDir: BindPos(uArm[s]) - BindPos(sh));
                Vector3 ub = BindPos(uArm[s]), lb = BindPos(lArm[s]), hb = BindPos(vHand[s]);
                AddMap(o + "腕", uArm[s],
                    billyDir: P(o + "ひじ") - P(o + "腕"), srcDir: lb - ub);
                AddMap(o + "ひじ", lArm[s],
                    billyDir: P(o + "手首") - P(o + "ひじ"), srcDir: hb - lb);
                // Uses the forearm direction; when guns are shown, Pose replaces this rotation
                // with the gun's.
                AddMap(o + "手首", vHand[s],
                    billyDir: P(o + "手首") - P(o + "ひじ"), srcDir: hb - lb);

                Vector3 tb = BindPos(vHip[s]), sb = BindPos(vShin[s]), fb = BindPos(vFoot[s]);
                AddMap(o + "足", vHip[s],
                    billyDir: P(o + "ひざ") - P(o + "足"), srcDir: sb - tb);
                AddMap(o + "ひざ", vShin[s],
                    billyDir: P(o + "足首") - P(o + "ひざ"), srcDir: fb - sb);

                // The toe direction is only used when the foot's first child is a skinned bone and
                // so has a bind pose.
                var toes = vFoot[s].childCount > 0 ? vFoot[s].GetChild(0) : null;
                if (toes && System.Array.IndexOf(vanillaMain.bones, toes) >= 0)
                    AddMap(o + "足首", vFoot[s],
                        billyDir: P(o + "つま先") - P(o + "足首"), srcDir: BindPos(toes) - fb);
                else AddMap(o + "足首", vFoot[s]);

                handBone[s] = data[o + "手首"]; indexBone[s] = data[o + "人指１"];
                pinkyBone[s] = data[o + "小指１"]; middleBone[s] = data[o + "中指１"];

                Vector3 wrist = P(o + "手首"), mb = P(o + "中指１") - wrist, pb = P(o + "小指１") - P(o + "人指１");
                // Forward runs from the wrist to the middle knuckle, up from the index knuckle
                // towards the little knuckle.
                handFrame[s] = Quaternion.LookRotation(mb, pb);
                // The knuckle line cannot tell the hand's two faces apart: the palm is on
                // whichever side the thumb is.
                Vector3 n = Vector3.Cross(mb, pb).normalized;
                // The thumb tip is on the palm side.
                int th = data[o + "親指先"];
                if (th >= 0 && Vector3.Dot(data.Bones[th].Pos - wrist, n) < 0f) n = -n;
                // mb is not normalised, so PalmAlong is a fraction of the wrist-to-middle-knuckle
                // length, while n is unit length and PalmDepth is in Billy's units: with mb 0.8
                // long, the palm sits 0.44 along and 0.25 out.
                palmLocal[s] = mb * PalmAlong + n * PalmDepth;
            }
            // Maps are applied in bone-index order, so where a parent's index is lower than its
            // child's, the parent's world rotation is set first and does not disturb the child
            // afterwards.
            maps.Sort((a, b) => a.Bone.CompareTo(b.Bone));

            // Each gun is a child of root of its own.
            for (int s = 0; s < 2; s++)
            {
                var g = new GameObject(s == 0 ? "BillyGunL" : "BillyGunR");
                g.layer = root.layer;
                g.transform.SetParent(root.transform, false);
                g.AddComponent<MeshFilter>().sharedMesh = data.Guns[s].Mesh;
                var r = g.AddComponent<MeshRenderer>();
                // Each gun gets its own emission, which OnDestroy frees.
                gunMaterials[s] = GunMaterial();   // a private copy, so the barrel can heat alone
                r.sharedMaterial = gunMaterials[s];
                r.shadowCastingMode = ShadowCastingMode.On;
                guns[s] = g;

                // Remember where the game put the muzzle markers, so they can be restored, and
                // take the gun's forward sign from the muzzle's side of the gun bone.
                if (vMuzzle[s] && !muzzleRest.ContainsKey(vMuzzle[s])) muzzleRest[vMuzzle[s]] = vMuzzle[s].localPosition;
                // Defaults are +1 left and -1 right; a muzzle parented to the gun bone gives the
                // sign of its x offset instead.
                if (vGun[s] && vMuzzle[s] && vMuzzle[s].parent == vGun[s] && Mathf.Abs(muzzleRest[vMuzzle[s]].x) > 1e-4f)
                    gunSign[s] = Mathf.Sign(muzzleRest[vMuzzle[s]].x);
            }

            BuildPhysics();
            Plugin.Log.LogInfo($"Billy built on {name}: scale {scale:0.000}, {maps.Count} mapped bones, facing {restRot.eulerAngles}");
            return true;
        }

        // The stock Commando body shader, taken from his own material when it can be found.
        Material BaseMaterial()
        {
            if (baseMaterial) return baseMaterial;
            Material src = null;
            if (model && model.baseRendererInfos != null)
                src = model.baseRendererInfos.Select(x => x.defaultMaterial)
                    .FirstOrDefault(x => x && x.shader && x.shader.name.Contains("HGStandard"));
            if (!src && vanillaMain)
                src = vanillaMain.sharedMaterials.FirstOrDefault(x => x && x.shader && x.shader.name.Contains("HGStandard"));
            if (!src) src = Plugin.LoadAsset<Material>("RoR2/Base/Commando/matCommandoDualies.mat");

            // A copy, so the game's material is left as it was.
            if (src) baseMaterial = new Material(src);
            else
            {
                var shader = Plugin.LoadAsset<Shader>("RoR2/Base/Shaders/HGStandard.shader");
                if (!shader) shader = Shader.Find("Standard");
                baseMaterial = new Material(shader);
                Plugin.Log.LogWarning("No Commando material found, using shader " + (shader ? shader.name : "null"));
            }
            baseMaterial.name = "matBillyBase";
            baseMaterial.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return baseMaterial;
        }

        // One material per paint texture, with the stock normal map, emission and other
        // extra textures removed.
        Material MakeMaterial(string texture)
        {
            // Shared by texture name across every model.
            if (materials.TryGetValue(texture, out var m) && m) return m;

            m = new Material(BaseMaterial()) { name = "matBilly_" + texture, hideFlags = HideFlags.DontUnloadUnusedAsset };
            m.mainTexture = BillyAssets.Texture(texture);
            if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
            foreach (var p in new[] { "_NormalTex", "_EmTex", "_FlowHeightmap", "_FresnelRamp" })
                if (m.HasProperty(p)) m.SetTexture(p, null);
            if (m.HasProperty("_EmColor")) m.SetColor("_EmColor", Color.black);
            if (m.HasProperty("_EmPower")) m.SetFloat("_EmPower", 0f);
            if (m.HasProperty("_NormalStrength")) m.SetFloat("_NormalStrength", 0f);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.35f);
            if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", 0.2f);

            materials[texture] = m;
            return m;
        }

        // The gun mesh in its own paint, plus its barrel-heat layer.
        Material GunMaterial()
        {
            var m = new Material(MakeMaterial("billy_gun.png")) { name = "matBillyGun", hideFlags = HideFlags.DontUnloadUnusedAsset };
            // The heat mask is an optional file next to the other assets, looked for once.
            if (!heatMaskTried)
            {
                // Tried once per process, even when the file is missing.
                heatMaskTried = true;
                if (File.Exists(Path.Combine(Plugin.AssetsDir, "billy_gun_heat.png")))
                    heatMask = BillyAssets.Texture("billy_gun_heat.png");
                else Plugin.Log.LogWarning("billy_gun_heat.png missing: no barrel heat");
            }
            if (heatMask && m.HasProperty("_EmTex"))
            {
                m.SetTexture("_EmTex", heatMask);
                // The emission colour carries the heat; the power only switches it on.
                if (m.HasProperty("_EmPower")) m.SetFloat("_EmPower", 1f);
            }
            if (m.HasProperty("_EmColor")) m.SetColor("_EmColor", Color.black);
            return m;
        }

        // side: 0 = left, 1 = right, -1 = both (for callers with no emitter of their own)
        internal void Shot(int side, float amount)
        {
            if (!active) return;
            for (int s = 0; s < 2; s++)
                if (side < 0 || side == s) { heat[s] = Mathf.Min(1f, heat[s] + amount); flash[s] = 1f; sinceShot[s] = 0f; }
        }

        // Heat cools on its own once the shooting stops.
        void UpdateHeat(float dt)
        {
            // With overheat off (or the mask missing) the barrels never leave cool, whatever the
            // shot hooks have stored.
            bool on = Plugin.Overheat.Value && heatMask;
            for (int s = 0; s < 2; s++)
            {
                // Cleared every frame while off.
                if (!on) { heat[s] = flash[s] = 0f; }
                sinceShot[s] += dt;
                if (sinceShot[s] > 0.25f)
                    heat[s] = Mathf.Max(0f, heat[s] - dt * (0.22f + heat[s] * 0.5f));
                // The flash fades out linearly over 0.12 s.
                flash[s] = Mathf.Max(0f, flash[s] - dt / 0.12f);

                var gm = gunMaterials[s];
                if (gm && gm.HasProperty(EmColor))
                {
                    // The flash adds at most 0.2 * max(heat, 0.3): 0.06 on a cold barrel, 0.16 at
                    // heat 0.8.
                    var c = HeatRamp(Mathf.Clamp01(heat[s] + flash[s] * 0.20f * Mathf.Max(heat[s], 0.3f)))
                        * (1.4f * Mathf.Max(0f, Plugin.OverheatBrightness.Value));
                    // Full alpha; the brightness rides on the colour.
                    c.a = 1f;
                    gm.SetColor(EmColor, c);
                }
            }
        }

        // black, maroon, red then amber
        static Color HeatRamp(float h)
        {
            if (h <= 0f) return Color.black;
            if (h < 0.3f) return Color.Lerp(Color.black, new Color(0.55f, 0.05f, 0f), h / 0.3f);
            if (h < 0.65f) return Color.Lerp(new Color(0.55f, 0.05f, 0f), new Color(1.2f, 0.25f, 0.03f), (h - 0.3f) / 0.35f);
            // Colours above 1 at the hot end; h is clamped by the caller, so it never goes past
            // amber.
            return Color.Lerp(new Color(1.2f, 0.25f, 0.03f), new Color(1.6f, 0.55f, 0.12f), (h - 0.65f) / 0.35f);
        }


        // ----- detailed rig logging --------------------------------------------

        void LogRig()
        {
            var sb = new StringBuilder("Commando rig (" + name + ")\nChildLocator:");
            if (locator)
                for (int i = 0; i < locator.Count; i++)
                {
                    var t = locator.FindChild(i);
                    sb.Append(' ').Append(locator.FindChildName(i)).Append('=').Append(t ? t.name : "null");
                }
            sb.Append("\nBones:");
            if (vanillaMain)
                foreach (var t in vanillaMain.bones)
                {
                    if (!t) continue;
                    VanillaBind(t, out var r, out var p);
                    sb.Append($"\n  {t.name} (parent {(t.parent ? t.parent.name : "-")}) pos {p.x:0.000},{p.y:0.000},{p.z:0.000} rot {r.eulerAngles}");
                }
            Plugin.Log.LogInfo(sb.ToString());
        }

        // ----- posing ---------------------------------------------------------

        void Pose(float dt)
        {
            int n = bones.Length;
            // Rest pose first, so unmapped bones keep the data's rest rather than whatever the
            // previous pose left behind.
            for (int i = 0; i < n; i++)
            {
                bones[i].localPosition = restLocalPos[i];
                bones[i].localRotation = Quaternion.identity;
            }

            var rootW = transform.rotation;
            var inv = Quaternion.Inverse(rootW);
            foreach (var m in maps)
            {
                // The source bone's model-space rotation relative to its own bind pose; applied on
                // top of Fix and restRot it turns Billy's identity rest into the matching pose,
                // since his bones have no rest rotation of their own.
                var q = inv * m.Src.rotation * Quaternion.Inverse(m.Bind);
                if (m.SrcB) q = Quaternion.Slerp(q, inv * m.SrcB.rotation * Quaternion.Inverse(m.BindB), 0.5f);
                bones[m.Bone].rotation = rootW * (q * m.Fix * restRot);
            }
            // Runs after the maps so it copies their rotations; a negative ratio follows the
            // inverse, so 0.5 gives half the source's turn and -0.5 half of it backwards.
            for (int i = 0; i < n; i++)
            {
                var b = data.Bones[i];
                if (b.InheritFrom >= 0 && b.InheritFrom < n)
                {
                    var src = bones[b.InheritFrom].localRotation;
                    bones[i].localRotation = b.InheritRatio >= 0f
                        ? Quaternion.SlerpUnclamped(Quaternion.identity, src, b.InheritRatio)
                        : Quaternion.SlerpUnclamped(Quaternion.identity, Quaternion.Inverse(src), -b.InheritRatio);
                }
            }

            // Move the centre bone so the mean of Billy's hips lands on the mean of the
            // Commando's hips.
            var animHips = (vHip[0].position + vHip[1].position) * 0.5f;
            var billyHips = (bones[hipBones[0]].position + bones[hipBones[1]].position) * 0.5f;
            bones[centreBone].position += animHips - billyHips;

            if (Plugin.Guns.Value)
            {
                // The hands turn with the guns, and the fingers curl round the grip.
                for (int s = 0; s < 2; s++)
                    if (GunRotation(s, out var want))
                        bones[handBone[s]].rotation = want * gripFrame * Quaternion.Inverse(handFrame[s]);

                // Fixed finger poses replace the mapped ones while guns are shown.
                foreach (var kv in data.FingerCurl)
                    bones[kv.Key].localRotation = kv.Value;
            }

            if (Plugin.Physics.Value) StepPhysics(dt);

            for (int s = 0; s < 2; s++) PlaceGun(s);
            UpdateHeat(dt);

            // Billy shows only while the Commando's main mesh would and the model is not cloaked.
            bool vanillaVisible = vanillaMain && vanillaMain.enabled && vanillaMain.gameObject.activeInHierarchy && Invisibility() <= 0;
            body.enabled = vanillaVisible;
            for (int s = 0; s < 2; s++)
                guns[s].GetComponent<MeshRenderer>().enabled = vanillaVisible && Plugin.Guns.Value;
        }

        // The vanilla gun's orientation: its right axis, signed towards the fingers, is the
        // barrel, and its up axis is turned towards the index finger.
        // False if there is no gun bone or no usable axis.
        bool GunRotation(int s, out Quaternion rot)
        {
            rot = Quaternion.identity;
            var gun = vGun[s];
            if (!gun) return false;
            Vector3 right = gun.TransformDirection(Vector3.right), up = gun.TransformDirection(Vector3.up);
            float sign = gunSign[s];
            if (vFinger[s] && vHand[s])
            {
                // The barrel points to whichever side the middle finger is on; gunSign is used
                // when that cannot be told.
                float t = Vector3.Dot(right, vFinger[s].position - vHand[s].position);
                if (Mathf.Abs(t) > 1e-6f) sign = Mathf.Sign(t);
            }
            // Up is turned towards the index finger.
            if (vIndex[s] && vPinky[s] && Vector3.Dot(up, vIndex[s].position - vPinky[s].position) < 0f) up = -up;
            var aim = right * sign;
            if (aim.sqrMagnitude < 1e-10f || up.sqrMagnitude < 1e-10f) return false;
            rot = Quaternion.LookRotation(aim, up);
            return true;
        }

        // Turns the gun like the vanilla gun and moves it so its grip sits in Billy's palm.
        // Without a vanilla gun, it is placed at the palm and aimed from the hand towards the
        // Commando's muzzle (or along Billy's middle finger).
        void PlaceGun(int s)
        {
            var gun = guns[s];
            if (!Plugin.Guns.Value)
            {
                // Restore the markers so nothing is left reading Billy's moved positions.
                if (vMuzzle[s] && muzzleRest.TryGetValue(vMuzzle[s], out var rest)) vMuzzle[s].localPosition = rest;
                return;
            }

            var bone = bones[handBone[s]];
            var bindPos = data.Bones[handBone[s]].Pos;
            if (GunRotation(s, out var want))
            {
                gun.transform.rotation = want;
                // The rotation is set first, so the grip point is measured with this frame's
                // rotation before being moved onto the palm.
                gun.transform.position += bone.TransformPoint(palmLocal[s]) - gun.transform.TransformPoint(GripCentre + GripAxis * GripAlong);
            }
            else
            {
                Vector3 grip = bone.TransformPoint(data.Palm[s] - bindPos);
                Vector3 dir = bone.TransformDirection(data.Bones[middleBone[s]].Pos - bindPos);
                if (vMuzzle[s] && vHand[s] && muzzleRest.TryGetValue(vMuzzle[s], out var muzzleLocal))
                {
                    // Reads the muzzle's remembered rest position, not its current one, which this
                    // method moves further down.
                    var toMuzzle = (vMuzzle[s].parent ? vMuzzle[s].parent.TransformPoint(muzzleLocal) : vMuzzle[s].position) - vHand[s].position;
                    if (toMuzzle.sqrMagnitude > 1e-8f) dir = toMuzzle;
                }

                // The gun's up follows the line from the little knuckle to the index knuckle,
                // kept square to the barrel.
                Vector3 across = bone.TransformDirection(
                    data.Bones[indexBone[s]].Pos - data.Bones[pinkyBone[s]].Pos);
                across = Vector3.ProjectOnPlane(across, dir.normalized);
                // The body's up is the last resort when the knuckle line lies along the barrel.
                if (across.sqrMagnitude < 1e-8f) across = transform.up;

                gun.transform.SetPositionAndRotation(grip, Quaternion.LookRotation(dir.normalized, across.normalized));
            }
            if (Plugin.MoveMuzzles.Value && vMuzzle[s])
                vMuzzle[s].position = gun.transform.TransformPoint(data.Guns[s].Muzzle);
        }

        // ----- body physics ---------------------------------------------------

        // Each physics bone has a particle at its tip. Particles are simulated per group, at a
        // fixed step, and each bone is then turned to point at its particle.
        void BuildPhysics()
        {
            int n = data.Particles.Length;
            px = new Vector3[n];
            pprev = new Vector3[n];
            restLocal = new Vector3[n];
            plen = new float[n];
            prot = new Quaternion[n];
            for (int i = 0; i < n; i++)
            {
                var p = data.Particles[i];
                restLocal[i] = p.Tip - data.Bones[p.Bone].Pos;
                plen[i] = restLocal[i].magnitude;
                // A zero-length particle points straight down.
                restLocal[i] = plen[i] > 1e-6f ? restLocal[i] / plen[i] : Vector3.down;
            }
            // Groups are solved in ascending Group order.
            groups = data.Particles.Select((p, i) => (p.Group, i))
                .GroupBy(x => x.Item1)
                .OrderBy(g => g.Key)
                .Select(g => g.Select(x => x.Item2).ToArray())
                .ToArray();
        }

        void ResetPhysics()
        {
            physicsReady = false;
            accumulator = 0f;
        }

        // Where particle i hangs from: its bone, or its parent particle.
        Vector3 Head(int i)
        {
            var p = data.Particles[i];
            if (p.Parent < 0) return bones[p.Bone].position;
            return px[p.Parent];
        }

        Quaternion BaseRot(int i)
        {
            var p = data.Particles[i];
            if (p.Parent < 0) return bones[p.Bone].rotation;
            return prot[p.Parent];
        }

        void StepPhysics(float dt)
        {
            float s = root.transform.lossyScale.x;
            Vector3 rootPos = transform.position;
            Quaternion rootRot = transform.rotation;

            // On the first frame or after a teleport, the particles start at rest.
            bool reset = !physicsReady || (rootPos - lastRootPos).sqrMagnitude > 25f;

            // Carry the particles along with the body, by as much as inertia does not keep them back.
            float follow = 1f - Mathf.Clamp01(Plugin.Inertia.Value);
            if (!reset && follow > 0f)
            {
                var delta = rootRot * Quaternion.Inverse(lastRootRot);
                for (int i = 0; i < px.Length; i++)
                {
                    // Moves each particle rigidly with the body's move and turn since last frame,
                    // blended by follow.
                    px[i] += (rootPos + delta * (px[i] - lastRootPos) - px[i]) * follow;
                    pprev[i] += (rootPos + delta * (pprev[i] - lastRootPos) - pprev[i]) * follow;
                }
            }
            lastRootPos = rootPos;
            lastRootRot = rootRot;

            int steps = 0;
            if (reset) accumulator = 0f;
            else
            {
                // At most 4 steps (1/15 s) per frame, with any time past that dropped; a 30 fps
                // frame of 0.033 s runs 2 steps.
                accumulator = Mathf.Min(accumulator + dt, Step * 4f);
                while (accumulator >= Step && steps < 4) { accumulator -= Step; steps++; }
            }

            var gravity = new Vector3(0f, -9.81f, 0f);
            foreach (var group in groups)
            {
                if (reset)
                    foreach (int i in group)
                    {
                        var r = BaseRot(i);
                        // On reset each particle starts at its rest tip, with no velocity.
                        px[i] = pprev[i] = Head(i) + r * restLocal[i] * (plen[i] * s);
                        prot[i] = r;
                    }

                for (int k = 0; k < steps; k++)
                {
                    foreach (int i in group)
                    {
                        var p = data.Particles[i];
                        // Verlet step: velocity is the last move, damped by Drag.
                        var velocity = (px[i] - pprev[i]) * (1f - p.Drag);
                        pprev[i] = px[i];
                        px[i] += velocity + gravity * (p.Grav * Step * Step);
                    }
                    Solve(group, s, true);
                    // Links are relaxed twice per step.
                    for (int j = 0; j < 2; j++) SolveLinks(group, s);
                }
                // A final pass without pull keeps lengths, limits and collisions even on frames
                // with no steps.
                Solve(group, s, false);

                foreach (int i in group)
                {
                    var bone = bones[data.Particles[i].Bone];
                    var from = bone.rotation * restLocal[i];
                    var to = px[i] - bone.position;
                    if (to.sqrMagnitude > 1e-10f)
                        bone.rotation = Quaternion.FromToRotation(from, to) * bone.rotation;
                }
            }
            physicsReady = true;
        }

        // Pulls each particle towards its rest direction (when pull is set), pushes it out of
        // the colliders, limits its angle and keeps its length.
        void Solve(int[] group, float s, bool pull)
        {
            foreach (int i in group)
            {
                var p = data.Particles[i];
                var head = Head(i);
                var baseRot = BaseRot(i);
                var rest = baseRot * restLocal[i];
                float length = plen[i] * s;
                // Stiff is the fraction of the way back to rest taken per pass.
                if (pull) px[i] += (head + rest * length - px[i]) * p.Stiff;
                Collide(ref px[i], p.Radius * s, s);
                var dir = px[i] - head;
                if (dir.sqrMagnitude < 1e-12f) dir = rest;
                // Limit is in radians, as RotateTowards takes its maximum turn in radians.
                if (Vector3.Angle(rest, dir) * Mathf.Deg2Rad > p.Limit)
                    dir = Vector3.RotateTowards(rest, dir, p.Limit, 0f);
                px[i] = head + dir.normalized * length;
                prot[i] = Quaternion.FromToRotation(rest, dir) * baseRot;
            }
        }

        // Keeps linked particles of this group at their rest distance.
        void SolveLinks(int[] group, float s)
        {
            foreach (var (a, b, length) in data.Links)
            {
                // Only links whose ends both lie in the group being solved.
                if (data.Particles[a].Group != data.Particles[b].Group || data.Particles[a].Group != data.Particles[group[0]].Group)
                    continue;
                var d = px[b] - px[a];
                float dist = d.magnitude;
                float want = length * s;
                if (dist < 1e-6f) continue;
                // Each end takes half the error: at distance 1.2 with 1.0 wanted, each moves 0.1
                // towards the other.
                var correction = d * (0.5f * (dist - want) / dist);
                px[a] += correction;
                px[b] -= correction;
            }
        }

        // Pushes a point out of every capsule collider on Billy's body.
        void Collide(ref Vector3 x, float radius, float s)
        {
            foreach (var c in data.Colliders)
            {
                var bone = bones[c.Bone];
                var a = bone.TransformPoint(c.A);
                var ab = bone.TransformPoint(c.B) - a;
                float t = ab.sqrMagnitude > 1e-10f ? Mathf.Clamp01(Vector3.Dot(x - a, ab) / ab.sqrMagnitude) : 0f;
                var closest = a + ab * t;
                var d = x - closest;
                float min = c.Radius * s + radius;
                float dist = d.magnitude;
                // A point exactly on the axis has no direction to be pushed in and is left.
                if (dist < min && dist > 1e-6f) x = closest + d * (min / dist);
            }
        }
    }
}
