/*
 * Component on each pallet that keeps its ShipItem in WoodPallets.Live while enabled. Thirty fixed
 * steps after start it calls WoodPallets.Rehold once if the pallet is sold. After that, every half
 * second while sold it asks WoodPallets for the current load, lets Moved compare it with
 * SnappedCrates, and updates the ropes for the roped part of that load.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CalneNia
{
    // Keeps every pallet in the live list and refreshes its load and ropes twice a second.
    internal sealed class PalletMark : MonoBehaviour
    {
        private static readonly WaitForFixedUpdate fixedStep = new WaitForFixedUpdate();

        /// <summary>
        /// Handed to WoodPallets.Moved on every refresh together with the freshly measured load.
        /// </summary>
        internal readonly List<ShipItem> SnappedCrates = new List<ShipItem>();

        private ShipItem item;
        /// <summary>
        /// Time.time before which Update skips the refresh; it starts at zero, so the first Update
        /// after sale refreshes at once.
        /// </summary>
        private float next;

        private void OnEnable()
        {
            item = GetComponent<ShipItem>();

            if (item)
                WoodPallets.Live.Add(item);
        }

        private void OnDisable()
        {
            if (item)
                WoodPallets.Live.Remove(item);
        }

        private IEnumerator Start()
        {
            for (int i = 0; i < 30; i++)
                yield return fixedStep;

            if (item && item.sold)
                WoodPallets.Rehold(item);
        }

        private void Update()
        {
            if (!item || !item.sold || Time.time < next)
                return;

            next = Time.time + 0.5f;

            var loaded = WoodPallets.Loaded(item, false, WoodPallets.SlotMatch);

            WoodPallets.Moved(item, SnappedCrates, loaded);

            WoodPallets.ShowRopes(item, WoodPallets.RopedLoad(item, loaded));
        }
    }
}
