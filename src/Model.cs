/*
 * Replaces the visible meshes of an item prefab with a model read from an embedded binary
 * resource, and lets its pose be tuned through config entries. Bind must run before Swap, since
 * Swap reads UseModel. Swap calls Load, which reads the mesh, submesh colours and names once and
 * caches them. Swap then groups the prefab's renderers by their top-level child, hides them,
 * builds one material per submesh through Materials, and calls AddModel to fit the mesh into each
 * group's combined bounds. Pose writes console arguments into the config entries, and ApplyAll
 * re-applies every OmniModel.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OmniTool
{
    // The Omni Tool's own model.  Embedded as raw triangle data (no asset
    // bundle, no file dependency).  When the prefab is loaded the hammer model
    // directly below it is switched off and this one is hung in its place.
    internal static class Model
    {
        /// <summary>
        /// Pose adjustments written by Pose; the Held and Drop sets are kept separately.
        /// </summary>
        internal static ConfigEntry<Vector3> HeldRot, HeldOffset, DropRot, DropOffset;
        internal static ConfigEntry<float> HeldScale, DropScale;
        internal static ConfigEntry<bool> UseModel;
        /// <summary>
        /// Null until Load succeeds, so Load reads the resource only once. The arrays below are
        /// indexed by submesh.
        /// </summary>
        private static Mesh _mesh;
        private static Color[] _colors;
        private static string[] _names;
        /// <summary>
        /// The model-space extent of the whole mesh, which AddModel uses for scaling and centring.
        /// </summary>
        private static Bounds _bounds;

        internal static void Bind(ConfigFile c)
        {
            UseModel = c.Bind("Model", "UseCustomModel", true, "Show the Omni Tool's own 3D model (off = the hammer model).");
            HeldRot = c.Bind("Model", "HeldRotation", new Vector3(0f,0f,0f), "Extra rotation (degrees) of the model in your hand. Tune live with the console command omnitool_pose.");
            HeldOffset = c.Bind("Model", "HeldOffset", new Vector3(0f,0f,0f), "Extra offset (metres) of the model in your hand.");
            HeldScale = c.Bind("Model", "HeldScale", 1f, "Size multiplier of the model in your hand.");
            DropRot = c.Bind("Model", "GroundRotation", new Vector3(0f,0f,0f), "Extra rotation of the model when lying on the ground.");
            DropOffset = c.Bind("Model", "GroundOffset", new Vector3(0f,0f,0f), "Extra offset of the model on the ground.");
            DropScale = c.Bind("Model", "GroundScale", 1f, "Size multiplier of the model on the ground.");
        }

        /// <summary>
        /// Reads this layout: vertex count, submesh count, all positions, all normals, then for
        /// each submesh a name length, UTF-8 name bytes, three RGB floats, an index count and the
        /// indices. It returns false only when the resource is absent; a stream that ends early
        /// makes BinaryReader throw.
        /// </summary>
        private static bool Load()
        {
            if (_mesh != null) return true;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("OmniTool.model.bin"))
            {
                if (s == null) return false;
                BinaryReader r = new BinaryReader(s);
                int vs = r.ReadInt32(), subs = r.ReadInt32();
                Vector3[] v = new Vector3[vs], n = new Vector3[vs];
                for (int i = 0; i < vs; i++) v[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                for (int i = 0; i < vs; i++) n[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                _mesh = new Mesh(); _mesh.name = "OmniToolMesh";
                _mesh.vertices = v; _mesh.normals = n;
                // The submesh count must be set before SetTriangles addresses submesh indices.
                _mesh.subMeshCount = subs;
                _colors = new Color[subs]; _names = new string[subs];
                for (int sub = 0; sub < subs; sub++)
                {
                    int nl = r.ReadInt32();
                    _names[sub] = System.Text.Encoding.UTF8.GetString(r.ReadBytes(nl));
                    // Alpha defaults to 1 with the three-argument constructor.
                    _colors[sub] = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    int ti = r.ReadInt32(); int[] t = new int[ti];
                    for (int i = 0; i < ti; i++) t[i] = r.ReadInt32();
                    _mesh.SetTriangles(t, sub);
                }
                _mesh.RecalculateBounds();
                _bounds = _mesh.bounds;
            }
            return true;
        }

        /// <summary>
        /// Builds one material per submesh by copying the hammer's material, or Standard when there
        /// is none. Each colour is supplied as a solid 2x2 main texture, with _Color set to white
        /// so the tint leaves it unchanged.
        /// </summary>
        private static Material[] Materials(Material basis)
        {
            Material[] m = new Material[_colors.Length];
            for (int i = 0; i < m.Length; i++)
            {
                Material mat = basis != null ? new Material(basis) : new Material(Shader.Find("Standard"));
                mat.hideFlags = HideFlags.DontSave;
                Color c = _colors[i];
                Texture2D t = new Texture2D(2,2, TextureFormat.RGBA32, false);
                t.hideFlags = HideFlags.DontSave;
                t.SetPixels(new Color[]{c,c,c,c}); t.Apply();
                if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", t);
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
                // Clears the copied maps so the hammer's textures and normals don't show through
                // the flat colour.
                foreach (string extra in new string[]{"_BumpMap","_MetallicGlossMap","_EmissionMap","_OcclusionMap","_DetailAlbedoMap","_DetailNormalMap"})
                    if (mat.HasProperty(extra)) mat.SetTexture(extra, null);
                // Submeshes named with Wood or Leather get metallic 0; all others get 0.5.
                if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", (_names[i].Contains("Wood") || _names[i].Contains("Leather")) ? 0f : 0.5f);
                if (_names[i].StartsWith("Rune"))
                {
                    // Rune submeshes glow at 2.5 times their colour, e.g. an RGB of (0.2, 0.4, 1)
                    // emits (0.5, 1, 2.5).
                    if (mat.HasProperty("_EmissionColor")) { mat.EnableKeyword("_EMISSION"); mat.SetColor("_EmissionColor", c * 2.5f); }
                }
                m[i] = mat;
            }
            return m;
        }

        // Replace the hammer's mesh with ours: keep its mounting point, fit our
        // model into the hammer's bounds, colour it like it.
        internal static void Swap(GameObject prefab)
        {
            // Returning here leaves the hammer's look unchanged.
            if (!UseModel.Value || !Load()) return;
            Material basis = null;
            // Collect every visible part (several hammers are several meshes); hide
            // each, and let the first one with a material supply the material template.
            Dictionary<Transform, List<Renderer>> parts = new Dictionary<Transform, List<Renderer>>();
            // Passing true includes renderers on inactive children.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Other renderer types, such as particle renderers, are neither hidden nor
                // measured.
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                if (basis == null && r.sharedMaterial != null) basis = r.sharedMaterial;
                Transform piece = r.transform;
                while (piece.parent != null && piece.parent != prefab.transform) piece = piece.parent;
                // A renderer on the prefab root itself ends with no parent and is grouped under
                // the root.
                if (piece.parent == null) piece = prefab.transform;
                if (!parts.ContainsKey(piece)) parts[piece] = new List<Renderer>();
                parts[piece].Add(r);
            }
            if (parts.Count == 0) { OmniToolPlugin.Log.LogWarning("Hammer has no visible parts; keeping its look."); return; }
            Material[] mats = Materials(basis);
            foreach (KeyValuePair<Transform, List<Renderer>> kv in parts)
            {
                Transform parent = kv.Key;
                Bounds target = default(Bounds); bool first = true;
                foreach (Renderer r in kv.Value)
                {
                    SkinnedMeshRenderer sk = r as SkinnedMeshRenderer;
                    Bounds b;
                    if (sk != null) b = sk.localBounds;
                    else
                    {
                        MeshFilter mf = r.GetComponent<MeshFilter>();
                        // A renderer without a mesh is skipped before it is disabled, so it stays
                        // visible.
                        if (mf == null || mf.sharedMesh == null) continue;
                        b = mf.sharedMesh.bounds;
                    }
                    // Maps the renderer's local space into the group's space. All eight corners
                    // are transformed because a rotated box's extent depends on each of them.
                    Matrix4x4 m = parent.worldToLocalMatrix * r.transform.localToWorldMatrix;
                    foreach (Vector3 c in Corners(b))
                    {
                        Vector3 p = m.MultiplyPoint3x4(c);
                        if (first) { target = new Bounds(p, Vector3.zero); first = false; } else target.Encapsulate(p);
                    }
                    r.enabled = false;
                }
                // A group with no measurable mesh gets no model.
                if (first) continue;
                // A group whose name contains "attach" in any case is marked as held.
                bool holder = parent.name.ToLowerInvariant().Contains("attach");
                AddModel(parent, target, mats, holder);
            }
            OmniToolPlugin.Log.LogInfo("Omni Tool model fitted to " + string.Join(", ", parts.Keys.Select(t => t.name).ToArray()) + ".");
        }
        private static IEnumerable<Vector3> Corners(Bounds b)
        {
            // The bits of i choose min or max per axis. For example, i = 5 (binary 101) gives
            // max.x, min.y and max.z.
            for (int i = 0; i < 8; i++) yield return new Vector3((i&1)==0?b.min.x:b.max.x, (i&2)==0?b.min.y:b.max.y, (i&4)==0?b.min.z:b.max.z);
        }

        private static void AddModel(Transform parent, Bounds target, Material[] mats, bool held)
        {
            // Lay the model's long axis (+Y) along the target's longest axis and its
            // +X along the second longest, then scale it to the target's length.
            float[] size = { target.size.x, target.size.y, target.size.z };
            // Sorts the axis indices by size, largest first. For a size of (0.2, 1.0, 0.3) the
            // order is {1, 2, 0}, so the haft lies on y and the edge on z.
            int[] ord = { 0, 1, 2 };
            Array.Sort(ord, (x, y) => size[y].CompareTo(size[x]));
            int haft = ord[0], edge = ord[1];
            Vector3 L = Vector3.zero, E = Vector3.zero;
            // Points the model's +Y toward the end of the target farther from the parent's origin.
            // For example, min.y = -0.1 and max.y = 0.9 give +1.
            float lsign = Mathf.Abs(target.max[haft]) >= Mathf.Abs(target.min[haft]) ? 1f : -1f;
            L[haft] = lsign; E[edge] = 1f;
            // With forward set to E×L and up set to L, +Y maps to L, and +X maps to L×(E×L), which
            // equals E because L and E are perpendicular unit axes.
            Quaternion rot = Quaternion.LookRotation(Vector3.Cross(E, L), L);
            // The target length divided by the model height, e.g. 1.0 / 2.0 = 0.5. The 0.001 floor
            // prevents division by zero for a flat model.
            float scale = target.size[haft] / Mathf.Max(0.001f, _bounds.size.y);
            // Places the scaled, rotated model centre on the target centre.
            Vector3 pos = target.center - rot * (_bounds.center * scale);

            GameObject go = new GameObject("omni_tool_model");
            // Uses the same layer as the part being replaced.
            go.layer = parent.gameObject.layer;
            // Passing false keeps the local position, rotation and scale as set, relative to the
            // parent.
            go.transform.SetParent(parent, false);
            MeshFilter f = go.AddComponent<MeshFilter>(); f.sharedMesh = _mesh;
            MeshRenderer r = go.AddComponent<MeshRenderer>(); r.sharedMaterials = mats;
            OmniModel om = go.AddComponent<OmniModel>();
            om.basePos = pos; om.baseRot = rot; om.baseScale = scale; om.held = held;
            // The base values must be assigned before Apply runs.
            om.Apply();
        }

        internal static void ApplyAll()
        {
            // FindObjectsOfTypeAll also returns inactive objects and prefab instances, so both are
            // updated.
            foreach (OmniModel m in Resources.FindObjectsOfTypeAll<OmniModel>()) if (m != null) m.Apply();
        }

        // `omnitool_pose [held|ground] rx ry rz scale ox oy oz`
        internal static string Pose(string[] a)
        {
            // a[0] is the command name. An optional a[1] starting with g selects ground and one
            // starting with h selects held; otherwise values start at index 1 and apply to held.
            // For example, "omnitool_pose g 0 90 0 1.2" gives k = 2, a rotation of (0, 90, 0), a
            // scale of 1.2 and an unchanged offset.
            int k = 1; bool drop = a.Length > 1 && a[1].ToLowerInvariant().StartsWith("g");
            if (a.Length > 1 && (drop || a[1].ToLowerInvariant().StartsWith("h"))) k = 2;
            ConfigEntry<Vector3> rot = drop ? DropRot : HeldRot;
            ConfigEntry<float> scale = drop ? DropScale : HeldScale;
            ConfigEntry<Vector3> off = drop ? DropOffset : HeldOffset;
            // With no values given, the command only reports the current pose.
            if (a.Length > k)
            {
                rot.Value = new Vector3(Arg(k, rot.Value.x, a), Arg(k+1, rot.Value.y, a), Arg(k+2, rot.Value.z, a));
                scale.Value = Arg(k+3, scale.Value, a);
                off.Value = new Vector3(Arg(k+4, off.Value.x, a), Arg(k+5, off.Value.y, a), Arg(k+6, off.Value.z, a));
                ApplyAll();
            }
            return (drop ? "Ground" : "Held") + " pose: rotation " + rot.Value + ", scale " + scale.Value + ", offset " + off.Value;
        }
        /// <summary>
        /// A missing or unparsable argument keeps the current value. The invariant culture makes
        /// "1.5" parse the same under any locale.
        /// </summary>
        private static float Arg(int k, float d, string[] a) { float v; return (k < a.Length && float.TryParse(a[k], NumberStyles.Float, CultureInfo.InvariantCulture, out v)) ? v : d; }
    }
}
