/*
 * Saves and restores canvas tarps across game saves. Records turns every live tarp, plus any saved
 * records still waiting to be rebuilt, into flat float arrays. Tarps on a ship are stored in the
 * frame of that ship's walkable deck, and ground tarps in real coordinates. Loaded stores the
 * saved records in waiting and starts Rebuild, which waits out the game's loading, builds each
 * tarp through TarpCloth.Build, then empties waiting. Clear cancels any tarp in progress, empties
 * waiting and destroys every tarp, so a Rebuild still running finds waiting changed and stops.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CalneNia {

    internal static class TarpRecords {
        /// <summary>
        /// Shared by Records, Loaded, Clear and Rebuild. Rebuild compares it by reference with its
        /// own list to tell whether it still owns the load.
        /// </summary>
        static List<TarpState> waiting; // null once the tarps are up for this load
        // --- what is kept ------------------------------------------------------------
        internal static List<TarpState> Records() {
            // Records still waiting to be rebuilt are copied in, so a save made during the wait
            // keeps them; copying leaves waiting itself unchanged.
            List<TarpState> list = waiting != null ? new List<TarpState>(waiting) : new();
            // Unity's bool conversion is false for destroyed objects, so this drops entries whose
            // objects have been destroyed.
            Tarp.Made.RemoveAll(x => !x); // drop ones that have gone
            // Awake never runs on an object that was never active, so such a tarp is missing from
            // All and is picked up from Made; Distinct keeps a tarp listed in both from being
            // saved twice.
            foreach (Tarp t in Tarp.All.Concat(Tarp.Made.Where(x => x.gameObject.scene.IsValid() && !x.gameObject.activeInHierarchy))
                                        .Where(x => x).Distinct()) {
                Transform parent = t ? t.transform.parent : null;
                if (!parent || t.corners == null) continue; // mid-teardown, or never finished
                // Corners and turns are local to the tarp's transform; they are turned into world
                // points and world rotations first.
                Vector3[] points = t.corners.Select(t.transform.TransformPoint).ToArray();
                Quaternion[] turns = t.turns.Select(q => t.transform.rotation * q).ToArray();
                // -1 marks a ground tarp, the lowest ship value ValidRecord accepts.
                int ship = -1;
                if (t.onShip) {
                    // write the points in the frame of the ship's walkable deck
                    PurchasableBoat boat = Up<PurchasableBoat>(parent);
                    Transform frame = boat ? FrameOf(boat) : null;
                    // A negative index from Ships is treated as a ship it does not know.
                    ship = boat ? Ships.Index(boat) : -1;
                    if (!frame || ship < 0) continue; // no deck frame, or an unknown ship: not kept
                    points = points.Select(frame.InverseTransformPoint).ToArray();
                    turns = turns.Select(q => Quaternion.Inverse(frame.rotation) * q).ToArray();
                } else {
                    // off a ship the points are kept in real coordinates, free of the floating origin's shifts
                    points = points.Select(FloatingOriginManager.instance.ShiftingPosToRealPos).ToArray();
                }
                // Each corner is flattened to three floats and each turn to four, so four corners
                // give 12 and 16 floats. Wear is stored as 100 minus health: a health of 70 is
                // saved as 30.
                list.Add(new TarpState {
                    ship = ship,
                    corners = points.SelectMany(v => new[] { v.x, v.y, v.z }).ToArray(),
                    turns = turns.SelectMany(q => new[] { q.x, q.y, q.z, q.w }).ToArray(),
                    wear = Rules.TarpFullHealth - t.Health,
                    colour = t.colour,
                    nailed = t.nailed
                });
            }
            return list;
        }
        /// <summary>
        /// Looks at t itself first, then each parent in turn, and returns the first T found, or
        /// null at the root.
        /// </summary>
        internal static T Up<T>(Transform t) where T : Component {
            for (; t; t = t.parent) { T c = t.GetComponent<T>(); if (c) return c; }
            return null;
        }
        // A saved record, checked again before it builds anything.
        internal static bool ValidRecord(TarpState s) {
            float[] v = s?.corners;
            float[] q = s?.turns;
            // At least three corners (9 floats), a whole number of corners, and exactly four turn
            // floats per corner. Four corners need 12 and 16 floats; 12 and 15 fails.
            if (s == null || s.ship < -1 || v == null || v.Length < 9 || v.Length % 3 != 0
                || q == null || q.Length != v.Length / 3 * 4) return false;
            // Every corner, turn and wear value must be finite.
            return v.Concat(q).Concat(new[] { s.wear }).All(x => !float.IsNaN(x) && !float.IsInfinity(x));
        }
        // a record with four corners
        internal static bool FourSpots(TarpState s) {
            return s != null && s.corners != null && s.corners.Length == 12;
        }
        internal static Transform FrameOf(PurchasableBoat ship) {
            // Inactive children are searched too. Walk colliders tagged EmbarkColPlayer are
            // preferred, otherwise the first walk collider is taken. A null ship, or one with no
            // walk collider, gives null.
            BoatEmbarkCollider walkway = ship ? ship.GetComponentsInChildren<BoatEmbarkCollider>(true)
                .Where(c => c.walkCollider)
                .OrderBy(c => c.CompareTag("EmbarkColPlayer") ? 0 : 1).FirstOrDefault() : null;
            return walkway ? walkway.transform.parent : null;
        }
        // --- restoring ---------------------------------------------------------------
        internal static void Clear() {
            Tarps.Cancel(false); // a tarp in progress is cancelled
            waiting = null;
            TarpRain.ClearRain();
            // every tarp in the scene is removed
            foreach (Tarp t in Tarp.All.Concat(UnityEngine.Resources.FindObjectsOfTypeAll<Tarp>()
                         .Where(x => x && x.gameObject.scene.IsValid())).Distinct().ToList())
                if (t) UnityEngine.Object.Destroy(t.gameObject);
        }
        internal static void Loaded() {
            // Both saved lists are read together, and a null list counts as empty.
            List<TarpState> saved = (World.State.tarps ?? new List<TarpState>()).Concat(World.State.otherTarps ?? new List<TarpState>()).ToList();
            // With nothing saved, or no plugin to run a coroutine on, no rebuild is started.
            if (saved.Count == 0 || !Plugin.Instance) return;
            waiting = new List<TarpState>(saved);
            // The same list object is handed to Rebuild so it can later check that waiting still
            // refers to it.
            Plugin.Instance.StartCoroutine(Rebuild(waiting));
        }
        // Waits until the game has finished loading, then rebuilds the saved tarps.
        static IEnumerator Rebuild(List<TarpState> saved) {
            // Checks once per frame until neither loading flag is set, then waits two more seconds
            // before building.
            while (true) {
                yield return null;
                if (World.Loading || GameState.currentlyLoading) continue;
                yield return new WaitForSeconds(2f);
                break;
            }
            // Clear sets waiting to null and a later Loaded sets a new list; either way the
            // reference no longer matches.
            if (waiting != saved) yield break; // a newer load (or a new game) has claimed them
            foreach (TarpState s in saved) {
                int count = s.corners.Length / 3;
                Vector3[] points = Enumerable.Range(0, count)
                    .Select(i => new Vector3(s.corners[3 * i], s.corners[3 * i + 1], s.corners[3 * i + 2])).ToArray();
                Quaternion[] turns = Enumerable.Range(0, count)
                    .Select(i => new Quaternion(s.turns[4 * i], s.turns[4 * i + 1], s.turns[4 * i + 2], s.turns[4 * i + 3])).ToArray();
                // Wear is clamped to 0..100 and turned back into health: a wear of 30 gives 70,
                // and a wear of -5 gives 100.
                float health = Rules.TarpFullHealth - Mathf.Clamp(s.wear, 0f, Rules.TarpFullHealth);
                try {
                    if (s.ship >= 0) {
                        // The deck frame is looked up from the saved index; if the ship can't be
                        // found, the record is logged and skipped.
                        Transform frame = FrameOf(Ships.Find(s.ship));
                        if (!frame) { Plugin.Log?.LogWarning("A canvas tarp's ship (" + s.ship + ") is gone; the tarp is dropped."); continue; }
                        TarpCloth.Build(frame, true, points, turns, health, null, null, s.colour, s.nailed);
                    } else {
                        // back from real coordinates into the floating origin frame
                        Transform root = FloatingOriginManager.instance.transform;
                        // Undoes what Records did: real position to shifting position, then into
                        // the floating origin's local space.
                        points = points.Select(p => root.InverseTransformPoint(FloatingOriginManager.instance.RealPosToShiftingPos(p))).ToArray();
                        turns = turns.Select(q => Quaternion.Inverse(root.rotation) * q).ToArray();
                        TarpCloth.Build(root, false, points, turns, health, null, null, s.colour, s.nailed);
                    }
                } catch (Exception e) { Plugin.Log?.LogError("A canvas tarp could not be rebuilt; it is dropped. " + e); }
            }
            waiting = null; // done; a later load (a new game) reads the save afresh, not this list
        }
    }

    [Serializable]
    public sealed class TarpState
    {
        public float[] corners;
        public float[] turns;
        /// <summary>
        /// Optional, so records saved without wear or colour still load.
        /// </summary>
        [System.Runtime.Serialization.OptionalField]
        public float wear;
        [System.Runtime.Serialization.OptionalField]
        public string colour;
        [System.Runtime.Serialization.OptionalField]
        public bool nailed;
        public int ship = -1;
    }
}
