/*
 * Keeps groups of fixed items together on a wood pole or plank base so they move, float and drop
 * as one. On pick-up, a walk outward from the base over the saved scene collects nailed items that
 * ride it by the ride rule, and Form records each one's offset from the base. Each fixed step,
 * AfterStep and Follow set the riders at those offsets, and before each render the riders of held
 * groups are placed again. Chain and Steady derive reach, mass, center of mass and inertia from
 * the riders. The static maps loads, riding, ridingCopies and ignoredPairs must change together,
 * through Form, Unride, Remove and Prune. At save, each piece's role is packed into spare save
 * values; after loading, a coroutine rebuilds the groups once the load has been quiet for some
 * fixed steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using Crest;
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
    // Wood poles. A pole keeps the things on its base and the things stacked on
    // them together, and you carry the whole group.
    //
    // The lot is saved as a group: when it is loaded the pieces find each other
    // again.
    internal static class PoleCarry
    {
        /// <summary>
        /// Groups keyed by their base's rigidbody. Remove clears every key that points at a load,
        /// not only the base's own, and Rechain takes Distinct over the values for that reason.
        /// </summary>
        private static readonly Dictionary<ItemRigidbody, Load> loads = new Dictionary<ItemRigidbody, Load>();
        /// <summary>
        /// Every rider, hung ones included, mapped to its group. ridingCopies holds only the
        /// rigidbodies of riders laid out at an offset; hung things are never added to it.
        /// </summary>
        private static readonly Dictionary<ShipItem, Load> riding = new Dictionary<ShipItem, Load>();
        private static readonly HashSet<ItemRigidbody> ridingCopies = new HashSet<ItemRigidbody>();
        /// <summary>
        /// For each rider, a flat list of collider pairs whose collisions were switched off: the
        /// rider's collider at an even index and the base's at the next. Unride walks it two at a
        /// time to switch them back on.
        /// </summary>
        private static readonly Dictionary<ShipItem, List<Collider>> ignoredPairs = new Dictionary<ShipItem, List<Collider>>();
        /// <summary>
        /// Scratch lists that GetComponentsInChildren fills again on every call, so Ignore and
        /// AfterStep do not allocate each time.
        /// </summary>
        private static readonly List<Collider> riderColliders = new List<Collider>();
        private static readonly List<Collider> baseColliders = new List<Collider>();
        private static readonly List<Collider> copyColliders = new List<Collider>();
        /// <summary>
        /// Handles to non-public game members; ChangeShip and Render call them by reflection.
        /// </summary>
        private static readonly MethodInfo exitBoat = AccessTools.Method(typeof(ShipItem), "ExitBoat");
        private static readonly MethodInfo enterBoat = AccessTools.Method(typeof(ShipItem), "EnterBoat");
        private static readonly MethodInfo hangLate = AccessTools.Method(typeof(HangableItem), "LateUpdate");
        private static readonly AccessTools.FieldRef<ShipItem, Collider> boatCollider =
            AccessTools.FieldRefAccess<ShipItem, Collider>("currentBoatCollider");
        private static readonly AccessTools.FieldRef<HangableItem, Collider> currentHook =
            AccessTools.FieldRefAccess<HangableItem, Collider>("currentHook");

        /// <summary>
        /// Near is the touch tolerance used by the ride rules, the overlap padding in JoinOverlap
        /// and the end-to-end test in Chain. Straight is a cosine: a chained pole's axis must be
        /// within about 5 degrees of the base's axis (acos 0.996 ≈ 5.1°).
        /// </summary>
        internal const float Near = 0.02f;
        internal const float Straight = 0.996f;

        /// <summary>
        /// -1 can never equal Time.frameCount, so until the first withdrawal Stored does not match
        /// on the crate mark.
        /// </summary>
        private static int crateWithdrawnFrame = -1;
        private static ShipItem crateWithdrawn;

        // Things hung on a saved pole: they wait in these maps until the group
        // is formed again.
        private static readonly Dictionary<ShipItem, Rules.GroupRecord> pending
            = new Dictionary<ShipItem, Rules.GroupRecord>();
        /// <summary>
        /// Riders of groups that were held at save time. They are used once, by the next PickedUp
        /// of that base, through Recall.
        /// </summary>
        private static readonly Dictionary<ShipItem, List<Thing>> recalled
            = new Dictionary<ShipItem, List<Thing>>();

        /// <summary>
        /// One yield instruction reused for every step of RebuildLater.
        /// </summary>
        private static readonly WaitForFixedUpdate fixedStep = new WaitForFixedUpdate();

        /// <summary>
        /// Set once Render has been subscribed to onBeforeRender, so Hook never subscribes it
        /// twice.
        /// </summary>
        private static bool hooked;

        /// <summary>
        /// Joined returns at once while this is false.
        /// </summary>
        internal static bool Active => loads.Count > 0;
        internal static bool Riding(ShipItem item)
            => item != null && riding.ContainsKey(item);
        /// <summary>
        /// The base of the group an item rides, or null when it rides none.
        /// </summary>
        internal static ShipItem BaseOf(ShipItem item)
        {
            Load load;
            return item != null && riding.TryGetValue(item, out load) ? load.pole : null;
        }
        internal static Load Of(ShipItem pole)
            => pole != null && pole.itemRigidbodyC != null && loads.TryGetValue(pole.itemRigidbodyC, out Load load)
                ? load : null;
        /// <summary>
        /// When Of returns null, the lifted comparison null &gt; 0 is false, so a pole with no
        /// group does not carry.
        /// </summary>
        internal static bool Carries(ShipItem pole) => Of(pole)?.things.Count > 0;
        /// <summary>
        /// Scans every saved prefab for a fixed item other than rod that sits on one of its faces,
        /// or a nailed wood piece whose box rests on rod's box when both are boxed wood. Returns on
        /// the first match, and false when there is no save manager.
        /// </summary>
        internal static bool ThingsOn(ShipItem rod)
        {
            List<SaveablePrefab> prefabs = rod != null && SaveLoadManager.instance != null
                ? SaveLoadManager.instance.GetCurrentPrefabs() : null;
            if (prefabs == null) return false;
            Rules.RidePiece rodPiece = Piece(rod);
            foreach (SaveablePrefab saveable in prefabs)
            {
                ShipItem item = saveable != null ? saveable.GetComponent<ShipItem>() : null;
                if (item == null || item == rod || !Fixed(item)) continue;
                Rules.RidePiece p = Piece(item);
                if (Rules.FaceOn(rodPiece, p, Near)
                    || (p.nailed && rodPiece.boxed && p.boxed && (rodPiece.plank || rodPiece.pole) && (p.plank || p.pole)
                        && Rules.BoxRests(rodPiece.box, p.box, Near)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// With no group, the pole's own length and mass are used instead of the group's reach and
        /// mass.
        /// </summary>
        internal static float Reach(ShipItem pole)
            => Of(pole)?.reach ?? WoodPoles.Length(pole);
        internal static float Mass(ShipItem pole)
            => Of(pole)?.mass ?? pole.mass;

        // What things hung on a bare base follow: the base itself, or, for a
        // pole showing its held look, the "held look" child of it.
        private static Transform Frame(ShipItem pole)
        {
            Transform look = WoodPoles.ShowsHeldLook(pole)
                ? pole.transform.Find(WoodPoles.HeldLookName) : null;
            return look != null ? look : pole.transform;
        }

        // A saved thing counts as fixed when it is sold, not held, nailed or
        // hung on the wall, not in an inventory slot or a box and not in the
        // stove.
        private static bool Fixed(ShipItem item)
        {
            // A wall-mounted item counts only while its rigidbody is also attached.
            if (item == null || !item.sold || item.held ||
                item.itemRigidbodyC == null)
                return false;
            if (!(item.nailed || (item.wallAttachment && item.itemRigidbodyC.attached))) return false;
            if (item.itemRigidbodyC.GetCurrentInventorySlot() != null ||
                item.itemRigidbodyC.GetCurrentBox() != null) return false;
            if (item.itemRigidbodyC.inStove) return false;
            return true;
        }

        // A pole withdrawn from a crate is marked, so a withdrawal can be told
        // apart from a pick-up. The mark holds only through that one frame. The
        // scale check covers an item already sitting in a crate at the crate's
        // size.
        internal static void WithdrawnFromCrate(ShipItem pole)
        {
            crateWithdrawn = pole;
            crateWithdrawnFrame = Time.frameCount;
        }
        /// <summary>
        /// The crate mark is never cleared: it stops matching once Time.frameCount moves past the
        /// marked frame.
        /// </summary>
        internal static bool Stored(ShipItem pole)
            => pole.itemRigidbodyC.GetCurrentInventorySlot() != null ||
               pole.transform.localScale != Vector3.one ||
               (pole == crateWithdrawn && Time.frameCount == crateWithdrawnFrame);

        // Whether an item rides the pole, by the ride rule the whole mod
        // follows.
        internal static bool On(ShipItem pole, ShipItem item)
            => pole != null && item != null
               && Rules.Rides(Piece(pole), Piece(item), Settings.JoinSideBySide?.Value ?? true, Near);

        /// <summary>
        /// True for either of this mod's wood kinds. JoinFaces uses it to skip wood, and Joined to
        /// accept only wood as a group piece.
        /// </summary>
        internal static bool Wood(ShipItem item)
            => WoodPoles.IsPole(item) || WoodPlanks.IsPlank(item);

        // The measurements the pure rules work on: where the item stands and
        // which way it turns, its box, and for this mod's wood its length and
        // diameter or its plank shape.
        internal static Rules.RidePiece Piece(ShipItem item)
            => Piece(item, item.transform.position, item.transform.rotation);

        /// <summary>
        /// Builds the rule piece from the pose given, so a caller can pass a pose mapped onto the
        /// boat. An item with no BoxCollider gets a zero box, and boxed stays false. The index must
        /// match a kind whose registry is registered to be tagged plank or pole. For a pole, the
        /// radius and both half-sides take half the diameter: a diameter of 0.1 gives 0.05 for
        /// each. Other items keep only their pose and box.
        /// </summary>
        internal static Rules.RidePiece Piece(ShipItem item, Vector3 at, Quaternion turn)
        {
            BoxCollider box = item.GetComponent<BoxCollider>();
            Rules.RidePiece p = Rules.Ride(at, turn,
                box != null, box != null ? box.center : Vector3.zero,
                box != null ? box.size : Vector3.zero);
            int belongs = WoodPlanks.Index(item);
            p.plank = WoodPlanks.Registered && belongs == WoodPlanks.PlankIndex;
            p.pole = WoodPoles.Registered && belongs == WoodPoles.PoleIndex;
            p.nailed = item.nailed;
            if (p.pole)
            {
                p.rod = true;
                p.length = WoodPoles.Length(item);
                p.radius = p.halfSide = p.halfUp = WoodPoles.Diameter(item) / 2f;
            }
            else if (p.plank)
            {
                Rules.PlankShape shape = WoodPlanks.Shape(item);
                p.rod = shape.end;
                p.halfSide = Rules.PlankWidth(shape) / 2f;
                p.halfUp = Rules.PlankThick(shape.thick) / 2f;
            }
            return p;
        }

        internal static bool OnBox(ShipItem plank, ShipItem item)
            => plank != null && item != null && Rules.OnBoxFace(Piece(plank), Piece(item), Near);

        // The item a lamp hook's joint holds, while that item hangs; null
        // otherwise.
        private static ShipItem HungOn(ShipItem hook)
        {
            // Follows the hook's ConfigurableJoint to its connected body, then to that body's
            // ItemRigidbody and ShipItem. Any missing step, or an item that is not hanging, gives
            // null. Form and Joined use this to bring a hung item along with its hook.
            if (hook == null || hook.GetComponent<ShipItemLampHook>() == null ||
                hook.itemRigidbodyC == null) return null;
            ConfigurableJoint joint = hook.itemRigidbodyC.GetComponent<ConfigurableJoint>();
            Rigidbody connected = joint != null ? joint.connectedBody : null;
            ItemRigidbody target = connected != null ? connected.GetComponent<ItemRigidbody>() : null;
            ShipItem on = target != null ? target.GetShipItem() : null;
            var hanging = on != null ? on.GetComponent<HangableItem>() : null;
            return hanging != null && hanging.IsHanging() ? on : null;
        }

        // This hook is still the thing's, hanging from there by its boat hook
        // and not with something being picked up.
        private static bool StillHung(Thing t)
        {
            // Follow drops a hung thing as soon as this turns false: when it no longer hangs, its
            // hook is being held, or the hook's joint holds something else.
            var hanging = t.item != null ? t.item.GetComponent<HangableItem>() : null;
            return hanging != null && hanging.IsHanging() &&
                t.hook != null && !t.hook.held &&
                HungOn(t.hook) == t.item;
        }

        /// <summary>
        /// One rider. at and turn are offsets in the base's frame; Follow and Render turn them back
        /// into world poses. A hung thing keeps zero offsets, because its joint places it.
        /// </summary>
        internal sealed class Thing
        {
            internal ShipItem item;     // what rides; for a hung pair, the hung thing
            internal ShipItem hook;     // the boat hook of a hung pair (null when none)
            internal ShipItem via;      // the wood piece it is set on, so a group saved whole still records it; null for the pole itself
            internal Vector3 at;        // relative to the pole's frame (the hand)
            internal Quaternion turn;
            internal bool hung;         // held by its boat hook instead of the base
        }

        /// <summary>
        /// reach and mass are derived by Chain from the pole and the straight poles behind it; up
        /// is packed at save and decides which side floats up.
        /// </summary>
        internal sealed class Load
        {
            internal ShipItem pole;             // the base itself
            internal float reach;
            internal float mass;
            internal readonly List<Thing> things = new List<Thing>();
            internal bool steady;               // Steady has taken the rigidbody off its tensor
            internal Vector3 up;                // the side the pole is to rest with up, in its own frame; zero when it comes down however it was dealt
        }

        // A pole picked up from wherever it stood takes what is hung on it.
        internal static void PickedUp(ShipItem item)
        {
            // Leave comes first, so a piece riding another group quits that group before it
            // becomes a base of its own. Items that are not wood, not sold, have no rigidbody or
            // are stored carry nothing.
            Leave(item);
            if (!(WoodPoles.IsPole(item) || WoodPlanks.IsPlank(item))
                || !item.sold || item.itemRigidbodyC == null || Stored(item)) return;
            ShipItem pole = item;
            // Recall always consumes what was remembered for this base. If the base still has a
            // live group, that group's laid-out riders win instead, and Forget ends the old group
            // completely so Form can rebuild it.
            Prune();
            Load live = Of(pole);
            List<Thing> known = Recall(pole);
            if (live != null)
                known = live.things.Where(t => !t.hung && t.item != null).ToList();
            Forget(live);
            List<SaveablePrefab> prefabs = SaveLoadManager.instance != null
                ? SaveLoadManager.instance.GetCurrentPrefabs() : null;
            if (prefabs == null) return;
            // Every fixed saved item except the base, each taken once. index gives its position in
            // the parallel lists, and each ride piece is computed once for the walk below.
            var candidates = new List<ShipItem>();
            var candidateRides = new List<Rules.RidePiece>();
            var index = new Dictionary<ShipItem, int>();
            foreach (SaveablePrefab saveable in prefabs)
            {
                ShipItem candidate = saveable != null
                    ? saveable.GetComponent<ShipItem>() : null;
                if (candidate == pole || !Fixed(candidate) || index.ContainsKey(candidate)) continue;
                index[candidate] = candidates.Count;
                candidates.Add(candidate);
                candidateRides.Add(Piece(candidate));
            }
            Rules.RidePiece polePiece = Piece(pole);

            // Which saved things came off this very base before, walked back
            // through their wood pieces: a thing known that way rides again,
            // sitting where it was saved.
            var kept = new bool[candidates.Count];
            var keptVia = new ShipItem[candidates.Count];
            var order = new List<ShipItem>();
            var left = new List<ShipItem>();
            var settled = new Queue<int>();
            settled.Enqueue(-1);
            // Riders known from before are kept without a new ride test, with their recorded
            // piece, and go first in the order. Wood among them is queued so the walk can also
            // reach what stands on them.
            Dictionary<ShipItem, ShipItem> knownVia = KeptRiders(pole, known, index);
            if (knownVia != null)
            {
                for (int i = 0; i < candidates.Count; i++)
                    if (knownVia.TryGetValue(candidates[i], out ShipItem via))
                    {
                        kept[i] = true;
                        keptVia[i] = via;
                        order.Add(candidates[i]);
                        if (candidateRides[i].plank || candidateRides[i].pole) settled.Enqueue(i);
                    }
            }

            bool joinSideBySide = Settings.JoinSideBySide?.Value ?? true;
            // A breadth-first walk. Each dequeued piece is tested against every undecided
            // candidate, and each candidate is decided only once. Nailed riders join, and wood
            // riders are queued in turn; riders that are not nailed go to left. Example: base →
            // nailed plank P → cup nailed on P: the queue goes [-1], then [P]; P is set via the
            // base and the cup via P.
            while (settled.Count > 0)
            {
                int through = settled.Dequeue();
                ShipItem from = through < 0 ? pole : candidates[through];
                Rules.RidePiece piece = through < 0 ? polePiece : candidateRides[through];
                for (int i = 0; i < candidates.Count; i++)
                {
                    if (kept[i] || !Rules.Rides(piece, candidateRides[i], joinSideBySide, Near)) continue;
                    ShipItem candidate = candidates[i];
                    kept[i] = true;
                    if (candidate.nailed)
                    {
                        order.Add(candidate);
                        keptVia[i] = from;
                        if (candidateRides[i].plank || candidateRides[i].pole)
                            settled.Enqueue(i);
                    }
                    else left.Add(candidate);
                }
            }
            // Riders that are touching but not nailed leave any group they were in and are set
            // loose, so they fall away instead of being carried.
            foreach (ShipItem loose in left)
            {
                Leave(loose);
                loose.itemRigidbodyC.attached = false;
            }
            // Nothing locked on the base: no group is formed, and the pole is carried alone.
            if (order.Count == 0)
            {
                if (left.Count > 0)
                    Plugin.Log?.LogInfo("Wood pole picked up: " + left.Count
                        + " thing(s) on it not locked, let go.");
                return;
            }
            bool plank = WoodPlanks.IsPlank(pole);
            // The boat's up (the world up off a boat), expressed in the pole's own frame, tells
            // GroupUp which side is up. The second argument says whether this wood rests on a
            // chosen side.
            Load load = new Load { pole = pole, up = Rules.GroupUp(
                Quaternion.Inverse(pole.transform.rotation) * (pole.currentActualBoat != null
                    ? pole.currentActualBoat.up : Vector3.up),
                !Rules.FloatRightingOff(plank, plank && WoodPlanks.EndMode(pole))) };
            // links runs parallel to order: for each rider, the piece it sits on, as Form expects.
            var links = new List<ShipItem>(order.Count);
            foreach (ShipItem rider in order) links.Add(keptVia[index[rider]]);
            int hooks = Form(load, order, links);

            // Tarps tied on the things that came off this base are untied.
            int untied = 0;
            // Only when the tarp support is registered. Canvas tied to a carried rider is untied,
            // and each carried pole is reported to the tarp cloth as moved.
            if (WaterEntry.Tarps.Registered)
            {
                foreach (ShipItem rider in order)
                {
                    untied += WaterEntry.Tarps.UntieFrom(rider);
                    if (WoodPoles.IsPole(rider)) WaterEntry.TarpCloth.PoleMoved(rider, true);
                }
            }
            Plugin.Log?.LogInfo((WoodPlanks.IsPlank(pole) ? "Wood plank" : "Wood pole")
                + " picked up with " + order.Count + " locked thing(s) on it"
                + (hooks > 0 ? ", " + hooks + " hung on its hooks" : "")
                + (left.Count > 0 ? ", " + left.Count + " not locked let go" : "")
                + ", reach " + WoodPoles.Format(load.reach)
                + (untied > 0 ? "; " + untied + " canvas tarp(s) untied" : "") + ".");
        }

        // The things that should come off this base again, keyed by the items
        // the scene still holds, each with the piece of wood it was set on
        // (null for the base itself); null when there was nothing known from
        // before.
        private static Dictionary<ShipItem, ShipItem> KeptRiders(
            ShipItem pole, List<Thing> things, Dictionary<ShipItem, int> candidates)
        {
            // Encodes the remembered group for Rules.KeptRiders. through is -1 for a thing set on
            // the base, the index of its piece when that piece is in the group, and -2 otherwise.
            // A thing counts as nailed only if it is still nailed and still a fixed candidate.
            // Example: A on the base, B on A, C on an absent X gives through = [-1, 0, -2].
            if (things == null || things.Count == 0) return null;
            var inGroup = new Dictionary<ShipItem, int>();
            for (int i = 0; i < things.Count; i++) inGroup[things[i].item] = i;
            var through = new int[things.Count];
            var nailed = new bool[things.Count];
            for (int i = 0; i < things.Count; i++)
            {
                Thing t = things[i];
                nailed[i] = t.item.nailed && candidates.ContainsKey(t.item);
                through[i] = t.via == pole ? -1
                    : t.via != null && inGroup.TryGetValue(t.via, out int viaIndex) ? viaIndex : -2;
            }
            bool[] keeps = Rules.KeptRiders(through, nailed);
            var map = new Dictionary<ShipItem, ShipItem>();
            // Result keyed by rider, valued by its piece: null for a thing set on the base.
            for (int i = 0; i < things.Count; i++)
                if (keeps[i]) map[things[i].item] = things[i].via;
            return map;
        }

        // A group coming back up, from what was remembered of it; returns how
        // many of its things were hung again on their hooks afterwards.
        private static int Form(Load load, List<ShipItem> found, List<ShipItem> links)
        {
            // Offsets are taken against the base's own transform from the items' current world
            // poses, so each rider keeps the place it has now.
            ShipItem pole = load.pole;
            Transform frame = pole.transform;
            for (int i = 0; i < found.Count; i++)
            {
                ShipItem item = found[i];
                Leave(item);    // may already ride on a kept pole of its own
                load.things.Add(new Thing { item = item, via = links[i],
                    at = frame.InverseTransformPoint(item.transform.position),
                    turn = Quaternion.Inverse(frame.rotation) * item.transform.rotation });
                riding[item] = load;
                ridingCopies.Add(item.itemRigidbodyC);
                // Collisions with the base are switched off, so the rider's copy does not push
                // against the base it rides.
                Ignore(item, pole);
            }
            // A rider that is a lamp hook holding a hanging item brings that item along as a hung
            // thing. It is skipped when it is already one of this group's riders. Hung things get
            // no collider ignoring and no rigidbody entry.
            int hooked = 0;
            foreach (ShipItem item in found)
            {
                ShipItem on = HungOn(item);
                if (on == null) continue;
                if (!(riding.TryGetValue(on, out Load other) && other == load))
                {
                    Leave(on);  // another base's own, reformed first: give it back
                    load.things.Add(new Thing { item = on, hook = item, hung = true });
                    riding[on] = load;
                    hooked++;
                }
            }
            // Chain fills reach and mass and applies Steady. Only after that is the group
            // registered under the base's rigidbody, and Render is hooked.
            Chain(load);
            loads[pole.itemRigidbodyC] = load;
            Hook();
            return hooked;
        }

        // What is saved for this pole is remembered until it is fixed again.
        internal static int Waiting => pending.Count;
        internal static int Recalled(ShipItem pole)
            => pole != null && recalled.TryGetValue(pole, out List<Thing> things)
                ? things.Count : 0;

        /// <summary>
        /// 0 when the item has no SaveablePrefab. Group records use 0 to mean "none".
        /// </summary>
        private static int IdOf(ShipItem item)
        {
            SaveablePrefab s = item != null ? item.GetComponent<SaveablePrefab>() : null;
            return s != null ? s.instanceId : 0;
        }

        /// <summary>
        /// A group is written only while it has riders and its base is either held or lying loose.
        /// A base that is nailed or attached again is not saved as a group.
        /// </summary>
        private static bool Saved(Load load)
            => load != null && load.pole != null && load.pole.itemRigidbodyC != null
               && load.things.Count > 0
               && (load.pole.held
                   || !(load.pole.nailed || load.pole.itemRigidbodyC.attached));

        // A plank or pole lying on its own, not held, not nailed, not braced,
        // not in a group, a slot, a box or the stove, at its own scale.
        private static bool Unfixed(ShipItem item)
        {
            ItemRigidbody c = item != null ? item.itemRigidbodyC : null;
            return c != null && item.sold && !item.held
                   && !item.nailed && PoleBrace.Braced != item && !riding.ContainsKey(item)
                   && !loads.ContainsKey(c) && c.GetCurrentInventorySlot() == null
                   && c.GetCurrentBox() == null && !c.inStove
                   && item.transform.localScale == Vector3.one;
        }

        /// <summary>
        /// Taking the list removes it, so remembered riders are used once. Destroyed riders are
        /// dropped first.
        /// </summary>
        private static List<Thing> Recall(ShipItem pole)
        {
            if (recalled.Count == 0 || !recalled.TryGetValue(pole, out List<Thing> things)) return null;
            recalled.Remove(pole);
            things.RemoveAll(t => t.item == null);
            return things;
        }

        // A saved piece records the group it belongs to in its spare save
        // values, when those are still free; a rider and a held base are
        // saved where the hand shows them.
        internal static void WriteGroup(SaveablePrefab saveable, SavePrefabData data)
        {
            // Writes only when all three spare values are still zero, so other data kept there is
            // not overwritten. Kinds written: 1 rider, 2 loose base, 3 held base, 4 lone loose
            // wood.
            if (data.extraValue2 != 0f || data.extraValue3 != 0f || data.extraValue4 != 0f) return;
            ShipItem item = saveable.GetComponent<ShipItem>();
            if (item == null) return;
            var record = new Rules.GroupRecord();
            Transform frame = null;
            Thing mine = null;
            if (riding.TryGetValue(item, out Load load))
            {
                if (!Saved(load)) return;
                foreach (Thing t in load.things)
                    if (t.item == item && !t.hung) { mine = t; break; }
                if (mine == null) return;
                record.kind = 1;
                record.baseId = IdOf(load.pole);
                // linkId is 0 for a rider set on the base, the id of its piece when that piece is
                // a laid-out rider of the same group, and otherwise the rider's own id. Rebuild
                // reads its own id as "piece unknown".
                bool middle = mine.via != null && mine.via != load.pole
                    && load.things.Exists(t => t.item == mine.via && !t.hung);
                int middleId = middle ? IdOf(mine.via) : 0;
                record.linkId = mine.via == load.pole ? 0
                    : middleId > 0 ? middleId : IdOf(item);
                // A rider is saved where the group shows it (base frame times offset), not where
                // its rigidbody copy sits.
                frame = Frame(load.pole);
            }
            else
            {
                Load held = Of(item);
                if (held != null && held.pole == item)
                {
                    if (!Saved(held)) return;
                    record.kind = item.held ? 3 : 2;
                    record.up = Rules.UpCode(held.up);
                    if (item.held) frame = Frame(item);
                }
                else if (Unfixed(item) && !item.itemRigidbodyC.attached) record.kind = 4;
                else return;
            }
            // The record is packed even when no pose follows: loose bases and lone wood keep their
            // own saved pose.
            Rules.GroupWrite(record, out data.extraValue2, out data.extraValue3, out data.extraValue4);
            if (frame == null) return;
            // The saved pose is made relative to the parent object when the piece has one, and
            // otherwise taken in world space less the floating-origin offset. When the parent id
            // is set but cannot be found, the record stays and the pose is left as it was.
            Vector3 at = mine != null ? frame.TransformPoint(mine.at) : frame.position;
            Quaternion turn = mine != null ? frame.rotation * mine.turn : frame.rotation;
            int parent = saveable.GetParentObject();
            SaveableObject parentObject = parent > 0 && SaveLoadManager.instance != null
                ? SaveLoadManager.instance.GetObject(parent) : null;
            if (parent > 0 && parentObject == null) return;
            data.position = (SerializableVector3)(parentObject != null
                ? parentObject.transform.InverseTransformPoint(at)
                : at - FloatingOriginManager.instance.outCurrentOffset);
            data.rotation = (SerializableQuaternion)turn;
        }

        internal static void ReadGroup(ShipItem item, SavePrefabData data)
        {
            // An all-zero record has kind 0 and is ignored, so items saved without a group pass
            // through.
            Rules.GroupRecord record = Rules.GroupRead(
                data.extraValue2, data.extraValue3, data.extraValue4);
            if (record.kind == 0 || item == null) return;
            pending[item] = record;
            // Every read resets the quiet count, so the rebuild waits for RebuildSteps quiet steps
            // after the last record. Only one coroutine runs at a time.
            quiet = 0;
            if (!rebuilding && Plugin.Instance != null)
            {
                rebuilding = true;
                Plugin.Instance.StartCoroutine(RebuildLater());
            }
        }

        internal const string LengthFixed = "Length fixed: things on the pole";
        internal const string PlankFixed = "Size fixed: things on the plank";

        /// <summary>
        /// Counts fixed steps in a row with no loading; any loading step sets the count back to 0.
        /// rebuilding is cleared before Rebuild runs, so a read during or after it can start a new
        /// run. A failure is logged, not thrown.
        /// </summary>
        private static IEnumerator RebuildLater()
        {
            while (quiet < RebuildSteps)
            {
                yield return fixedStep;
                quiet = GameState.currentlyLoading || GameState.loadingBoatLocalItems ? 0 : quiet + 1;
            }
            rebuilding = false;
            try { Rebuild(); }
            catch (Exception e) { Plugin.Log?.LogError("Wood groups not rebuilt after the load: " + e); }
        }

        internal const int RebuildSteps = 10;

        private static bool rebuilding;
        private static int quiet;

        private static void Rebuild()
        {
            // pending is copied and cleared first, so records read during the rebuild wait for a
            // run of their own.
            if (pending.Count == 0) return;
            var items = new List<KeyValuePair<ShipItem, Rules.GroupRecord>>(pending);
            pending.Clear();
            Prune();

            // Each item's own saved id, to point a middle's link at it.
            var byId = new Dictionary<int, ShipItem>();
            var hangs = new Dictionary<ShipItem, List<ShipItem>>();
            var linkIds = new Dictionary<ShipItem, int>();
            foreach (var it in items)
            {
                int id = it.Key != null ? IdOf(it.Key) : 0;
                if (id > 0) byId[id] = it.Key;
            }
            int joined = 0, rebuiltThings = 0, heldGroups = 0, unfixed = 0, gone = 0;
            foreach (var it in items)
            {
                ShipItem item = it.Key;
                Rules.GroupRecord record = it.Value;
                if (item == null) continue;
                // Lone wood saved loose but loaded attached is set free again.
                if (record.kind == 4)
                {
                    if (Unfixed(item) && item.itemRigidbodyC.attached)
                    {
                        item.itemRigidbodyC.attached = false;
                        unfixed++;
                    }
                    continue;
                }
                // Riders are grouped by their base's id. A base not among the records, or a record
                // naming the rider itself, is counted as gone.
                if (record.kind != 1) continue;
                if (!byId.TryGetValue(record.baseId, out ShipItem targetBase) || targetBase == item)
                {
                    gone++;
                    continue;   // gone, or this very piece: nothing to come back to
                }
                if (!hangs.TryGetValue(targetBase, out List<ShipItem> list))
                    hangs[targetBase] = list = new List<ShipItem>();
                list.Add(item);
                linkIds[item] = record.linkId;
            }
            var loaded = new List<Load>();
            var foundAll = new List<List<ShipItem>>();
            var linksAll = new List<List<ShipItem>>();
            var pendingHeldAll = 0;
            var noRiders = new List<ShipItem>();
            var foundPieces = new List<Rules.RidePiece>();
            foreach (var it in items)
            {
                ShipItem item = it.Key;
                Rules.GroupRecord record = it.Value;
                if (item == null || (record.kind != 2 && record.kind != 3)) continue;
                bool held = record.kind == 3;
                List<ShipItem> mine;
                if (!hangs.TryGetValue(item, out mine)) mine = noRiders;
                else hangs.Remove(item);
                // A base that is no longer loose (held, nailed, braced, stored or already in a
                // group) takes none of its riders back.
                if (!Unfixed(item))
                {
                    gone += mine.Count;
                    continue;   // this pole is back up or something else holds it
                }
                Rules.RidePiece piece = Piece(item);
                // A reach bound: twice the base's reach plus 0.1, plus twice the reach of each
                // candidate. Candidates whose box center lies farther than this from the base's
                // are dropped. Example: base reach 1 and two riders of reach 0.5 give 2 + 0.1 + 1
                // + 1 = 4.1, so a rider 5 away is left as loaded.
                float bound = 2f * piece.reach + 0.1f;
                var found = new List<ShipItem>(mine.Count);
                foundPieces.Clear();
                foreach (ShipItem f in mine)
                {
                    // Skips riders no longer fixed, already riding, or bases themselves.
                    if (!Fixed(f) || riding.ContainsKey(f) || loads.ContainsKey(f.itemRigidbodyC)) continue;
                    Rules.RidePiece pieceF = Piece(f);
                    found.Add(f);
                    foundPieces.Add(pieceF);
                    bound += 2f * pieceF.reach;
                }
                for (int i = found.Count - 1; i >= 0; i--)
                    if ((foundPieces[i].box.c - piece.box.c).sqrMagnitude > bound * bound) found.RemoveAt(i);
                gone += mine.Count - found.Count;
                var foundSet = new HashSet<ShipItem>(found);
                var links = new List<ShipItem>(found.Count);
                // Each link is resolved: 0 gives the base, the id of another kept rider gives that
                // rider, and the rider's own id or a missing id gives null.
                foreach (ShipItem f in found)
                {
                    int linkId = linkIds[f];
                    links.Add(linkId == 0 ? item
                        : byId.TryGetValue(linkId, out ShipItem linked)
                            && linked != f && foundSet.Contains(linked) ? linked : null);
                }
                // A group held at save is not rebuilt now. Its riders wait in recalled for the
                // next PickedUp of that base, where KeptRiders decides which still ride.
                if (held)
                {
                    if (found.Count > 0)
                    {
                        var recs = new List<Thing>(found.Count);
                        for (int i = 0; i < found.Count; i++)
                            recs.Add(new Thing { item = found[i], via = links[i] });
                        recalled[item] = recs;
                        pendingHeldAll += recs.Count;
                        heldGroups++;
                    }
                    continue;
                }
                // A loose base gets back the up side packed into its record.
                loaded.Add(new Load { pole = item, up = Rules.UpOf(record.up) });
                foundAll.Add(found);
                linksAll.Add(links);
            }
            // Riders left in hangs had no base record of kind 2 or 3 to claim them.
            foreach (List<ShipItem> left in hangs.Values) gone += left.Count;
            if (loaded.Count > 0) JoinFaces(loaded, foundAll, linksAll);
            // Each loose base is set loose, with or without riders. One with no riders left counts
            // as freed rather than rebuilt.
            for (int i = 0; i < loaded.Count; i++)
            {
                Load load = loaded[i];
                if (foundAll[i].Count > 0)
                {
                    Form(load, foundAll[i], linksAll[i]);
                    joined++;
                    rebuiltThings += foundAll[i].Count;
                }
                else unfixed++;
                load.pole.itemRigidbodyC.attached = false;
            }
            if (joined + heldGroups + pendingHeldAll + unfixed + gone > 0)
                Plugin.Log?.LogInfo("Wood groups after the load: " + joined + " rebuilt with "
                    + rebuiltThings + " thing(s)"
                    + (pendingHeldAll > 0 ? ", " + pendingHeldAll + " thing(s) kept for the next pick-up of "
                        + heldGroups + " group(s) held at the save" : "")
                    + (unfixed > 0 ? ", " + unfixed + " lone plank(s) or pole(s) freed" : "")
                    + (gone > 0 ? ", " + gone + " left as loaded (base missing or out of reach)" : "") + ".");
        }

        // Fixed things, not this mod's wood, that ride a loose group's base or
        // one of its pieces: found and links list the things and the piece
        // each one was set on, per pole, grown to include them; things already
        // riding another pole are left alone.
        private static void JoinFaces(List<Load> loose, List<List<ShipItem>> found,
            List<List<ShipItem>> links)
        {
            // Each loose group's searchable set is its base plus its found riders, with their ride
            // pieces in parallel. An item joins the first group, through the first piece it rides,
            // and at most one group; side-by-side joining is off for this test.
            List<SaveablePrefab> prefabs = SaveLoadManager.instance != null
                ? SaveLoadManager.instance.GetCurrentPrefabs() : null;
            if (prefabs == null) return;
            var poleSets = new List<List<ShipItem>>(loose.Count);
            var poleSides = new List<List<Rules.RidePiece>>(loose.Count);
            for (int i = 0; i < loose.Count; i++)
            {
                var set = new List<ShipItem>(found[i].Count + 1) { loose[i].pole };
                set.AddRange(found[i]);
                var sides = new List<Rules.RidePiece>(set.Count);
                foreach (ShipItem item in set) sides.Add(Piece(item));
                poleSets.Add(set);
                poleSides.Add(sides);
            }
            var seen = new HashSet<ShipItem>();
            foreach (SaveablePrefab saveable in prefabs)
            {
                ShipItem item = saveable != null
                    ? saveable.GetComponent<ShipItem>() : null;
                if (!Fixed(item) || Wood(item) || riding.ContainsKey(item) || !seen.Add(item)) continue;
                Rules.RidePiece ride = Piece(item);
                for (int p = 0; p < loose.Count; p++)
                {
                    bool joined = false;
                    for (int i = 0; i < poleSides[p].Count && !joined; i++)
                        if (Rules.Rides(poleSides[p][i], ride, false, Near))
                        {
                            found[p].Add(item);
                            links[p].Add(poleSets[p][i]);
                            joined = true;
                        }
                    if (joined) break;
                }
            }
        }

        // Which side of a dropped group is up: the one the hand held up when
        // it let go (in the pole's own frame).
        internal static void Dropped(ShipItem pole, Vector3 handUp)
        {
            // Only a group base is handled. load.up becomes the hand's up side or zero, and the
            // float's righting and heave are set to match.
            Load load = Of(pole);
            if (load == null) return;
            bool plank = WoodPlanks.IsPlank(pole);
            bool rests = !Rules.FloatRightingOff(plank,
                plank && WoodPlanks.EndMode(pole));
            load.up = Rules.DropUp(handUp, rests);
            ItemRigidbody c = pole.itemRigidbodyC;
            SimpleFloatingObject floater = c != null ? RodFloatPatch.floater(c) : null;
            if (floater != null)
            {
                // The game's righting is kept only for a piece that rests with
                // no chosen side up.
                RodFloatPatch.righting(floater) = load.up != Vector3.zero || !rests ? 0f : Rules.CrestRighting;
                RodHeave.Set(c, floater, load);
            }
            Plugin.Log?.LogInfo((plank ? "Wood plank" : "Wood pole") + " dropped with " + load.things.Count
                + " thing(s) on it: it floats with "
                + (load.up == Vector3.zero ? "its own up" : load.up.ToString("F0") + " in its frame")
                + " up, the side most up in the hand (" + handUp.ToString("F2") + ").");
        }

        // An item fixed against a loose group that is not held: if it rides
        // one of the group's pieces by the ride rule, it joins that group,
        // bringing along any group of its own.
        internal static void Joined(ShipItem item)
        {
            // Only an attached item that rides nothing is tried. If it is a base itself, its own
            // group is merged into the one it joins.
            if (!Active || item == null || Riding(item)) return;
            ItemRigidbody c = item.itemRigidbodyC;
            if (c == null || !c.attached) return;
            Load load = Of(item);
            Transform frame = c.transform;
            BoxCollider box = item.GetComponent<BoxCollider>();
            // Poses are taken through CopyPose so that item and base are compared in the same boat
            // frame.
            CopyPose(item, out Vector3 myAt, out Quaternion myTurn);
            int hits = JoinOverlap(frame, box);
            // The hit buffer is full, so there may be more: it is doubled and the query is run
            // again. Example: 16 hits grow the buffer to 32.
            if (hits == joinHits.Length)
            {
                joinHits = new Collider[hits * 2];
                hits = JoinOverlap(frame, box);
            }
            Rules.RidePiece piece = Piece(item, myAt, myTurn);
            bool joinSideBySide = Settings.JoinSideBySide?.Value ?? true;
            Load into = null;
            ShipItem via = null;
            // Takes the first wood piece among the hits that belongs to a group other than the
            // item's own, whose base is not held, and that carries the item by the ride rule.
            for (int i = 0; i < hits && into == null; i++)
            {
                Collider col = joinHits[i];
                if (col == null) continue;
                ItemRigidbody ic = col.GetComponentInParent<ItemRigidbody>();
                ShipItem wood = ic != null ? ic.GetShipItem() : col.GetComponentInParent<ShipItem>();
                if (wood == null || wood == item || !Wood(wood)) continue;
                if (!(riding.TryGetValue(wood, out Load other)
                    || (wood.itemRigidbodyC != null
                        && loads.TryGetValue(wood.itemRigidbodyC, out other))))
                    continue;
                if (other == load || other.pole == null
                    || other.pole.held) continue;
                CopyPose(wood, out Vector3 oAt, out Quaternion oTurn);
                if (Rules.Rides(Piece(wood, oAt, oTurn), piece, joinSideBySide, Near))
                {
                    into = other;
                    via = wood;
                }
            }
            if (into == null) return;
            // The new rider's offset is its pose relative to the group base's pose, in the base's
            // frame.
            CopyPose(into.pole, out Vector3 baseAt, out Quaternion back);
            back = Quaternion.Inverse(back);
            into.things.Add(new Thing { item = item, via = via,
                at = back * (myAt - baseAt), turn = back * myTurn });
            riding[item] = into;
            ridingCopies.Add(c);
            Ignore(item, into.pole);
            // A hook on the new rider brings its hung item along, unless that item already rides.
            ShipItem onHook = HungOn(item);
            if (onHook != null && !riding.ContainsKey(onHook))
            {
                into.things.Add(new Thing { item = onHook, hook = item, hung = true });
                riding[onHook] = into;
            }
            int taken = load != null ? Merge(load, into, myAt, myTurn, baseAt, back) : 0;
            Chain(into);
            // A rider on another boat than the base is moved over, so it moves with the base's
            // boat.
            if (item.currentActualBoat != into.pole.currentActualBoat) Board(item, into.pole);
            Plugin.Log?.LogInfo((WoodPlanks.IsPlank(item) ? "Wood plank" : WoodPoles.IsPole(item) ? "Wood pole" : item.name)
                + " attached onto a loose group: it rides with it"
                + (taken > 0 ? ", with the " + taken + " thing(s) it carried" : "")
                + " (" + into.things.Count + " thing(s) on its base).");
        }

        /// <summary>
        /// The box test pads each half-extent by Near (0.02 on every side) and counts triggers on
        /// all layers. An item with no box is tested with a small sphere at its position.
        /// </summary>
        private static int JoinOverlap(Transform t, BoxCollider box)
            => box != null
                ? Physics.OverlapBoxNonAlloc(
                    t.TransformPoint(box.center),
                    box.size * 0.5f + new Vector3(Near, Near, Near), joinHits,
                    t.rotation, ~0, QueryTriggerInteraction.Collide)
                : Physics.OverlapSphereNonAlloc(t.position, 0.04f, joinHits, ~0,
                    QueryTriggerInteraction.Collide);

        /// <summary>
        /// Shared buffer, grown by Joined when a query fills it.
        /// </summary>
        private static Collider[] joinHits = new Collider[16];

        // An object's simulated rigidbody rides a boat through its walk
        // collider, so its pose is carried over to the boat for that reason.
        private static void CopyPose(ShipItem item, out Vector3 at, out Quaternion turn)
        {
            ItemRigidbody ic = item.itemRigidbodyC;
            Transform t = ic != null ? ic.transform : item.transform;
            at = t.position;
            turn = t.rotation;
            Transform boat = item.currentActualBoat;
            Transform walk = item.currentWalkCol;
            // The pose is mapped from the walk collider's frame into the boat's frame, only when
            // PoleBrace.onBoat holds and both frames exist.
            if (ic != null && PoleBrace.onBoat(ic) && boat != null && walk != null)
            {
                at = boat.TransformPoint(walk.InverseTransformPoint(at));
                turn = boat.rotation * (Quaternion.Inverse(walk.rotation) * turn);
            }
        }

        // The group of a piece that joins another group moves over (keeping
        // any hook it carried), its own group ends, and a lone plank falls
        // back to its base look.
        private static int Merge(Load own, Load into, Vector3 at,
            Quaternion turn, Vector3 baseAt, Quaternion back)
        {
            // Remove first releases every rider of the old group, including their collider
            // ignoring. They are then registered on the new group again, with the ignoring made
            // against its base.
            ShipItem item = own.pole;
            Remove(own);
            if (WoodPlanks.IsPlank(item)) WoodPlanks.ApplyLook(item);
            int taken = 0;
            foreach (Thing t in own.things)
            {
                if (t.item == null || t.item == into.pole) continue;
                if (t.hung)
                {
                    into.things.Add(t);
                    riding[t.item] = into;
                    taken++;
                    continue;
                }
                // Offsets are rebased: the rider's pose under the old base (at + turn·t.at) is put
                // into the new base's frame with back and baseAt. Hung things keep their entries
                // as they are.
                into.things.Add(new Thing { item = t.item, via = t.via,
                    at = back * (at + turn * t.at - baseAt),
                    turn = back * (turn * t.turn) });
                riding[t.item] = into;
                if (t.item.itemRigidbodyC != null) ridingCopies.Add(t.item.itemRigidbodyC);
                Ignore(t.item, into.pole);
                taken++;
            }
            own.things.Clear();
            return taken;
        }

        internal static void Rechain()
        {
            // Distinct is needed because a group may sit under more than one key.
            foreach (Load load in loads.Values.ToList().Distinct())
                if (load.pole != null) Chain(load);
        }

        // A pole's reach grows along the wood poles set straight and end to
        // end behind it, and its mass with them.
        private static void Chain(Load load)
        {
            ShipItem pole = load.pole;
            float rod = pole != null ? WoodPoles.RodLength(pole) : 0f;
            float mass = pole != null ? pole.mass : 0f;
            // A plank, or a missing base, does not chain: reach and mass are its own.
            if (!WoodPoles.IsPole(pole))
            {
                load.reach = rod;
                load.mass = mass;
                Steady(load);
                return;
            }
            // Poles extend along -z in their frame, so the search starts at the base's back end. A
            // pole rider extends the chain when its axis is straight, its near end lies within
            // Near of the frontier along z, and it sits within the previous radius plus Near of
            // the axis. The frontier then moves to its far end. Example: base length 2 and an
            // aligned pole of length 1.5 at z = -2 give reach 3.5. The outer loop allows at most
            // one link per thing.
            Vector3 frontier = new Vector3(0f, 0f, -rod);
            float previous = WoodPoles.Diameter(pole) / 2f;
            for (int i = 0; i < load.things.Count; i++)
            {
                bool grew = false;
                foreach (Thing thing in load.things)
                {
                    if (thing.hung || thing.item == null || !WoodPoles.IsPole(thing.item)
                        || (thing.turn * Vector3.forward).z < Straight
                        || Mathf.Abs(thing.at.z - frontier.z) > Near) continue;
                    if (new Vector2(thing.at.x - frontier.x, thing.at.y - frontier.y).magnitude
                        > previous + Near) continue;
                    frontier = thing.at + thing.turn * (Vector3.back * WoodPoles.Length(thing.item));
                    rod = -frontier.z;
                    mass += thing.item.mass;
                    previous = WoodPoles.Diameter(thing.item) / 2f;
                    grew = true;
                    break;
                }
                if (!grew) break;
            }
            load.reach = rod;
            load.mass = mass;
            Steady(load);
        }

        // What a held group weighs in total: the base's own mass and every
        // thing riding on it that is not hung.
        internal static float GroupMass(Load load)
        {
            float kg = load.pole != null ? load.pole.mass : 0f;
            foreach (Thing thing in load.things)
                if (!thing.hung && thing.item != null) kg += thing.item.mass;
            return kg;
        }

        // While a group rides the base, the base's rigidbody takes the group's
        // center of mass and inertia tensor, from every rider's box; Unsteady
        // sets them back.
        private static void Steady(Load load)
        {
            ShipItem pole = load.pole;
            ItemRigidbody c = pole != null ? pole.itemRigidbodyC : null;
            Rigidbody body = c != null ? c.GetBody() : null;
            SimpleFloatingObject floater = c != null ? RodFloatPatch.floater(c) : null;
            BoxCollider box = pole != null ? pole.GetComponent<BoxCollider>() : null;
            // Without a body, a float, a base box or any rider, the rigidbody is set back instead.
            if (body == null || floater == null || box == null || load.things.Count == 0)
            {
                Unsteady(load);
                return;
            }
            if (load.up != Vector3.zero) RodFloatPatch.righting(floater) = 0f;
            float total = GroupMass(load);
            // The center is the mass-weighted mean of the box centers in the base frame. Example:
            // base 2 kg centered at z = -1 and a 1 kg rider at (0, 0.1, -1): (0, 0.1, -3)/3 = (0,
            // 0.033, -1). With a total of 0 the base box center is used.
            Vector3 center = box.center * pole.mass;
            foreach (Thing thing in load.things)
            {
                if (thing.hung || thing.item == null) continue;
                BoxCollider tc = thing.item.GetComponent<BoxCollider>();
                center += (thing.at + thing.turn * (tc != null ? tc.center : Vector3.zero)) * thing.item.mass;
            }
            center = total > 0f ? center / total : box.center;
            // Each box's inertia is taken about the group center and summed along the base's axes,
            // so the tensor rotation is set to identity. GroupInertia then works from that sum,
            // the body's mass and the group total.
            Vector3 diag = Rules.BoxInertia(box.size, pole.mass, Quaternion.identity, box.center - center);
            foreach (Thing thing in load.things)
            {
                if (thing.hung || thing.item == null) continue;
                BoxCollider tc = thing.item.GetComponent<BoxCollider>();
                diag += tc != null
                    ? Rules.BoxInertia(tc.size, thing.item.mass, thing.turn,
                        thing.at + thing.turn * tc.center - center)
                    : Rules.BoxInertia(Vector3.zero, thing.item.mass, thing.turn, thing.at - center);
            }
            body.centerOfMass = center;
            body.inertiaTensorRotation = Quaternion.identity;
            body.inertiaTensor = Rules.GroupInertia(diag, body.mass, total);
            load.steady = true;
            RodHeave.Set(c, floater, load);
        }

        private static void Unsteady(Load load)
        {
            ItemRigidbody c = load.pole != null ? load.pole.itemRigidbodyC : null;
            SimpleFloatingObject floater = c != null ? RodFloatPatch.floater(c) : null;
            // A group that chose an up side had its righting zeroed; the value 8 is put back
            // whether or not Steady ran. The rigidbody is reset only if Steady changed it.
            if (load.up != Vector3.zero && floater != null) RodFloatPatch.righting(floater) = Rules.CrestRighting;
            if (!load.steady) return;
            load.steady = false;
            Rigidbody body = c != null ? c.GetBody() : null;
            if (body != null)
            {
                body.ResetCenterOfMass();
                body.ResetInertiaTensor();
            }
        }

        // A base removed lets go of what it carries; a rider removed leaves
        // its group.
        internal static void Removed(ShipItem item)
        {
            // Both may apply: a piece can be a base and also ride another group.
            Load load = Of(item);
            if (load != null) LetGo(load);
            Leave(item);
        }

        // A rider's colliders ignore the base's while it rides.
        private static void Ignore(ShipItem rider, ShipItem pole)
        {
            ItemRigidbody c = rider.itemRigidbodyC;
            ItemRigidbody c2 = pole.itemRigidbodyC;
            if (c == null || c2 == null) return;
            // Every rider collider is paired with every base collider, inactive children included.
            // A later call for the same rider replaces the stored list.
            c.GetComponentsInChildren(true, riderColliders);
            c2.GetComponentsInChildren(true, baseColliders);
            var pairs = new List<Collider>();
            foreach (Collider a in riderColliders)
                foreach (Collider b in baseColliders)
                    if (a != null && b != null)
                    {
                        Physics.IgnoreCollision(a, b, true);
                        pairs.Add(a);
                        pairs.Add(b);
                    }
            if (pairs.Count > 0) ignoredPairs[rider] = pairs;
        }

        internal static void AfterStep(ItemRigidbody copy)
        {
            // While a rider's base is held, or it no longer has a living base, its copy's
            // colliders become triggers. Rider copies are never moved here: Follow of their base
            // does that.
            if (ridingCopies.Contains(copy))
            {
                if (BaseHeld(copy))
                {
                    copy.GetComponentsInChildren(true, copyColliders);
                    foreach (Collider col in copyColliders)
                        if (col != null) col.isTrigger = true;
                }
                return;
            }
            if (!loads.TryGetValue(copy, out Load load)) return;
            Follow(load);
        }

        // Whether a riding copy's base is held, or the copy no longer rides
        // a living base.
        private static bool BaseHeld(ItemRigidbody copy)
        {
            ShipItem item = copy.GetShipItem();
            return item == null || !riding.TryGetValue(item, out Load load)
                || load.pole == null || load.pole.held;
        }

        // Each fixed step the riders are laid out where the base shows them;
        // a base put away lets them go, and a base set down and fixed ends the
        // group. A held wood pole's collider and mass follow the group's reach
        // and mass.
        private static void Follow(Load load)
        {
            ShipItem pole = load.pole;
            ItemRigidbody c = pole != null ? pole.itemRigidbodyC : null;
            // A base put into a slot or the stove, or into a box while neither held nor attached,
            // drops its riders loose.
            if (c == null || c.GetCurrentInventorySlot() != null || c.inStove
                || (c.GetCurrentBox() != null && !pole.held && !c.attached))
            {
                LetGo(load);
                return;
            }
            // The removal runs Unride inside the predicate. A rider drops out when destroyed or
            // held, when a hung thing stops hanging, or when a laid-out rider is neither nailed
            // nor attached. Any removal changes the chain, so Chain runs again.
            if (load.things.RemoveAll(t =>
                {
                    bool off = t.item == null || t.item.itemRigidbodyC == null
                        || t.item.held
                        || (t.hung ? !StillHung(t) : !(t.item.nailed || t.item.itemRigidbodyC.attached));
                    if (off) Unride(t.item);
                    return off;
                }) > 0)
            {
                Chain(load);
            }
            if (load.things.Count == 0)
            {
                End(load);
                return;
            }
            Transform frame = Frame(pole);
            Transform boat = pole.currentActualBoat;
            foreach (Thing thing in load.things)
            {
                if (thing.hung)
                {
                    // The hung thing goes to the boat its base is on.
                    if (thing.item.currentActualBoat != boat) Board(thing.item, pole);
                    continue;
                }
                // The visible item and its rigidbody copy are both set. A copy on a boat is placed
                // in the walk collider's frame, mirroring CopyPose.
                Vector3 at = frame.TransformPoint(thing.at);
                Quaternion turn = frame.rotation * thing.turn;
                thing.item.transform.SetPositionAndRotation(at, turn);
                if (thing.item.currentActualBoat != boat) Board(thing.item, pole);
                ItemRigidbody c2 = thing.item.itemRigidbodyC;
                if (PoleBrace.onBoat(c2) && thing.item.currentActualBoat != null
                    && thing.item.currentWalkCol != null)
                    c2.transform.SetPositionAndRotation(
                        thing.item.currentWalkCol.TransformPoint(thing.item.currentActualBoat.InverseTransformPoint(at)),
                        thing.item.currentWalkCol.rotation * (Quaternion.Inverse(thing.item.currentActualBoat.rotation) * turn));
                else c2.transform.SetPositionAndRotation(at, turn);
            }
            // Checked after layout, so the riders are placed before the group of a set-down, fixed
            // base ends.
            if (!pole.held && (pole.nailed || c.attached)) { End(load); return; }
            // The base's box collider is stretched along z to the chain's reach, centered at half
            // of it behind the pole, and the body takes the group's mass. Example: reach 3.5 gives
            // size z 3.5 and center z -1.75. Steady runs again only when one of them changed by
            // more than 0.001.
            if (PoleBrace.Braced != pole && WoodPoles.IsPole(pole))
            {
                BoxCollider b = PoleBrace.boxCol(c);
                Rigidbody body = c.GetBody();
                bool steadied = false;
                if (b != null && Mathf.Abs(b.size.z - load.reach) > 0.001f)
                {
                    b.size = new Vector3(b.size.x, b.size.y, load.reach);
                    b.center = new Vector3(b.center.x, b.center.y, -load.reach / 2f);
                    steadied = true;
                }
                if (body != null && Mathf.Abs(body.mass - load.mass) > 0.001f)
                {
                    body.mass = load.mass;
                    steadied = true;
                }
                if (steadied) Steady(load);
            }
        }

        // A rider moves to the boat its base is on.
        private static void Board(ShipItem item, ShipItem pole)
        {
            ChangeShip(item, pole, "A thing on a wood pole");
        }

        // Moves an item to the carrier's boat, keeping it attached and hung on
        // its hook.
        internal static void ChangeShip(ShipItem item, ShipItem carrier, string what)
        {
            // The attached flag and the current hook are read before the exit and enter calls,
            // then restored after them. Reflection failures are wrapped, so the inner exception's
            // message is logged.
            ItemRigidbody ic = item.itemRigidbodyC;
            bool attached = ic.attached;
            HangableItem hangable = item.GetComponent<HangableItem>();
            Collider hook = hangable != null ? currentHook(hangable) : null;
            try
            {
                if (item.currentActualBoat != null) exitBoat.Invoke(item, null);
                Collider bc = carrier.currentActualBoat != null ? boatCollider(carrier) : null;
                if (bc != null) enterBoat.Invoke(item, new object[] { bc });
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning(what + " could not change ship: " + (e.InnerException ?? e).Message);
            }
            ic.attached = attached;
            try
            {
                if (hook != null && !hangable.IsHanging()) hangable.ConnectJoint(hook);
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning(what + " could not hang on its hook again: " + e.Message);
            }
        }

        // The riders of a held group are laid out again before every render.
        internal static void Hook()
        {
            if (hooked) return;
            Application.onBeforeRender += Render;
            hooked = true;
        }

        private static void Render()
        {
            PoleBrace.Draw();
            // Only held groups are placed here; a loose group is laid out by Follow each fixed
            // step. Exceptions from the hanging update are swallowed.
            foreach (Load load in loads.Values)
            {
                if (load.pole == null) continue;
                if (!load.pole.held) continue;
                Transform frame = Frame(load.pole);
                foreach (Thing thing in load.things)
                    if (thing.item != null && !thing.hung)
                        thing.item.transform.SetPositionAndRotation(frame.TransformPoint(thing.at),
                            frame.rotation * thing.turn);
                // A hung thing hangs through its own joint: only its hanging
                // is updated again.
                foreach (Thing thing in load.things)
                    if (thing.hung && thing.item != null)
                    {
                        var hanging = thing.item.GetComponent<HangableItem>();
                        if (hanging != null)
                            try { hangLate.Invoke(hanging, null); } catch (Exception) { }
                    }
            }
        }


        private static void Unride(ShipItem item)
        {
            // ReferenceEquals still lets a destroyed Unity object (which compares equal to null)
            // be removed from the maps. Its rigidbody cannot be read, so null rigidbody copies are
            // swept instead.
            if (ReferenceEquals(item, null)) return;
            riding.Remove(item);
            if (item != null && item.itemRigidbodyC != null) ridingCopies.Remove(item.itemRigidbodyC);
            else ridingCopies.RemoveWhere(c => c == null);
            if (ignoredPairs.TryGetValue(item, out List<Collider> pairs))
            {
                for (int i = 0; i + 1 < pairs.Count; i += 2)
                    if (pairs[i] != null && pairs[i + 1] != null)
                        Physics.IgnoreCollision(pairs[i], pairs[i + 1], false);
                ignoredPairs.Remove(item);
            }
        }

        // Destroyed things drop out of the maps.
        private static void Prune()
        {
            // Unity's equality is true for destroyed objects, so groups with a destroyed key or
            // base are removed and emptied.
            foreach (Load load in loads.Where(x => x.Key == null || x.Value.pole == null).Select(x => x.Value).ToList())
            {
                Remove(load);
                load.things.Clear();
            }
            foreach (ShipItem key in riding.Keys.Where(k => k == null).ToList())
                riding.Remove(key);
            ridingCopies.RemoveWhere(c => c == null);
            foreach (ShipItem key in ignoredPairs.Keys.Where(k => k == null).ToList())
                ignoredPairs.Remove(key);
            if (recalled.Count > 0)
                foreach (ShipItem key in recalled.Keys.Where(k => k == null).ToList())
                    recalled.Remove(key);
        }

        private static void Leave(ShipItem item)
        {
            Load load;
            // The group recomputes its chain without the item, and ends once no rider remains.
            if (item == null || !riding.TryGetValue(item, out load)) return;
            Unride(item);
            load.things.RemoveAll(t => t.item == item);
            Chain(load);
            if (load.things.Count == 0) End(load);
        }

        // A group comes off its base: the base's rigidbody and float are set
        // back, its length is restored, and every rider is released from it.
        private static void Remove(Load load)
        {
            Unsteady(load);
            if (load.pole != null && load.pole.itemRigidbodyC != null)
                loads.Remove(load.pole.itemRigidbodyC);
            // Any other key still pointing at this group goes as well. The things list is left in
            // place for the caller.
            foreach (ItemRigidbody c in loads.Where(x => x.Value == load).Select(x => x.Key).ToList())
                loads.Remove(c);
            // A braced pole keeps the length it has; any other pole gets back its own length in
            // place of the group's reach.
            if (load.pole != null && WoodPoles.IsPole(load.pole)
                && PoleBrace.Braced != load.pole)
                WoodPoles.SetLength(load.pole, WoodPoles.Length(load.pole));
            ItemRigidbody bc = load.pole != null ? load.pole.itemRigidbodyC : null;
            SimpleFloatingObject fo = bc != null ? RodFloatPatch.floater(bc) : null;
            if (fo != null) RodHeave.Set(bc, fo, null);
            foreach (Thing t in load.things) Unride(t.item);
        }

        // A base given up for good: its load is done with, nothing is left
        // for Leave to chain afterwards.
        private static void Forget(Load load)
        {
            if (load == null) return;
            Remove(load);
            load.things.Clear();
        }

        // A group that ends leaves its things where they are; a plank base
        // falls back to its own look, and tarp cloths learn that the nailed
        // poles in it stay put.
        private static void End(Load load)
        {
            // The nailed poles are collected before the group is cleared, so they can be reported
            // to the tarp cloth afterwards.
            List<ShipItem> poles = load.things
                .Where(t => !t.hung && t.item != null && t.item.nailed && WoodPoles.IsPole(t.item))
                .Select(t => t.item).ToList();
            Remove(load);
            load.things.Clear();
            if (WoodPlanks.IsPlank(load.pole)) WoodPlanks.ApplyLook(load.pole);
            if (WaterEntry.Tarps.Registered)
                foreach (ShipItem pole in poles) WaterEntry.TarpCloth.PoleMoved(pole, false);
        }

        // A pole removed or put away lets go of what it carried: the riders
        // are unnailed and set free.
        private static void LetGo(Load load)
        {
            Remove(load);
            int freed = 0;
            foreach (Thing t in load.things)
            {
                // Hung things keep their hooks; only laid-out riders are unnailed and set free.
                if (t.hung || t.item == null || t.item.itemRigidbodyC == null) continue;
                t.item.nailed = false;
                t.item.itemRigidbodyC.attached = false;
                freed++;
            }
            load.things.Clear();
            if (freed > 0)
                Plugin.Log?.LogInfo("A wood pole was removed or put away: " + freed + " thing(s) on it let go.");
        }
    }
}
