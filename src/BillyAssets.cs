/*
 * Turns billy.txt into one BillyData and loads Billy's PNG textures on request. Load clears Data
 * and sets it only when Parse returns, so any failure is logged and leaves Data null. Parse
 * numbers bones by their order among the b records, then reads each record by its first field; gv
 * and gt fill whichever gun side the last g record chose. Meshes and link lengths are built only
 * after every record is read, because they need all vertices and tips.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BillyCommando
{
    // Reads Billy from the assets folder beside the plugin: billy.txt, one record a line (the
    // format is described at its top), and his PNG textures.
    internal static class BillyAssets
    {
        // Null when billy.txt is missing or bad, and the Commando then stays as he is.
        internal static BillyData Data;

        internal static void Load()
        {
            Data = null;
            var path = Path.Combine(Plugin.AssetsDir, "billy.txt");
            if (!File.Exists(path)) { Plugin.Log.LogError(path + " is missing; the Commando stays as he is"); return; }
            // Any exception, from the file or the format, ends here; Data is assigned only when
            // Parse returns, so a half-read file is never kept.
            try { Data = Parse(File.ReadAllLines(path)); }
            catch (Exception e) { Plugin.Log.LogError("Could not read " + path + ": " + e.Message + "; the Commando stays as he is"); }
        }

        internal static Texture2D Texture(string fileName)
        {
            // The 2×2 size is only a start, as LoadImage resizes the texture to the image. A
            // missing file throws out of ReadAllBytes to the caller, but a file that is not an
            // image is only logged and its texture is still returned.
            var tex = new Texture2D(2, 2) { name = fileName, hideFlags = HideFlags.DontUnloadUnusedAsset };
            if (!tex.LoadImage(File.ReadAllBytes(Path.Combine(Plugin.AssetsDir, fileName))))
                Plugin.Log.LogWarning(fileName + " is not a PNG");
            return tex;
        }

        static BillyData Parse(string[] lines)
        {
            var d = new BillyData();
            // Each line keeps its 1-based number for errors, drops everything from the first # and
            // splits on whitespace, and lines left empty are dropped. So "v 0 1 0 0.5 0.5 hip 1 #
            // heel" becomes eight fields, v through 1.
            var records = lines.Select((text, i) => (line: i + 1, f: text.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries)))
                .Where(r => r.f.Length > 0).ToList();
            // Bones first, as any record may name a bone that comes later in the file.
            var boneRecords = records.Where(r => r.f[0] == "b").ToList();
            // A bone's index is its place among the b records, so B can resolve bones defined
            // further down the file.
            for (int i = 0; i < boneRecords.Count; i++) d.BoneIndex[boneRecords[i].f[1]] = i;
            d.Bones = new BillyData.Bone[boneRecords.Count];

            var vertices = new List<Vector3>();
            var uvs = new List<Vector2>();
            var weights = new List<BoneWeight>();
            var textures = new List<string>();
            var submeshes = new List<int[]>();
            var gunVertices = new[] { new List<Vector3>(), new List<Vector3>() };
            var gunUvs = new[] { new List<Vector2>(), new List<Vector2>() };
            var gunTriangles = new[] { new List<int>(), new List<int>() };
            var particles = new List<BillyData.Particle>();
            var links = new List<(int, int)>();
            var colliders = new List<BillyData.Capsule>();
            // No side is chosen until a g record; a gv or gt before one indexes -1, which the
            // catch below reports as a format error on that line.
            int gun = -1;

            foreach (var (line, f) in records)
            {
                float F(int i) => float.Parse(f[i], CultureInfo.InvariantCulture);
                int I(int i) => int.Parse(f[i], CultureInfo.InvariantCulture);
                Vector3 V(int i) => new Vector3(F(i), F(i + 1), F(i + 2));
                // "-" stands for no bone, as -1; an unknown name throws.
                int B(int i) => f[i] == "-" ? -1 : d.BoneIndex.TryGetValue(f[i], out var b) ? b : throw new FormatException("unknown bone " + f[i]);
                int Side(int i) => I(i) == 0 || I(i) == 1 ? I(i) : throw new FormatException("side must be 0 or 1");
                try
                {
                    switch (f[0])
                    {
                        case "b":
                            // The slot comes from the name's own index, so Bones keeps file order.
                            // Fields 3 to 5 are the rest position, field 6 is an optional
                            // InheritFrom bone and field 7 its ratio; without them they are -1 and
                            // 0.
                            d.Bones[B(1)] = new BillyData.Bone
                            {
                                Name = f[1], Parent = B(2), Pos = V(3),
                                InheritFrom = f.Length > 6 ? B(6) : -1, InheritRatio = f.Length > 7 ? F(7) : 0f,
                            };
                            break;
                        case "v":
                            vertices.Add(V(1));
                            uvs.Add(new Vector2(F(4), F(5)));
                            // Bone–weight pairs follow x y z u v: eight fields give n = 1 and
                            // fourteen give 4, and an odd spare field is dropped by the division.
                            // Unused slots get bone 0 with weight 0, and weights are kept as
                            // written, not rescaled.
                            int n = (f.Length - 6) / 2;
                            if (n < 1 || n > 4) throw new FormatException("a vertex takes one to four bone weights");
                            weights.Add(new BoneWeight
                            {
                                boneIndex0 = B(6), weight0 = F(7),
                                boneIndex1 = n > 1 ? B(8) : 0, weight1 = n > 1 ? F(9) : 0f,
                                boneIndex2 = n > 2 ? B(10) : 0, weight2 = n > 2 ? F(11) : 0f,
                                boneIndex3 = n > 3 ? B(12) : 0, weight3 = n > 3 ? F(13) : 0f,
                            });
                            break;
                        case "t":
                            textures.Add(f[1]);
                            // Each t record is one submesh, in file order, and its texture name
                            // sits at the same index; the remaining fields are triangle indices
                            // into the body's vertices.
                            submeshes.Add(f.Skip(2).Select(int.Parse).ToArray());
                            break;
                        case "g":
                            gun = Side(1);
                            d.Guns[gun].Muzzle = V(2);
                            break;
                        case "gv":
                            gunVertices[gun].Add(V(1));
                            gunUvs[gun].Add(new Vector2(F(4), F(5)));
                            break;
                        case "gt":
                            gunTriangles[gun].AddRange(f.Skip(1).Select(int.Parse));
                            break;
                        case "k":
                            d.FingerCurl[B(1)] = new Quaternion(F(2), F(3), F(4), F(5));
                            break;
                        case "m":
                            d.Palm[Side(1)] = V(2);
                            break;
                        case "p":
                            particles.Add(new BillyData.Particle
                            {
                                Bone = B(1), Parent = I(2), Tip = V(3), Group = I(6),
                                Drag = F(7), Grav = F(8), Stiff = F(9), Radius = F(10), Limit = F(11),
                            });
                            break;
                        case "l":
                            // Indices are checked only after the loop, where one past the
                            // particles throws outside this try, so Load logs it without a line
                            // number.
                            links.Add((I(1), I(2)));
                            break;
                        case "c":
                            colliders.Add(new BillyData.Capsule { Bone = B(1), A = V(2), B = V(5), Radius = F(8) });
                            break;
                        default:
                            throw new FormatException("unknown record " + f[0]);
                    }
                }
                catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
                {
                    throw new FormatException($"line {line}: {e.Message}");
                }
            }

            // Example: a bone resting at (0, 1, 0) gets the bind pose Translate(0, -1, 0), so a
            // vertex at (0, 1.1, 0) sits at (0, 0.1, 0) in that bone's space.
            d.Body = new Mesh
            {
                name = "BillyBody", vertices = vertices.ToArray(), uv = uvs.ToArray(), boneWeights = weights.ToArray(),
                // Billy's bones have no rest rotation, so each bind pose only takes the bone back
                // to the origin.
                bindposes = d.Bones.Select(b => Matrix4x4.Translate(-b.Pos)).ToArray(),
                subMeshCount = submeshes.Count,
            };
            for (int i = 0; i < submeshes.Count; i++) d.Body.SetTriangles(submeshes[i], i);
            d.SubmeshTextures = textures.ToArray();
            for (int s = 0; s < 2; s++)
                d.Guns[s].Mesh = new Mesh
                {
                    name = s == 0 ? "BillyGunL" : "BillyGunR",
                    vertices = gunVertices[s].ToArray(), uv = gunUvs[s].ToArray(), triangles = gunTriangles[s].ToArray(),
                };
            d.Particles = particles.ToArray();
            // A link keeps its two tips at the distance they have at rest.
            d.Links = links.Select(l => (l.Item1, l.Item2, (d.Particles[l.Item1].Tip - d.Particles[l.Item2].Tip).magnitude)).ToArray();
            d.Colliders = colliders.ToArray();
            return d;
        }
    }
}
