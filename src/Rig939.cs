using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace SCP939
{
    /// <summary>
    /// Builds 939's skinned model and legacy clips from two small binary files, little-endian as
    /// BinaryReader reads them (strings are length-prefixed UTF-8).
    /// Rig: int bone count; per bone, parents first: name, int parent index (-1: the model root),
    /// local position (3 floats), rotation (x, y, z, w) and scale (3 floats). Then int part count;
    /// per part: name, albedo, normal and emission texture names ("" for none), int vertex count;
    /// per vertex: position (3), normal (3), uv (2) and four (int bone, float weight) pairs; then int
    /// index count and the triangle indices.
    /// Animations: int clip count; per clip: name, bool looping, int curve count; per curve: bone
    /// path from the root, Transform property (such as "localPosition.y"), int key count and
    /// (time, value) pairs. A clip lasts until its last key.
    /// </summary>
    internal class Rig939
    {
        public GameObject Root;
        public readonly List<Part> Parts = new List<Part>();
        public Animation Animation;

        public class Part
        {
            public SkinnedMeshRenderer Renderer;
            public string Albedo, Normal, Emission;
        }

        public static Rig939 Load(byte[] rig, byte[] animations, string name)
        {
            var result = new Rig939 { Root = new GameObject(name) };
            var root = result.Root.transform;
            using var r = new BinaryReader(new MemoryStream(rig));

            var bones = new Transform[r.ReadInt32()];
            for (var i = 0; i < bones.Length; i++)
            {
                var bone = new GameObject(r.ReadString()).transform;
                var parent = r.ReadInt32();
                bone.SetParent(parent < 0 ? root : bones[parent], false);
                bone.localPosition = Vector(r);
                bone.localRotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                bone.localScale = Vector(r);
                bones[i] = bone;
            }

            for (var parts = r.ReadInt32(); parts > 0; parts--)
            {
                var go = new GameObject(r.ReadString());
                go.transform.SetParent(root, false);
                var part = new Part { Albedo = r.ReadString(), Normal = r.ReadString(), Emission = r.ReadString() };
                var count = r.ReadInt32();
                var vertices = new Vector3[count];
                var normals = new Vector3[count];
                var uv = new Vector2[count];
                var weights = new BoneWeight[count];
                for (var v = 0; v < count; v++)
                {
                    vertices[v] = Vector(r);
                    normals[v] = Vector(r);
                    uv[v] = new Vector2(r.ReadSingle(), r.ReadSingle());
                    weights[v] = new BoneWeight
                    {
                        boneIndex0 = r.ReadInt32(), weight0 = r.ReadSingle(), boneIndex1 = r.ReadInt32(), weight1 = r.ReadSingle(),
                        boneIndex2 = r.ReadInt32(), weight2 = r.ReadSingle(), boneIndex3 = r.ReadInt32(), weight3 = r.ReadSingle()
                    };
                }
                var triangles = new int[r.ReadInt32()];
                for (var t = 0; t < triangles.Length; t++) triangles[t] = r.ReadInt32();

                part.Renderer = go.AddComponent<SkinnedMeshRenderer>();
                part.Renderer.sharedMesh = new Mesh
                {
                    name = go.name, vertices = vertices, normals = normals, uv = uv, boneWeights = weights, triangles = triangles,
                    // Each bind pose takes the model root's space into its bone's, in the rest pose.
                    bindposes = bones.Select(b => b.worldToLocalMatrix * root.localToWorldMatrix).ToArray()
                };
                part.Renderer.bones = bones;
                part.Renderer.rootBone = bones[0];
                result.Parts.Add(part);
            }

            result.Animation = result.Root.AddComponent<Animation>();
            using var a = new BinaryReader(new MemoryStream(animations));
            for (var clips = a.ReadInt32(); clips > 0; clips--)
            {
                var clip = new AnimationClip { name = a.ReadString(), legacy = true };
                clip.wrapMode = a.ReadBoolean() ? WrapMode.Loop : WrapMode.Once;
                for (var curves = a.ReadInt32(); curves > 0; curves--)
                {
                    var path = a.ReadString();
                    var property = a.ReadString();
                    var keys = new Keyframe[a.ReadInt32()];
                    for (var k = 0; k < keys.Length; k++) keys[k] = new Keyframe(a.ReadSingle(), a.ReadSingle());
                    clip.SetCurve(path, typeof(Transform), property, new AnimationCurve(keys));
                }
                result.Animation.AddClip(clip, clip.name);
            }
            return result;
        }

        private static Vector3 Vector(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }
}
