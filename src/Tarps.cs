/*
 * Saves each canvas cover as a flat record and rebuilds covers from saved records after a load.
 * Records collects live covers and inactive ones still in a scene. Covers on a ship are stored
 * relative to that ship's deck frame, with a pledge index to find the ship again. Covers off a
 * ship are stored at their real positions, undoing the floating-origin shift. Loaded keeps the
 * saved list in waiting and starts Rebuild on it. Until Rebuild finishes, Records writes those
 * records back out unchanged, and Clear cancels the pending rebuild by emptying waiting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Crest;
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
    // where the canvas sits now, so it can be rebuilt there
    internal static class TarpRecords
    {
        // What canvas exists, and where it should be. Bundles still waiting to be rebuilt are saved again as they are.
        internal static List<TarpState> Records()
        {
            // Pending bundles go in first, so a save taken before Rebuild has run does not lose
            // them.
            List<TarpState> records = waiting != null ? new List<TarpState>(waiting) : new List<TarpState>();
            Tarp.Made.RemoveAll(x => !x);
            // Made supplies covers that are in a loaded scene but inactive; Distinct keeps one
            // record for a cover found in both lists.
            foreach (Tarp tarp in Tarp.All.Concat(Tarp.Made.Where(x => x.gameObject.scene.IsValid() && !x.gameObject.activeInHierarchy)).Where(x => x).Distinct())
            {
                Transform deck = tarp ? tarp.transform.parent : null;
                // A cover with no parent or no corners has nowhere to be rebuilt, so it is
                // skipped.
                if (!deck || tarp.corners == null)
                {
                    continue;
                }
                Vector3[] corners = tarp.corners.Select(tarp.transform.TransformPoint).ToArray();
                Quaternion[] turns = tarp.turns.Select(q => tarp.transform.rotation * q).ToArray();

                // -1 marks a cover anchored to the world rather than a ship, and ValidRecord
                // accepts it.
                int ship = -1;
                if (tarp.onShip)
                {
                    PurchasableBoat owner = Up<PurchasableBoat>(deck);
                    Transform frame = owner ? FrameOf(owner) : null;
                    ship = owner ? Pledges.Index(owner) : -1;
                    // A boat without a deck frame or a pledge index could not be matched again on
                    // load, so its cover is not saved.
                    if (!frame || ship < 0)
                    {
                        continue;
                    }
                    // Storing corners relative to the deck keeps the record right wherever the
                    // ship has sailed.
                    corners = corners.Select(frame.InverseTransformPoint).ToArray();
                    turns = turns.Select(q => Quaternion.Inverse(frame.rotation) * q).ToArray();
                }
                else
                {
                    // Real positions stay correct after the floating origin shifts again.
                    corners = corners.Select(FloatingOriginManager.instance.ShiftingPosToRealPos).ToArray();
                }

                // Four corners flatten to 12 corner floats and 16 turn floats; health 70 is saved
                // as wear 30.
                records.Add(new TarpState
                {
                    ship = ship,
                    corners = corners.SelectMany(v => new float[] { v.x, v.y, v.z }).ToArray(),
                    turns = turns.SelectMany(q => new float[] { q.x, q.y, q.z, q.w }).ToArray(),
                    wear = 100f - tarp.Health,
                    colour = tarp.colour
                });
            }
            return records;
        }

        /// <summary>
        /// Checks t itself first, then each parent in turn, and returns null past the root.
        /// </summary>
        internal static T Up<T>(Transform t) where T : Component
        {
            while (t)
            {
                T found = t.GetComponent<T>();
                if (found)
                {
                    return found;
                }
                t = t.parent;
            }
            return null;
        }

        // a save is ours only if it is whole -- a short array or a broken number is nothing
        internal static bool ValidRecord(TarpState s)
        {
            // Needs at least three corners, corners in whole triples and exactly four turn floats
            // per corner (12 corners give 16), with every value finite.
            return s != null && s.ship >= -1 && s.corners != null && s.corners.Length >= 9
                && s.corners.Length % 3 == 0 && s.turns != null
                && s.turns.Length == s.corners.Length / 3 * 4
                && s.corners.Concat(s.turns).Concat(new float[] { s.wear }).All(x => !float.IsNaN(x) && !float.IsInfinity(x));
        }

        internal static bool FourSpots(TarpState s)
        {
            return s != null && s.corners != null && s.corners.Length == 12;
        }

        // the deck a boat's pledge is built under -- its walk collider's parent
        internal static Transform FrameOf(PurchasableBoat ship)
        {
            // A walk collider tagged EmbarkColPlayer is preferred over any other walk collider;
            // inactive children count too.
            BoatEmbarkCollider walk = ship ? ship.GetComponentsInChildren<BoatEmbarkCollider>(true)
                .Where(c => c.walkCollider).OrderBy(c => c.CompareTag("EmbarkColPlayer") ? 0 : 1).FirstOrDefault() : null;
            return walk ? walk.transform.parent : null;
        }

        internal static void Clear()
        {
            // With waiting set to null, a running Rebuild no longer finds its own list there and
            // stops.
            Tarps.Cancel(false);
            waiting = null;
            TarpRain.ClearRain();
            // FindObjectsOfTypeAll also finds assets, so only objects in a valid scene are kept,
            // inactive ones included.
            foreach (Tarp tarp in Tarp.All.Concat(Resources.FindObjectsOfTypeAll<Tarp>()
                .Where(x => x && x.gameObject.scene.IsValid())).Distinct().ToList())
            {
                if (tarp)
                {
                    UnityEngine.Object.Destroy(tarp.gameObject);
                }
            }
        }

        private static List<TarpState> waiting;

        internal static void Loaded()
        {
            // A missing list counts as empty.
            List<TarpState> saved = (World.State.tarps ?? new List<TarpState>())
                .Concat(World.State.otherTarps ?? new List<TarpState>()).ToList();
            if (saved.Count == 0 || !Plugin.Instance)
            {
                return;
            }
            // Rebuild is handed this same list, and its identity check depends on that.
            waiting = saved.ToList();
            Plugin.Instance.StartCoroutine(Rebuild(waiting));
        }

        private static IEnumerator Rebuild(List<TarpState> saved)
        {
            while (World.Loading || GameState.currentlyLoading)
            {
                yield return null;
            }
            // One more frame after loading ends, before anything is built.
            yield return null;
            // Clear or a newer Loaded has replaced waiting, so this run quits.
            if (!ReferenceEquals(waiting, saved))
            {
                yield break;
            }
            foreach (TarpState s in saved)
            {
                int n = s.corners.Length / 3;
                Vector3[] corners = Enumerable.Range(0, n)
                    .Select(i => new Vector3(s.corners[3 * i], s.corners[3 * i + 1], s.corners[3 * i + 2])).ToArray();
                Quaternion[] turns = Enumerable.Range(0, n)
                    .Select(i => new Quaternion(s.turns[4 * i], s.turns[4 * i + 1], s.turns[4 * i + 2], s.turns[4 * i + 3]))
                    .ToArray();
                // The value passed on is health: saved wear 130 clamps to 100 and gives health 0.
                float wear = 100f - Mathf.Clamp(s.wear, 0f, 100f);
                // A record that fails to build is logged and dropped, and the rest are still
                // built.
                try
                {
                    if (s.ship >= 0)
                    {
                        Transform deck = FrameOf(Pledges.Find(s.ship));
                        if (!deck)
                        {
                            Plugin.Log?.LogWarning("A canvas tarp's ship (" + s.ship + ") is gone; the tarp is dropped.");
                            continue;
                        }
                        TarpCloth.Build(deck, true, corners, turns, wear, colour: s.colour);
                    }
                    else
                    {
                        // Real position to shifted position, then local to the floating-origin
                        // root it is built under.
                        Transform root = FloatingOriginManager.instance.transform;
                        TarpCloth.Build(root, false,
                            corners.Select(p => root.InverseTransformPoint(FloatingOriginManager.instance.RealPosToShiftingPos(p))).ToArray(),
                            turns.Select(q => Quaternion.Inverse(root.rotation) * q).ToArray(), wear, colour: s.colour);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log?.LogError("A canvas tarp could not be rebuilt; it is dropped. " + ex);
                }
            }
            // From here on, Records saves the built covers themselves instead of the pending
            // bundles.
            waiting = null;
        }
    }

}
