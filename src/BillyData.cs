using System.Collections.Generic;
using UnityEngine;

namespace BillyCommando
{
    // Billy as read from billy.txt. Positions are in his model space, in his own units, unless
    // said otherwise; bones and particles are referred to by index, -1 for none.
    internal sealed class BillyData
    {
        internal sealed class Bone
        {
            public string Name;
            public int Parent = -1, InheritFrom = -1;
            public Vector3 Pos;
            // The share of InheritFrom's turn that this bone takes; negative turns it backwards.
            public float InheritRatio;
        }

        internal sealed class Gun
        {
            public Mesh Mesh;
            public Vector3 Muzzle;   // in gun space
        }

        // A swinging part: a particle at Bone's tip, hanging from the bone or from its Parent
        // particle.
        internal sealed class Particle
        {
            public int Bone, Parent, Group;
            public Vector3 Tip;
            public float Drag, Grav, Stiff, Radius, Limit;   // Limit in radians
        }

        // A capsule that swinging parts stay off; A and B in Bone's space.
        internal sealed class Capsule
        {
            public int Bone;
            public Vector3 A, B;
            public float Radius;
        }

        internal readonly Dictionary<string, int> BoneIndex = new Dictionary<string, int>();
        internal Bone[] Bones;
        internal Mesh Body;
        internal string[] SubmeshTextures;
        internal readonly Gun[] Guns = { new Gun(), new Gun() };
        internal readonly Dictionary<int, Quaternion> FingerCurl = new Dictionary<int, Quaternion>();
        internal readonly Vector3[] Palm = new Vector3[2];
        internal Particle[] Particles;
        internal (int a, int b, float length)[] Links;
        internal Capsule[] Colliders;

        internal int this[string boneName] => BoneIndex.TryGetValue(boneName, out var i) ? i : -1;
    }
}
