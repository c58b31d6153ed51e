/*
 * Changes the hammer's floor test around pallets. An item that stands on a pallet but is not
 * snapped to it is refused. A snapped item always counts as on the floor. A pallet itself counts
 * as on the floor when a ray cast down from just above its body hits layer 8 or any collider
 * without a ShipItem.
 */
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
    [HarmonyPatch(typeof(ShipItemHammer), nameof(ShipItemHammer.RaycastHitsFloor))]
    internal static class PalletNailPatch
    {
        private static void Postfix(ShipItem item, ref bool __result)
        {
            if (!WoodPallets.Registered || !item)
                return;

            if (__result)
            {
                if (!WoodPallets.Snapped(item) && WoodPallets.StandsOnPallet(item))
                    __result = false;

                return;
            }

            if (WoodPallets.Snapped(item))
            {
                __result = true;
                return;
            }

            if (!WoodPallets.IsPallet(item) || !item.itemRigidbodyC)
                return;

            var body = item.itemRigidbodyC.transform;

            // The ray is four units long and tests all layers; a miss leaves the stock false
            // result in place.
            if (!Physics.Raycast(body.position + body.up * 0.1f, Vector3.down, out RaycastHit hit, 4f, ~0))
                return;

            __result = hit.collider.gameObject.layer == WoodPlanks.TableLayer
                       || !hit.collider.GetComponent<ShipItem>();
        }
    }
}
