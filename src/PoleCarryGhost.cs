/*
 * Draws a see-through copy of each part on the held pole at the targeter's pose, and changes item
 * physics so that riding items skip their own fixed update. Draw reads the targeter's private
 * fields through Harmony field refs, gets the load from PoleCarry.Of, places each part with Place
 * and draws its renderers' meshes with the targeter's material. Shown, ShownFrame and Parts record
 * what the last drawing call produced. The step postfix hands each ItemRigidbody to
 * PoleCarry.AfterStep, and all of this runs only while PoleCarry.Active is set.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
    // Draws every part carried on the held pole, with the targeter's own material, at the place
    // it would take if the pole were put down at the targeter's pose.
    internal static class PoleGhost
    {
        /// <summary>
        /// These refs give direct read access to the targeter's private fields by name.
        /// </summary>
        private static readonly AccessTools.FieldRef<GoPointerTargeter, bool> active =
            AccessTools.FieldRefAccess<GoPointerTargeter, bool>("targeterActive");
        internal static readonly AccessTools.FieldRef<GoPointerTargeter, Mesh> activeMesh =
            AccessTools.FieldRefAccess<GoPointerTargeter, Mesh>("activeMesh");
        internal static readonly AccessTools.FieldRef<GoPointerTargeter, Vector3> activePos =
            AccessTools.FieldRefAccess<GoPointerTargeter, Vector3>("activePos");
        internal static readonly AccessTools.FieldRef<GoPointerTargeter, Quaternion> activeRot =
            AccessTools.FieldRefAccess<GoPointerTargeter, Quaternion>("activeRot");
        private static readonly AccessTools.FieldRef<GoPointerTargeter, Material> material =
            AccessTools.FieldRefAccess<GoPointerTargeter, Material>("targeterMaterial");

        // Diagnostic: every part shown in the last drawn frame with its pose, and how many
        // part meshes were drawn.
        internal static readonly List<KeyValuePair<ShipItem, Pose>> Shown =
            new List<KeyValuePair<ShipItem, Pose>>();
        internal static int ShownFrame = -1;
        internal static int Parts;
        private static readonly List<Renderer> renderers = new List<Renderer>();

        // The pose this part is drawn at: where the store put it on the pole, or, hung, off the
        // part it hangs from.
        internal static Pose Place(PoleCarry.Load load, PoleCarry.Thing t, Pose pole)
        {
            // The offset and turn are relative to the pole, so with the pole at (0,1,0) and no
            // rotation, at (0.5,0,0) lands at (0.5,1,0).
            if (!t.hung) return new Pose(pole.position + pole.rotation * t.at, pole.rotation * t.turn);
            return Hung(load, t, pole);
        }

        // A hung part keeps its world offset from its hook, moved to where the hook sits on the pole.
        private static Pose Hung(PoleCarry.Load load, PoleCarry.Thing t, Pose pole)
        {
            // hookThing is the unhung thing that is the hook. If the hook isn't one, the pole's own
            // position stands in for it.
            PoleCarry.Thing hookThing = load.things.Find(h => h.item == t.hook && !h.hung);
            Transform item = t.item.transform, hook = t.hook.transform;
            // The part keeps its current world rotation and doesn't turn with the pole. With the
            // hook's thing at (1,0,0) on an unrotated pole at the origin, a part 0.2 below its
            // hook lands at (1,-0.2,0).
            return new Pose((hookThing != null ? pole.position + pole.rotation * hookThing.at : pole.position)
                + (item.position - hook.position), item.rotation);
        }

        internal static void Draw(GoPointerTargeter targeter)
        {
            // Stops when the mod is off, the targeter is gone or it isn't aiming.
            if (!PoleCarry.Active || !targeter || !active(targeter)) return;

            GoPointer gp = targeter.GetComponent<GoPointer>();
            var pole = gp ? gp.GetHeldItem() as ShipItem : null;
            PoleCarry.Load load = PoleCarry.Of(pole);
            if (load == null || load.things.Count == 0) return;

            MeshFilter f = pole.GetComponent<MeshFilter>();
            Material m = material(targeter);
            // Draws only while the targeter is previewing this very pole's mesh.
            if (!f || activeMesh(targeter) != f.sharedMesh || !m) return;

            Pose pose = new Pose(activePos(targeter), activeRot(targeter));
            // Early returns leave the previous list in place, so ShownFrame tells which frame
            // Shown belongs to.
            Shown.Clear();
            ShownFrame = UnityEngine.Time.frameCount;
            Parts = 0;
            foreach (PoleCarry.Thing t in load.things)
            {
                // Skips destroyed items, and hung items whose hook is gone.
                if (!t.item || (t.hung && !t.hook)) continue;
                Pose part = Place(load, t, pose);
                Shown.Add(new KeyValuePair<ShipItem, Pose>(t.item, part));
                // toPart carries the item's current world space to its ghost pose, so each child
                // renderer keeps its offset from the item.
                Matrix4x4 toPart = Matrix4x4.TRS(part.position, part.rotation, Vector3.one)
                    * t.item.transform.worldToLocalMatrix;
                t.item.GetComponentsInChildren(false, renderers);
                // The shared list is refilled for each part, and false leaves out inactive
                // children.
                foreach (Renderer r in renderers)
                {
                    if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
                    // Skinned meshes are drawn from their shared mesh, and renderers of other
                    // kinds are skipped.
                    Mesh mesh = r is SkinnedMeshRenderer s ? s.sharedMesh
                        : r is MeshRenderer ? r.GetComponent<MeshFilter>()?.sharedMesh : null;
                    if (!mesh) continue;
                    Matrix4x4 at = toPart * r.transform.localToWorldMatrix;
                    // There is one draw per submesh, all with the targeter's single material on
                    // layer 0.
                    for (int i = 0; i < mesh.subMeshCount; i++)
                        Graphics.DrawMesh(mesh, at, m, 0, null, i);
                    // Counts renderers drawn, not submeshes.
                    Parts++;
                }
            }
        }
    }

    internal static class PoleCarryStepPatch
    {
        internal static void Postfix(ItemRigidbody __instance)
        {
            // Hands every rigidbody step to PoleCarry while the mod is active.
            if (PoleCarry.Active) PoleCarry.AfterStep(__instance);
        }
    }

    // An item riding on the pole skips its own fixed update.
    [HarmonyPatch(typeof(ShipItem), "ExtraFixedUpdate")]
    internal static class PoleCarryBoardPatch
    {
        private static bool Prefix(ShipItem __instance)
        {
            // Returning false makes Harmony skip the original update, so it is skipped only while
            // the mod is active and the item rides.
            return !PoleCarry.Active || !PoleCarry.Riding(__instance);
        }
    }
}
