/*
 * Turns a binary glTF (.glb) byte array into a Unity GameObject hierarchy. It reads the JSON chunk
 * with System.Text.Json and pulls vertex data straight out of the binary chunk. Load parses the
 * header and builds materials once, then BuildNode recurses from each root node, creating
 * transforms and attaching meshes. BuildMesh merges all primitives of a glTF mesh into one Unity
 * Mesh with one submesh per primitive, using ReadFloats and ReadIndices to decode accessors. A
 * per-load cache keyed by mesh index lets nodes that reference the same mesh share one Mesh and
 * one material array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace EndOfTheWorld;

// Loads a .glb straight out of memory into a GameObject tree: hand-rolled glTF JSON parse + binary
// chunk read, no third-party loader.
internal static class GltfLoader
{
    // Pull an embedded .glb out of the mod dll by file name and build it under `parent`.
    public static GameObject LoadEmbedded(string fileName, Transform parent)
    {
        using Stream? s = Assembly.GetExecutingAssembly().GetManifestResourceStream("EndOfTheWorld.models." + fileName);
        // Resources are looked up under the EndOfTheWorld.models. prefix; a name with no match
        // gives a null stream, which is turned into an exception here.
        if (s == null) throw new FileNotFoundException("Embedded model missing: " + fileName);
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        // The GameObject is named after the file without its extension, so tower.glb becomes
        // tower.
        return Load(ms.ToArray(), Path.GetFileNameWithoutExtension(fileName), parent);
    }

    public static GameObject Load(byte[] glb, string name, Transform parent)
    {
        // Twenty bytes covers the 12-byte file header and the 8-byte JSON chunk header that the
        // next lines read.
        if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67) throw new InvalidDataException("Not a GLB file");
        // Offset 12 is the JSON chunk's length field; the JSON text itself starts at byte 20.
        var jsonLen = (int)BitConverter.ToUInt32(glb, 12);
        string json = Encoding.UTF8.GetString(glb, 20, jsonLen);
        // bin is the absolute offset of the binary chunk's data, and every bufferView offset is
        // added to it. For example, a jsonLen of 1000 puts the JSON at bytes 20 to 1019, the BIN
        // chunk header at 1020 to 1027, and bin at 1028.
        int bin = 20 + jsonLen + 8;                       // skip JSON chunk header + BIN chunk header

        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;

        // Materials are built once per file and indexed by glTF material index, and every mesh
        // picks from this array.
        Material[] materials = BuildMaterials(root);
        // Keyed by glTF mesh index, so a mesh used by several nodes is decoded only once per Load
        // call.
        var meshCache = new Dictionary<int, (Mesh mesh, Material[] mats)>();

        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        JsonElement nodes = root.GetProperty("nodes");

        // Find root nodes (no parent) and recurse.
        var visited = new HashSet<int>();
        // Any node listed as some node's child is marked, and the unmarked ones are roots. For
        // example, node 0 with children [1, 2] plus a lone node 3 gives roots 0 and 3.
        for (int i = 0; i < nodes.GetArrayLength(); i++)
        {
            if (nodes[i].TryGetProperty("children", out JsonElement ch)) foreach (JsonElement c in ch.EnumerateArray()) visited.Add(c.GetInt32());
        }
        for (int i = 0; i < nodes.GetArrayLength(); i++) if (!visited.Contains(i)) BuildNode(root, nodes, i, go.transform, glb, bin, materials, meshCache);
        return go;
    }

    /// <summary>
    /// Creates one GameObject per node under parent and applies its local translation, rotation and
    /// scale. It attaches the cached mesh if there is one, then recurses into the children so the
    /// Unity hierarchy mirrors the glTF one.
    /// </summary>
    private static void BuildNode(JsonElement root, JsonElement nodes, int index, Transform parent, byte[] glb, int bin, Material[] materials, Dictionary<int, (Mesh, Material[])> meshCache)
    {
        JsonElement node = nodes[index];
        // Unnamed nodes get "node" plus their index, e.g. node7.
        var go = new GameObject(node.TryGetProperty("name", out JsonElement nm) ? nm.GetString() : "node" + index);
        Transform t = go.transform; t.SetParent(parent, false);
        // glTF right-handed -> Unity left-handed: negate Z, and negate quaternion X and Y.
        if (node.TryGetProperty("translation", out JsonElement tr)) t.localPosition = new Vector3(tr[0].GetSingle(), tr[1].GetSingle(), -tr[2].GetSingle());
        if (node.TryGetProperty("rotation", out JsonElement rq)) t.localRotation = new Quaternion(-rq[0].GetSingle(), -rq[1].GetSingle(), rq[2].GetSingle(), rq[3].GetSingle());
        // Scale needs no handedness change, so it is copied as is.
        if (node.TryGetProperty("scale", out JsonElement sc)) t.localScale = new Vector3(sc[0].GetSingle(), sc[1].GetSingle(), sc[2].GetSingle());

        if (node.TryGetProperty("mesh", out JsonElement meshEl))
        {
            int mi = meshEl.GetInt32();
            // On a cache miss the mesh is built and stored; later nodes with the same mi reuse the
            // same Mesh and Material[].
            if (!meshCache.TryGetValue(mi, out (Mesh mesh, Material[] mats) cached)) { cached = BuildMesh(root, mi, glb, bin, materials); meshCache[mi] = cached; }
            go.AddComponent<MeshFilter>().sharedMesh = cached.mesh;
            var mr = go.AddComponent<MeshRenderer>();
            Material[] ms = cached.mats;
            // sharedMaterials takes an Il2Cpp interop array, so the managed array is copied
            // element by element into one of the same length, which keeps submesh i paired with
            // material i.
            var arr = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Material>(ms.Length);
            for (int i = 0; i < ms.Length; i++) arr[i] = ms[i];
            mr.sharedMaterials = arr;
        }
        // Children are built with t as their parent after this node's transform is set, so their
        // local values stay relative to this node.
        if (node.TryGetProperty("children", out JsonElement kids)) foreach (JsonElement c in kids.EnumerateArray()) BuildNode(root, nodes, c.GetInt32(), t, glb, bin, materials, meshCache);
    }

    /// <summary>
    /// Each primitive appends its vertices to the shared lists and becomes one submesh, and its
    /// indices are offset by the vertex count before it (vBase). For example, if the first
    /// primitive has 24 vertices, the second primitive's index 0 refers to vertex 24.
    /// </summary>
    private static (Mesh mesh, Material[] mats) BuildMesh(JsonElement root, int meshIndex, byte[] glb, int bin, Material[] materials)
    {
        JsonElement meshDef = root.GetProperty("meshes")[meshIndex].GetProperty("primitives");
        var verts = new List<Vector3>(); var norms = new List<Vector3>(); var uvs = new List<Vector2>();
        var tris = new List<int[]>(); var mats = new List<Material>();
        foreach (JsonElement prim in meshDef.EnumerateArray())
        {
            JsonElement attrs = prim.GetProperty("attributes");
            int vBase = verts.Count;
            // vCount comes from the POSITION accessor and bounds the NORMAL and TEXCOORD_0 loops,
            // so every list grows by the same amount.
            float[] pos = ReadFloats(root, attrs.GetProperty("POSITION").GetInt32(), glb, bin, out int vCount);
            for (int k = 0; k < vCount; k++) verts.Add(new Vector3(pos[k * 3], pos[k * 3 + 1], -pos[k * 3 + 2]));
            // Normals get the same Z negation as positions; without NORMAL each vertex gets
            // Vector3.up, which keeps norms the same length as verts.
            if (attrs.TryGetProperty("NORMAL", out JsonElement nIdx)) { float[] nn = ReadFloats(root, nIdx.GetInt32(), glb, bin, out _); for (int k = 0; k < vCount; k++) norms.Add(new Vector3(nn[k * 3], nn[k * 3 + 1], -nn[k * 3 + 2])); }
            else for (int k = 0; k < vCount; k++) norms.Add(Vector3.up);
            // V becomes 1 - v to move from glTF's top-left texture origin to Unity's bottom-left
            // one, so 0.25 turns into 0.75. Missing UVs are filled with zero to keep the lengths
            // aligned.
            if (attrs.TryGetProperty("TEXCOORD_0", out JsonElement uIdx)) { float[] uu = ReadFloats(root, uIdx.GetInt32(), glb, bin, out _); for (int k = 0; k < vCount; k++) uvs.Add(new Vector2(uu[k * 2], 1f - uu[k * 2 + 1])); }
            else for (int k = 0; k < vCount; k++) uvs.Add(Vector2.zero);
            // Unindexed primitives use 0 to vCount - 1, one triangle per three consecutive
            // vertices. The winding swap that follows turns (0, 1, 2) with a vBase of 24 into (24,
            // 26, 25).
            int[] idx = prim.TryGetProperty("indices", out JsonElement iIdx) ? ReadIndices(root, iIdx.GetInt32(), glb, bin) : Enumerable.Range(0, vCount).ToArray();
            // glTF front faces wind CCW; the Z flip above mirrors the mesh, so reverse winding per triangle.
            for (int k = 0; k + 2 < idx.Length; k += 3) (idx[k], idx[k + 1], idx[k + 2]) = (idx[k] + vBase, idx[k + 2] + vBase, idx[k + 1] + vBase);
            // There is one int[] per primitive, so a position in tris equals its submesh index.
            tris.Add(idx);
            // Primitives with no material, or with an index outside the built array, fall back to
            // a gray default material.
            int mi = prim.TryGetProperty("material", out JsonElement mIdx) ? mIdx.GetInt32() : -1;
            mats.Add(mi >= 0 && mi < materials.Length ? materials[mi] : Gfx.Mat("gltf_default", Color.gray, 0f, 0.3f));
        }

        var mesh = new Mesh { name = "EOTW_" + meshIndex };
        // The check counts the vertices of all primitives together, since they share one vertex
        // buffer and totals this large need 32-bit indices.
        if (verts.Count > 65000) mesh.indexFormat = IndexFormat.UInt32;
        mesh.vertices = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(verts.ToArray());
        mesh.normals = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector3>(norms.ToArray());
        mesh.uv = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Vector2>(uvs.ToArray());
        // subMeshCount is set before SetTriangles fills each submesh slot.
        mesh.subMeshCount = tris.Count;
        for (int i = 0; i < tris.Count; i++) mesh.SetTriangles(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<int>(tris[i]), i);
        // Bounds are recomputed from the merged vertices of all primitives.
        mesh.RecalculateBounds();
        // Keeps the mesh from being released by an unused-asset unload while nothing references
        // it.
        mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return (mesh, mats.ToArray());
    }

    /// <summary>
    /// Reads only factor values (base color, metallic, roughness and emissive) and no textures. A
    /// file with no materials array yields an empty array, so every primitive gets the default.
    /// </summary>
    private static Material[] BuildMaterials(JsonElement root)
    {
        if (!root.TryGetProperty("materials", out JsonElement mats)) return Array.Empty<Material>();
        var result = new Material[mats.GetArrayLength()];
        for (int i = 0; i < result.Length; i++)
        {
            JsonElement m = mats[i];
            string name = m.TryGetProperty("name", out JsonElement n) ? n.GetString()! : "mat" + i;
            // These defaults, white and fully metallic and fully rough, apply when
            // pbrMetallicRoughness or any of its fields is absent.
            Color baseColor = Color.white; float metallic = 1f, rough = 1f;
            if (m.TryGetProperty("pbrMetallicRoughness", out JsonElement pbr))
            {
                if (pbr.TryGetProperty("baseColorFactor", out JsonElement bc)) baseColor = new Color(bc[0].GetSingle(), bc[1].GetSingle(), bc[2].GetSingle(), bc[3].GetSingle());
                if (pbr.TryGetProperty("metallicFactor", out JsonElement mf)) metallic = mf.GetSingle();
                if (pbr.TryGetProperty("roughnessFactor", out JsonElement rf)) rough = rf.GetSingle();
            }
            Color? emis = null;
            if (m.TryGetProperty("emissiveFactor", out JsonElement ef))
            {
                float strength = 1f;
                if (m.TryGetProperty("extensions", out JsonElement ext) && ext.TryGetProperty("KHR_materials_emissive_strength", out JsonElement es) && es.TryGetProperty("emissiveStrength", out JsonElement ess)) strength = ess.GetSingle();
                // Emission is the emissive factor times the strength extension, capped at 8 and
                // then halved. For example, a factor of (1, 0.5, 0) with a strength of 20 caps to
                // 8 and gives (4, 2, 0).
                Color ec = new Color(ef[0].GetSingle(), ef[1].GetSingle(), ef[2].GetSingle()) * Mathf.Min(strength, 8f) * 0.5f;
                // A near-black result leaves emis null, so no emission color is passed.
                if (ec.maxColorComponent > 0.001f) emis = ec;
            }
            // Names get a glb_ prefix, and roughness is inverted to 1 - rough before it reaches
            // Gfx.Mat.
            result[i] = Gfx.Mat("glb_" + name, baseColor, metallic, 1f - rough, emis);
        }
        return result;
    }

    /// <summary>
    /// Decodes a float accessor into a flat array of count * comps values and returns the element
    /// count through count. Data starts at bin plus the bufferView and accessor byte offsets, and
    /// elements are byteStride apart if one is given, otherwise tightly packed. For example, a VEC3
    /// with no stride uses 12 bytes, so element 2's z is at offset + 2*12 + 2*4, which is offset +
    /// 32.
    /// </summary>
    private static float[] ReadFloats(JsonElement root, int accessor, byte[] glb, int bin, out int count)
    {
        JsonElement acc = root.GetProperty("accessors")[accessor];
        count = acc.GetProperty("count").GetInt32();
        int comps = Components(acc.GetProperty("type").GetString()!);
        JsonElement bv = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
        int offset = bin + (bv.TryGetProperty("byteOffset", out JsonElement bo) ? bo.GetInt32() : 0) + (acc.TryGetProperty("byteOffset", out JsonElement ao) ? ao.GetInt32() : 0);
        int stride = bv.TryGetProperty("byteStride", out JsonElement sd) ? sd.GetInt32() : comps * 4;
        var result = new float[count * comps];
        for (int i = 0; i < count; i++) for (int c = 0; c < comps; c++) result[i * comps + c] = BitConverter.ToSingle(glb, offset + i * stride + c * 4);
        return result;
    }

    /// <summary>
    /// Reads count indices by componentType: 5121 as one byte each, 5123 as 16-bit values, and
    /// anything else as 32-bit values. Elements are packed by component size, and byteStride is not
    /// read.
    /// </summary>
    private static int[] ReadIndices(JsonElement root, int accessor, byte[] glb, int bin)
    {
        JsonElement acc = root.GetProperty("accessors")[accessor];
        int count = acc.GetProperty("count").GetInt32();
        int componentType = acc.GetProperty("componentType").GetInt32();
        JsonElement bv = root.GetProperty("bufferViews")[acc.GetProperty("bufferView").GetInt32()];
        int offset = bin + (bv.TryGetProperty("byteOffset", out JsonElement bo) ? bo.GetInt32() : 0) + (acc.TryGetProperty("byteOffset", out JsonElement ao) ? ao.GetInt32() : 0);
        var result = new int[count];
        for (int i = 0; i < count; i++)
            result[i] = componentType switch { 5121 => glb[offset + i], 5123 => BitConverter.ToUInt16(glb, offset + i * 2), _ => (int)BitConverter.ToUInt32(glb, offset + i * 4) };
        return result;
    }

    /// <summary>
    /// Unrecognized type strings count as one component.
    /// </summary>
    private static int Components(string type) => type switch { "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, _ => 1 };
}
