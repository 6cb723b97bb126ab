/*
 * Builds and caches the visual pieces the mod places in the world. Lit materials come from
 * HoldTheFort.FortifyApi and unlit ones from a URP shader, both cached by prefixed key; primitive,
 * collider and shadow helpers set up parts. GLB models load once into an inactive,
 * scene-persistent template root and are handed out as instantiated copies, optionally with a
 * fitted box collider, and Part cuts a single node out of such a copy.
 */
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;

namespace EndOfTheWorld
{
    // Geometry used by the whole mod: materials through Fortify Your Base's API, our own
    // primitives, and embedded GLB models.
    internal static class Gfx
    {
        /// <summary>
        /// Keys carry the prefix added by Mat or Unlit, so the two never share an entry for the
        /// same caller key.
        /// </summary>
        private static readonly Dictionary<string, Material> Mats = new Dictionary<string, Material>();
        private static readonly Dictionary<string, GameObject> Templates = new Dictionary<string, GameObject>();
        /// <summary>
        /// Names whose GLB failed to load; Model returns null for them without retrying.
        /// </summary>
        private static readonly HashSet<string> Missing = new HashSet<string>();

        // ---- materials ----

        public static Material Mat(string key, Color color, float metallic = 0f, float smoothness = 0.3f, Color? emission = null)
        {
            key = "eotw_" + key;
            // A cached Material that Unity has destroyed compares equal to null, so it is rebuilt
            // rather than returned.
            if (Mats.TryGetValue(key, out Material m) && m != null) return m;
            // With an emission colour the metallic value is not passed on.
            m = emission.HasValue
                ? HoldTheFort.FortifyApi.Emissive(key, color, emission.Value, smoothness)
                : HoldTheFort.FortifyApi.Mat(key, color, metallic, smoothness);
            Mats[key] = m;
            return m;
        }

        // Unlit (shadeless) with optional transparency.
        private static Shader _unlit;

        public static Material Unlit(string key, Color c, bool transparent = false, bool additive = false)
        {
            key = "eotw_u_" + key;
            if (Mats.TryGetValue(key, out Material m) && m != null) return m;
            // The shader is resolved once; Unlit/Color is used when the URP Unlit shader isn't
            // found.
            if (_unlit == null) _unlit = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color");
            m = new Material(_unlit) { name = key, hideFlags = HideFlags.DontUnloadUnusedAsset, color = c };
            try
            {
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
                if (transparent)
                {
                    // URP surface settings: _Surface 1 is transparent, _Blend 2 additive and 0
                    // alpha blending; queue 3100 draws after the default transparent queue of
                    // 3000.
                    m.SetFloat("_Surface", 1f);
                    m.SetFloat("_Blend", additive ? 2f : 0f);
                    m.SetOverrideTag("RenderType", "Transparent");
                    m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    m.SetInt("_DstBlend", (int)(additive ? UnityEngine.Rendering.BlendMode.One : UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha));
                    m.SetInt("_ZWrite", 0);
                    m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                    if (additive) m.EnableKeyword("_BLENDMODE_ADD");
                    m.renderQueue = 3100;
                }
            }
            catch { }
            // Cached even if a property call threw, which can leave a partly set up material.
            Mats[key] = m;
            return m;
        }

        // ---- player & camera ----

        public static Transform Cam()
        {
            try
            {
                // Falls back to Camera.main, then null, when the game's player camera isn't
                // available.
                var pc = Il2CppScheduleOne.DevUtilities.PlayerSingleton<Il2CppScheduleOne.PlayerScripts.PlayerCamera>.Instance;
                if (pc != null && pc.Camera != null) return pc.Camera.transform;
            }
            catch { }
            Camera c = Camera.main;
            return c != null ? c.transform : null;
        }

        public static Vector3 PlayerPos()
        {
            try
            {
                var p = Il2CppScheduleOne.PlayerScripts.Player.Local;
                if (p != null) return p.transform.position;
            }
            catch { }
            // Returns the origin when there is no local player or the lookup throws.
            return Vector3.zero;
        }

        // Finds a bone by name, searching depth-first down the hierarchy.
        public static Transform Bone(Transform root, string name)
        {
            // Pre-order search: the root itself is checked first and the first match in child
            // order wins.
            if (root == null) return null;
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform f = Bone(root.GetChild(i), name);
                if (f != null) return f;
            }
            return null;
        }

        // ---- our own parts ----

