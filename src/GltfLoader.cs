using System;
using System.Collections.Generic;
using System.IO;
using SharpGLTF.Schema2;
using UnityEngine;
using CopperMesaMod;

namespace S2_CM.WoodKit
{
    /// <summary>
    /// Where loaded model templates are kept: one inactive object that outlives scene changes,
    /// so templates never show and are only ever copied.
    /// </summary>
    internal static class Models
    {
        private static GameObject _root;

        /// <summary>Made on first use, and made again if something destroyed it.</summary>
        public static Transform Root
        {
            get
            {
                if (_root == null)
                {
                    _root = new GameObject("S2_CM_ModelTemplates");
                    UnityEngine.Object.DontDestroyOnLoad(_root);
                    _root.SetActive(false);
                }
                return _root.transform;
            }
        }
    }

    /// <summary>
    /// Builds a template from a binary glTF (.glb) carried in the package: an object per node
    /// with its name and local pose, a mesh per glTF mesh with one submesh per primitive, and a
    /// material per glTF material, named as in the file. glTF is right-handed and Unity
    /// left-handed, so x is mirrored: positions negate x, rotations negate y and z, and each
    /// triangle's winding is turned round.
    /// </summary>
    internal static class GltfLoader
    {
        /// <summary>
        /// The template for the resource "CopperMesaMod.models." + file, under parent. A file the
        /// package lacks is a FileNotFoundException, so the caller can fall back to a placeholder.
        /// </summary>
        public static GameObject LoadEmbedded(string file, Transform parent)
        {
            ModelRoot model;
            using (var st = Schedule2.Res.Open("CopperMesaMod.models." + file))
            {
                if (st == null) throw new FileNotFoundException("no " + file + " in the package", file);
                model = ModelRoot.ReadGLB(st, null);
            }
            var go = new GameObject(Path.GetFileNameWithoutExtension(file));
            go.transform.SetParent(parent, false);
            var mats = new Dictionary<int, UnityEngine.Material>();
            var meshes = new Dictionary<int, (UnityEngine.Mesh Mesh, UnityEngine.Material[] Mats)>();
            // The default scene's roots, or every parentless node when the file names no scene.
            var scene = model.DefaultScene;
            IEnumerable<Node> roots = scene != null ? scene.VisualChildren : RootNodes(model);
            foreach (var n in roots) AddNode(n, go.transform, mats, meshes);
            return go;
        }

        private static IEnumerable<Node> RootNodes(ModelRoot model)
        {
            foreach (var n in model.LogicalNodes) if (n.VisualParent == null) yield return n;
        }

        private static void AddNode(Node n, Transform parent, Dictionary<int, UnityEngine.Material> mats,
            Dictionary<int, (UnityEngine.Mesh Mesh, UnityEngine.Material[] Mats)> meshes)
        {
            var go = new GameObject(string.IsNullOrEmpty(n.Name) ? "node" + n.LogicalIndex : n.Name);
            var t = go.transform;
            t.SetParent(parent, false);
            // A node's pose is a matrix or translation, rotation and scale; the matrix covers both.
            System.Numerics.Matrix4x4.Decompose(n.LocalMatrix, out var s, out var r, out var p);
            t.localPosition = new Vector3(-p.X, p.Y, p.Z);
            t.localRotation = new UnityEngine.Quaternion(r.X, -r.Y, -r.Z, r.W);
            t.localScale = new Vector3(s.X, s.Y, s.Z);
            if (n.Mesh != null)
            {
                // Nodes that share a glTF mesh share the Unity mesh too.
                if (!meshes.TryGetValue(n.Mesh.LogicalIndex, out var m))
                    meshes[n.Mesh.LogicalIndex] = m = MakeMesh(n.Mesh, mats);
                if (m.Mesh != null)
                {
                    go.AddComponent<MeshFilter>().sharedMesh = m.Mesh;
                    go.AddComponent<MeshRenderer>().sharedMaterials = m.Mats;
                }
            }
            foreach (var c in n.VisualChildren) AddNode(c, t, mats, meshes);
        }

        /// <summary>
        /// One mesh from all the glTF mesh's triangle primitives, each its own submesh with its
        /// own material; null when it has none.
        /// </summary>
        private static (UnityEngine.Mesh, UnityEngine.Material[]) MakeMesh(SharpGLTF.Schema2.Mesh mesh,
            Dictionary<int, UnityEngine.Material> mats)
        {
            var v = new List<Vector3>();
            var uv = new List<Vector2>();
            var subs = new List<List<int>>();
            var slots = new List<UnityEngine.Material>();
            foreach (var prim in mesh.Primitives)
            {
                if (prim.DrawPrimitiveType != SharpGLTF.Schema2.PrimitiveType.TRIANGLES) continue;
                var pos = prim.GetVertexAccessor("POSITION");
                if (pos == null) continue;
                int b = v.Count;
                foreach (var q in pos.AsVector3Array()) v.Add(new Vector3(-q.X, q.Y, q.Z));
                // glTF's texture origin is the top left, Unity's the bottom left.
                var tex = prim.GetVertexAccessor("TEXCOORD_0");
                if (tex != null) foreach (var q in tex.AsVector2Array()) uv.Add(new Vector2(q.X, 1f - q.Y));
                else for (int i = b; i < v.Count; i++) uv.Add(Vector2.zero);
                // The mirror turns every triangle inside out, so two corners swap back.
                var tri = new List<int>();
                foreach (var (i0, i1, i2) in prim.GetTriangleIndices()) { tri.Add(b + i0); tri.Add(b + i2); tri.Add(b + i1); }
                subs.Add(tri);
                slots.Add(MaterialOf(prim.Material, mats));
            }
            if (subs.Count == 0) return (null, null);
            var m = Shapes.Make(v, uv, subs.ToArray());
            m.name = string.IsNullOrEmpty(mesh.Name) ? "mesh" + mesh.LogicalIndex : mesh.Name;
            return (m, slots.ToArray());
        }

        /// <summary>The glTF material's name, base colour, metalness and smoothness (1 - roughness).</summary>
        private static UnityEngine.Material MaterialOf(SharpGLTF.Schema2.Material gm, Dictionary<int, UnityEngine.Material> mats)
        {
            int key = gm == null ? -1 : gm.LogicalIndex;
            if (mats.TryGetValue(key, out var done)) return done;
            // glTF's defaults: white, fully metallic, fully rough; no material at all is plain grey.
            var col = gm == null ? new Color(0.8f, 0.8f, 0.8f) : Color.white;
            float metal = gm == null ? 0f : 1f, rough = 1f;
            var bc = gm?.FindChannel("BaseColor");
            if (bc != null) { var c = bc.Value.Color; col = new Color(c.X, c.Y, c.Z, c.W); }
            var mr = gm?.FindChannel("MetallicRoughness");
            if (mr != null) { metal = mr.Value.GetFactor("MetallicFactor"); rough = mr.Value.GetFactor("RoughnessFactor"); }
            var name = gm == null || string.IsNullOrEmpty(gm.Name) ? "cm_gltf_default" : gm.Name;
            return mats[key] = S2_CM.FybCommon.FortifyApi.Mat(name, col, metal, 1f - rough);
        }
    }
}
