/*
 * Dresses an actor for its side by tinting its skin, scaling brutes and parenting extra objects to
 * avatar bones, and undoes all of it again. Apply always calls Remove first and records OrigScale
 * before any scaling, so calling it twice replaces the look instead of stacking it. Mask and Gore
 * place pieces through On, which sizes them from OrigScale and pushes them into the actor's Gear
 * list, while Band builds and tracks its cylinder itself. Remove destroys everything in Gear and
 * then restores the saved skin colour and OrigScale. Parts come from the gear bundle through
 * Gfx.Part, with primitive-built replacements for masks and chest gore when a part is missing.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace EndOfTheWorld
{
    // What an actor looks like for its side: zombies get a pale skin and gore, killers a mask, rioters
    // mostly a bandana, survivors and allies a coloured armband. Everything added is kept in the actor's
    // gear so Remove can take it off again and put the skin and scale back.
    internal static class Looks
    {
        /// <summary>
        /// Indexed by the actor's seed modulo 4: seed 6 gives 6 % 4 = 2, the third entry.
        /// </summary>
        private static readonly Color[] ZombieSkins =
        {
            new Color(0.52f, 0.58f, 0.47f), new Color(0.6f, 0.63f, 0.6f),
            new Color(0.47f, 0.47f, 0.5f), new Color(0.56f, 0.52f, 0.44f),
        };
        /// <summary>
        /// Offsets are in the body's frame: On rotates them by the body rotation before adding them
        /// to the bone position, so the z part always points along the body's forward axis.
        /// </summary>
        public static Vector3 HeadOffset = new Vector3(0f, 0.075f, 0.02f);
        public static Vector3 ChestOffset = new Vector3(0f, 0.02f, 0f);

        public static void Apply(Actor a)
        {
            if (a?.Npc == null) return;
            // Remove runs first so a repeat Apply swaps the look rather than adding a second mask
            // or armband, and so the scale is back at OrigScale before it is read below.
            Remove(a);
            var npc = a.Npc;
            // Scales of 0.1 or less, or a failed read, count as 1; Remove and On both rely on
            // OrigScale being above 0.1.
            try { a.OrigScale = npc.Scale > 0.1f ? npc.Scale : 1f; }
            catch { a.OrigScale = 1f; }
            try
            {
                // A null id gives seed 0, so every such actor gets the first zombie skin, the sack
                // mask as a killer and no bandana as a rioter.
                int seed = Mathf.Abs(a.Id?.GetHashCode() ?? 0);
                switch (a.Side)
                {
                    case Side.Zombie:
                        Skin(a, ZombieSkins[seed % ZombieSkins.Length]);
                        Gore(a);
                        if (a.Kind == Kind.Brute)
                            try { npc.SetScale(a.OrigScale * 1.14f); } catch { }
                        break;
                    case Side.Killer:
                        // Leaders always get MaskLeader; the rest split on seed % 3, so seed 7
                        // gives 1 and MaskPlate.
                        string mask = a.Kind == Kind.Leader ? "MaskLeader" : (seed % 3) switch
                        {
                            0 => "MaskSack",
                            1 => "MaskPlate",
                            _ => "MaskGas",
                        };
                        Mask(a, mask);
                        break;
                    case Side.Rioter:
                        // Seeds divisible by 3 stay bare, so about two rioters in three wear a
                        // bandana.
                        if (seed % 3 != 0) Mask(a, "Bandana");
                        break;
                    case Side.Survivor:
                        Band(a, new Color(0.95f, 0.8f, 0.15f));
                        break;
                    case Side.Ally:
                        Band(a, new Color(0.2f, 0.85f, 0.35f));
                        break;
                }
            }
            catch (System.Exception e) { EotwCore.ErrorOnce("looks", e); }
        }

        public static void Remove(Actor a)
        {
            if (a == null) return;
            // Gear is cleared after the loop even when a Destroy call throws, so no entry is
            // destroyed a second time on the next Remove.
            foreach (var g in a.Gear)
                try { if (g != null) Object.Destroy(g); } catch { }
            a.Gear.Clear();
            // Gear cleanup works without an NPC; restoring skin and scale needs one.
            if (a.Npc == null) return;
            try { if (a.SkinSaved) a.Npc.Avatar.Appearance.SetSkinColor(a.Skin); } catch { }
            try
            {
                // Only resets when OrigScale is usable and the current scale has drifted by more
                // than 0.01.
                if (a.OrigScale > 0.1f && Mathf.Abs(a.Npc.Scale - a.OrigScale) > 0.01f)
                    a.Npc.SetScale(a.OrigScale);
            }
            catch { }
        }

        private static void Skin(Actor a, Color c)
        {
            try { a.Npc.Avatar.Appearance.SetSkinColor(c); } catch { }
        }

        /// <summary>
        /// Prefers the avatar's transform for bone lookups, falls back to the NPC's own, and
        /// returns null on any exception.
        /// </summary>
        private static Transform Root(Actor a)
        {
            try { return a.Npc.Avatar != null ? a.Npc.Avatar.transform : a.Npc.transform; }
            catch { return null; }
        }

        // Puts a piece on a bone, facing the way the body faces, and keeps it in the actor's gear.
        private static GameObject On(Actor a, Transform bone, GameObject piece, Vector3 offset)
        {
            // A missing bone still consumes the piece: it is destroyed so no loose object is left
            // in the scene.
            if (piece == null || bone == null)
            {
                if (piece != null) Object.Destroy(piece);
                return null;
            }
            Transform body = a.Npc.transform;
            Gfx.StripColliders(piece);
            Gfx.NoShadows(piece);
            // Detached first so rotation and position are set in world space; SetParent with
            // worldPositionStays true then keeps that pose while following the bone.
            piece.transform.SetParent(null, false);
            piece.transform.rotation = body.rotation;
            piece.transform.position = bone.position + body.rotation * offset;
            // Gear follows the pre-brute size but never drops below 0.5, so an actor with
            // OrigScale 0.3 still gets half-size pieces.
            piece.transform.localScale = Vector3.one * Mathf.Max(0.5f, a.OrigScale);
            piece.transform.SetParent(bone, true);
            a.Gear.Add(piece);
            return piece;
        }

        private static void Mask(Actor a, string which)
        {
            // Without a Head bone nothing is built, so no replacement object is created for
            // nothing.
            Transform head = Gfx.Bone(Root(a), "Head");
            if (head == null) return;
            // A part missing from the bundle falls through to a primitive mask built for the same
            // name.
            GameObject piece = Gfx.Part("eotw_gear", which) ?? FallbackMask(which);
            On(a, head, piece, HeadOffset);
        }

        // Built from primitives when the gear bundle has no such part.
        private static GameObject FallbackMask(string which)
        {
            var go = new GameObject("EOTW_Mask");
            // Any name not listed, MaskGas included, takes the final dark colour.
            Color col = which == "MaskSack" ? new Color(0.55f, 0.45f, 0.3f)
                : which == "MaskPlate" ? new Color(0.35f, 0.35f, 0.37f)
                : which == "MaskLeader" ? new Color(0.85f, 0.85f, 0.8f)
                : which == "Bandana" ? new Color(0.6f, 0.1f, 0.1f)
                : new Color(0.12f, 0.13f, 0.12f);
            // The material name is keyed by mask kind; MaskPlate alone passes 0.6 as the third Mat
            // argument.
            Material mat = Gfx.Mat("mask_" + which, col, which == "MaskPlate" ? 0.6f : 0f, 0.3f);
            // The bandana is a thin cube low and in front of the head; every other mask is a
            // flattened sphere pushed forward.
            if (which == "Bandana")
                Gfx.Prim(PrimitiveType.Cube, go.transform, new Vector3(0f, -0.05f, 0.1f), new Vector3(0.2f, 0.1f, 0.04f), mat);
            else
                Gfx.Prim(PrimitiveType.Sphere, go.transform, new Vector3(0f, 0f, 0.06f), new Vector3(0.2f, 0.25f, 0.12f), mat);
            Material eye = Gfx.Mat("mask_eye", Color.black, 0f, 0.3f);
            if (which != "Bandana")
            {
                // Two black eye patches sit 4 cm either side of centre at the sphere's front
                // surface.
                Gfx.Prim(PrimitiveType.Sphere, go.transform, new Vector3(-0.04f, 0.03f, 0.12f), new Vector3(0.035f, 0.03f, 0.02f), eye);
                Gfx.Prim(PrimitiveType.Sphere, go.transform, new Vector3(0.04f, 0.03f, 0.12f), new Vector3(0.035f, 0.03f, 0.02f), eye);
            }
            return go;
        }

        private static void Gore(Actor a)
        {
            Transform root = Root(a);
            // Takes the first of Spine2, Spine1 and Chest that exists.
            Transform chest = Gfx.Bone(root, "Spine2") ?? Gfx.Bone(root, "Spine1") ?? Gfx.Bone(root, "Chest");
            Transform head = Gfx.Bone(root, "Head");
            // Same seed as Apply: seed 5 gives GoreChestB (odd), no face gore (5 % 3 = 2) and rags
            // (odd).
            int seed = Mathf.Abs(a.Id?.GetHashCode() ?? 0);
            if (chest != null)
                On(a, chest, Gfx.Part("eotw_gear", seed % 2 == 0 ? "GoreChestA" : "GoreChestB") ?? FallbackGore(0.3f), ChestOffset);
            if (head != null && seed % 3 != 2)
                On(a, head, Gfx.Part("eotw_gear", "GoreFace"), HeadOffset);
            Transform hips = a.Npc.Avatar != null ? a.Npc.Avatar.HipBone : null;
            // Brutes always get rags on the hip bone, other zombies only on odd seeds.
            if (hips != null && (a.Kind == Kind.Brute || seed % 2 == 1))
                On(a, hips, Gfx.Part("eotw_gear", "Rags"), Vector3.zero);
        }

        private static GameObject FallbackGore(float size)
        {
            var go = new GameObject("EOTW_Gore");
            Material blood = Gfx.Mat("blood", new Color(0.28f, 0.02f, 0.02f), 0f, 0.6f);
            // With size 0.3 the two splashes are 0.18 by 0.15 and 0.09 by 0.12, tilted 20 and -35
            // degrees about z.
            Gfx.Prim(PrimitiveType.Cube, go.transform, new Vector3(0.03f, 0.02f, 0.135f), new Vector3(size * 0.6f, size * 0.5f, 0.01f), blood, new Vector3(0f, 0f, 20f));
            Gfx.Prim(PrimitiveType.Cube, go.transform, new Vector3(-0.05f, -0.08f, 0.13f), new Vector3(size * 0.3f, size * 0.4f, 0.01f), blood, new Vector3(0f, 0f, -35f));
            return go;
        }

        // A coloured ring around the upper left arm.
        private static void Band(Actor a, Color c)
        {
            try
            {
                var av = a.Npc.Avatar;
                if (av == null || av.LeftShoulder == null) return;
                // Takes the shoulder's first child as the upper arm and that bone's first child as
                // the next joint; if either is missing the method ends quietly.
                Transform upper = av.LeftShoulder.childCount > 0 ? av.LeftShoulder.GetChild(0) : null;
                if (upper == null || upper.childCount == 0) return;
                Transform lower = upper.GetChild(0);
                Vector3 from = upper.position;
                Vector3 dir = lower.position - from;
                // A segment shorter than 2 cm (0.0004 squared) gives no usable direction for the
                // rotation.
                if (dir.sqrMagnitude < 0.0004f) return;

                GameObject band = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                band.name = "EOTW_Armband";
                var col = band.GetComponent<Collider>();
                // The collider is removed so the band does not collide or catch raycasts.
                if (col != null) Object.Destroy(col);
                // Placed 40% of the way from the upper arm toward the next joint, with the
                // cylinder's up axis laid along the arm.
                band.transform.position = from + dir * 0.4f;
                band.transform.rotation = Quaternion.FromToRotation(Vector3.up, dir.normalized);
                band.transform.localScale = new Vector3(0.115f, 0.035f, 0.115f);
                band.transform.SetParent(upper, true);
                var r = band.GetComponent<Renderer>();
                // The name is built from 0-255 channel values, so the survivor yellow becomes
                // band_242_204_38 and each colour always gets the same name.
                r.sharedMaterial = Gfx.Mat($"band_{(int)(c.r * 255f)}_{(int)(c.g * 255f)}_{(int)(c.b * 255f)}", c, 0f, 0.35f);
                r.shadowCastingMode = ShadowCastingMode.Off;
                a.Gear.Add(band);
            }
            catch { }
        }
    }
}