        // A primitive that carries our materials, without a collider unless asked for one.
        public static GameObject Prim(PrimitiveType type, Transform parent, Vector3 pos, Vector3 scale,
            Material m, Vector3? euler = null, bool collider = false, string name = null)
        {
            GameObject g = GameObject.CreatePrimitive(type);
            if (!collider)
            {
                Collider c = g.GetComponent<Collider>();
                // DestroyImmediate removes the collider at once, before the object is parented or
                // takes part in physics.
                if (c != null) Object.DestroyImmediate(c);
            }
            if (name != null) g.name = name;
            // Passing false keeps pos, rotation and scale local to parent.
            g.transform.SetParent(parent, false);
            g.transform.localPosition = pos;
            g.transform.localRotation = euler.HasValue ? Quaternion.Euler(euler.Value) : Quaternion.identity;
            g.transform.localScale = scale;
            var mr = g.GetComponent<MeshRenderer>();
            if (mr != null) mr.sharedMaterial = m;
            return g;
        }

        // Switch off shadows on a whole part.
        public static void NoShadows(GameObject go)
        {
            try
            {
                // Inactive children are included.
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
                {
                    r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    r.receiveShadows = false;
                }
            }
            catch { }
        }

        // Removes every collider from an object and its children.
        public static void StripColliders(GameObject go)
        {
            try
            {
                // Destroy is deferred to the end of the frame, so the colliders still exist until
                // then.
                foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) Object.Destroy(c);
            }
            catch { }
        }

        // ---- models (embedded GLB) ----

        // Templates live here and never leave — every copy we hand out is an Instantiate of one.
        private static GameObject _templates;
        /// <summary>
        /// Created inactive and with DontDestroyOnLoad, so templates under it never render and
        /// survive scene changes.
        /// </summary>
        private static Transform TemplateRoot
        {
            get
            {
                if (_templates == null)
                {
                    _templates = new GameObject("EOTW_Templates");
                    _templates.SetActive(false);
                    Object.DontDestroyOnLoad(_templates);
                }
                return _templates.transform;
            }
        }

        public static GameObject Model(string name, Transform parent, bool solid = true)
        {
            if (Missing.Contains(name)) return null;
            if (!Templates.TryGetValue(name, out GameObject tmpl) || tmpl == null)
            {
                // A failed load records the name in Missing and returns null.
                try { tmpl = GltfLoader.LoadEmbedded(name + ".glb", TemplateRoot); }
                catch (System.Exception e)
                {
                    Missing.Add(name);
                    EotwCore.Warn("Model " + name + ": " + e.Message);
                    return null;
                }
                Templates[name] = tmpl;
            }
            // The copy is activated even though its template sits under the inactive root.
            GameObject go = Object.Instantiate(tmpl, parent);
            go.name = "EOTW_" + name;
            go.SetActive(true);
            if (solid) AddBox(go);
            return go;
        }

        /// <summary>
        /// Fits one BoxCollider around all meshes in the model's own space: each mesh's 8 local
        /// bounding-box corners are moved into root space and merged. Bit i picks the sign per
        /// axis, e.g. i = 5 (bits 1 and 4) is the +x, −y, +z corner. A model with no mesh gets no
        /// collider.
        /// </summary>
        private static void AddBox(GameObject go)
        {
            try
            {
                Transform root = go.transform;
                bool any = false;
                Bounds b = default;
                foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
                {
                    Mesh m = mf != null ? mf.sharedMesh : null;
                    if (m == null) continue;
                    Bounds lb = m.bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 c = lb.center + Vector3.Scale(lb.extents, new Vector3(
                            (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        Vector3 p = root.InverseTransformPoint(mf.transform.TransformPoint(c));
                        // The first corner seeds a zero-size box, so the default box at the origin
                        // isn't merged in.
                        if (!any) { b = new Bounds(p, Vector3.zero); any = true; }
                        else b.Encapsulate(p);
                    }
                }
                if (!any) return;
                var col = go.AddComponent<BoxCollider>();
                col.center = b.center;
                col.size = b.size;
            }
            catch { }
        }

        // A copy containing the named node as a root — used for single car parts.
        public static GameObject Part(string file, string node, Transform parent = null)
        {
            // The full model loads without a collider since only one node is kept.
            GameObject all = Model(file, null, false);
            if (all == null) return null;
            Transform pick = null;
            foreach (Transform t in all.GetComponentsInChildren<Transform>(true))
                if (t != all.transform && t.name.StartsWith(node, System.StringComparison.OrdinalIgnoreCase)) { pick = t; break; }
            if (pick == null) { Object.Destroy(all); return null; }
            // Detaching pick before the rest is destroyed keeps it alive; its local rotation and
            // scale stay, its position is zeroed under parent, or the scene root when parent is
            // null.
            pick.SetParent(parent, false);
            pick.localPosition = Vector3.zero;
            Object.Destroy(all);
            return pick.gameObject;
        }

        public static void Reset()
        {
            // Templates and Missing are kept, so models are not reloaded after Reset.
            Mats.Clear(); // template GameObjects are DDOL; dropping references is enough
        }
    }
}
