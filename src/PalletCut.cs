/*
 * Axe cutting of pallets works in phases around the stock chop. Begin runs after the axe's
 * alt-activate and stores a cuttable, unnailed, empty pallet as the axe's chopped item. When the
 * chop fires, Cut spawns and saves the pieces and leaves the old pallet in the shared pending
 * record. Finish runs from a finalizer and either boards the pieces onto the boat or destroys the
 * old pallet. LastCut and LastPieces keep the most recent result.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
    // Wood pallets cut with the axe into two half pallets, half pallets into five wood planks.
    internal static class PalletCut
    {
        internal const string NailedNotice = "Un-nail the pallet before cutting it";
        internal const string LoadedNotice = "Take the cargo off the pallet before cutting it";

        /// <summary>
        /// Reflective access to the axe's currentlyChoppedItem; Begin writes the pallet here so the
        /// axe treats it as the item being chopped.
        /// </summary>
        internal static readonly HarmonyLib.AccessTools.FieldRef<ShipItemAxe, ShipItem> Chopped
            = HarmonyLib.AccessTools.FieldRefAccess<ShipItemAxe, ShipItem>("currentlyChoppedItem");

        /// <summary>
        /// Written by Cut and consumed by Finish. Cut clears it first, so a refused cut leaves
        /// Finish nothing to do.
        /// </summary>
        private static Pending pending;

        internal static ShipItem LastCut;
        internal static List<ShipItem> LastPieces;

        /// <summary>
        /// A pallet qualifies only when it is sold, not held and not in an inventory slot (slot
        /// -1). A half pallet also needs WoodPlanks registered, because it turns into planks.
        /// </summary>
        internal static bool Cuttable(ShipItem item)
        {
            return WoodPallets.IsPallet(item) && item.sold && !item.held
                   && item.GetCurrentInventorySlot() == -1
                   && (!WoodPallets.IsHalf(item) || WoodPlanks.Registered);
        }

        internal static bool Hatchet(ShipItem held)
        {
            return held is ShipItemAxe && held.sold;
        }

        /// <summary>
        /// Returns the notice that blocks a cut, or null if none. Nailed is checked before loaded,
        /// and the load is queried with the same arguments (false, 0.02f) that PalletMark uses.
        /// </summary>
        internal static string BlockReason(ShipItem pallet)
        {
            if (pallet.nailed)
                return NailedNotice;

            return WoodPallets.Loaded(pallet, false, WoodPallets.SlotMatch).Count > 0 ? LoadedNotice : null;
        }

        /// <summary>
        /// Cut repeats these checks when the chop actually happens, so this step only decides
        /// whether the axe starts chopping the pallet.
        /// </summary>
        internal static void Begin(ShipItemAxe axe)
        {
            if (!axe || !axe.sold || !axe.held || !GameState.playing)
                return;

            var pallet = axe.held.GetPointedAtItem();

            if (!Cuttable(pallet))
                return;

            string block = BlockReason(pallet);

            if (block != null)
            {
                Notice.Show(block);
                return;
            }

            Chopped(axe) = pallet;
        }

        /// <summary>
        /// True only when the item has a rigidbody whose body has a nonzero velocity; the chop
        /// patch leaves moving pallets to the stock chop.
        /// </summary>
        internal static bool Moving(ShipItem item)
        {
            var rb = item.GetItemRigidbody();
            var body = rb ? rb.GetBody() : null;

            return body && body.velocity != Vector3.zero;
        }

        internal static void Cut(ShipItem pallet)
        {
            // Cleared before any check, so an early return can never leave Finish with a stale
            // record.
            pending = null;

            if (!GameState.playing || !Cuttable(pallet))
                return;

            string block = BlockReason(pallet);

            if (block != null)
            {
                Notice.Show(block);
                return;
            }

            UISoundPlayer.instance.PlayUISound(UISounds.saw, 1f, 0.25f);

            bool half = WoodPallets.IsHalf(pallet);

            var boat = pallet.currentActualBoat;
            Collider boatCollider = null;

            // The boat collider is read by name. If the field is missing, boatCollider stays null and
            // Finish falls back to destroying the pallet instead of boarding.
            if (boat)
            {
                try
                {
                    boatCollider = Fields.Get<Collider>(pallet, "currentBoatCollider");
                }
                catch (System.MissingFieldException)
                {
                }
            }

            // Pieces get the pallet's parent. If the pallet sits at the root, they go under the
            // floating-origin object, or under null if that is absent too.
            var parent = pallet.transform.parent
                         ? pallet.transform.parent
                         : (FloatingOriginManager.instance ? FloatingOriginManager.instance.transform : null);

            // A whole pallet yields two half poses and a half yields five plank poses; each entry
            // also carries the plank look index.
            var poses = half ? PlankPoses(pallet) : HalfPoses(pallet);

            WoodPlanks.Retire(pallet);

            var pieces = new List<ShipItem>(poses.Count);

            foreach (var (pose, index) in poses)
            {
                // Halves are cloned from the pallet template and planks from the plank template,
                // each at its computed world pose.
                var twin = Object.Instantiate(half ? WoodPlanks.PlankTemplate : WoodPallets.Template,
                                              pose.position, pose.rotation, parent);
                var piece = twin.GetComponent<ShipItem>();

                piece.sold = true;
                piece.amount = 0f;

                // Planks take the plank config and the look for their index (0 to 4); halves are
                // marked through SetHalf.
                if (half)
                {
                    PlankLooks.TakeConfig(piece);
                    WoodPlanks.SetLook(piece, index);
                }
                else
                {
                    WoodPallets.SetHalf(piece);
                }

                // Each piece registers for saving before the old pallet is gone.
                twin.GetComponent<SaveablePrefab>().RegisterToSave();
                pieces.Add(piece);
            }

            // The old pallet is not destroyed here; Finish either destroys it or passes it to
            // WoodPlanks.Board after the stock chop returns.
            pending = new Pending {old = pallet, pieces = pieces, boat = boat, embark = boatCollider};

            LastCut = pallet;
            LastPieces = pieces;

            Plugin.Log?.LogInfo(half
                ? $"Half pallet cut into {pieces.Count} wood planks{(boat ? " aboard." : ".")}"
                : $"Wood pallet cut into two half pallets{(boat ? " aboard." : ".")}");
        }

        // Aboard a boat the pieces are boarded at their poses relative to it; otherwise the old pallet goes.
        internal static void Finish()
        {
            var p = pending;
            pending = null;

            if (p == null)
                return;

            if (p.boat && p.embark && Plugin.Instance)
            {
                // Converts poses into boat-local space: position through InverseTransformPoint,
                // and rotation as the inverse boat rotation times the world rotation. A destroyed
                // piece gets a default pose, so the indexes still line up with pieces.
                var poses = p.pieces.Select(x => x
                                                    ? new Pose(p.boat.InverseTransformPoint(x.transform.position),
                                                               Quaternion.Inverse(p.boat.rotation) * x.transform.rotation)
                                                    : default).ToList();

                // Boarding runs as a coroutine on the plugin, and the old pallet is handed over
                // instead of being destroyed here.
                Plugin.Instance.StartCoroutine(WoodPlanks.Board(p.old, p.pieces, poses, p.boat, p.embark));
                return;
            }

            if (p.old)
                p.old.DestroyItem();
        }

        /// <summary>
        /// Places two halves 0.325 either side of centre along the pallet's local z, at
        /// (0,0,-0.325) and (0,0,0.325). The positive-side half is turned 180° about y to mirror
        /// the other. Bin is always 0.
        /// </summary>
        internal static List<(Pose Pose, int Bin)> HalfPoses(ShipItem pallet)
        {
            var t = pallet.transform;
            var poses = new List<(Pose, int)>();

            foreach (int sign in new[] {-1, 1})
                poses.Add((new Pose(t.TransformPoint(new Vector3(0f, 0f, sign * 0.325f)),
                                    t.rotation * (sign < 0 ? Quaternion.identity : Quaternion.Euler(0f, 180f, 0f))),
                           0));

            return poses;
        }

        /// <summary>
        /// Places five planks 0.155 apart along local z, centred on the half: bin 0 at -0.31, bin 2
        /// at 0 and bin 4 at +0.31, each raised 0.002. The rotation points plank forward down, with
        /// plank up along the half's forward. Subtracting the rotated x/y of each mesh's bounds
        /// centre puts the mesh, rather than its pivot, on the slot. Without meshes this offset is
        /// zero.
        /// </summary>
        internal static List<(Pose Pose, int Bin)> PlankPoses(ShipItem half)
        {
            var t = half.transform;
            var poses = new List<(Pose, int)>();

            var rotation = t.rotation * Quaternion.LookRotation(Vector3.down, Vector3.forward);

            for (int bin = 0; bin < Rules.HalfPlanks; ++bin)
            {
                var center = WoodPlanks.PlankMeshes != null
                    ? WoodPlanks.PlankMeshes[bin].bounds.center
                    : Vector3.zero;

                var slot = t.TransformPoint(new Vector3(0f, 0.002f, (bin - 2f) * 0.155f));

                poses.Add((new Pose(slot - rotation * new Vector3(center.x, center.y, 0f), rotation), bin));
            }

            return poses;
        }

        /// <summary>
        /// Hand-off record from Cut to Finish: the old pallet, its new pieces, and the boat
        /// transform with its collider, which is null when the field was not found.
        /// </summary>
        private sealed class Pending
        {
            internal ShipItem old;
            internal List<ShipItem> pieces;
            internal Transform boat;
            internal Collider embark;
        }
    }
}
