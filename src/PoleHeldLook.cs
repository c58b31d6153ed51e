/*
 * Shows a pole's held-look child and hides its own MeshRenderer while its ShipItem is held, and
 * reverses that when the pole is put down. The component also keeps the item in WoodPoles.Live for
 * as long as it exists.
 */
using UnityEngine;

namespace CalneNia
{
    /// <summary>
    /// Swaps a pole's renderer for its "wood pole held look" child while the pole is held.
    /// </summary>
    internal sealed class PoleHeldLook : MonoBehaviour
    {
        private ShipItem item;
        private MeshRenderer root;
        private GameObject look;
        private bool shown;

        private void Awake()
        {
            item = GetComponent<ShipItem>();
            root = GetComponent<MeshRenderer>();
            Transform t = transform.Find("wood pole held look");
            look = t ? t.gameObject : null;
            if (item) WoodPoles.Live.Add(item);
        }

        private void OnDestroy()
        {
            WoodPoles.Live.Remove(item);
        }

        private void LateUpdate()
        {
            bool held = item && item.held;
            // shown starts false and changes only when the held state changes, so the renderers
            // are touched only on a change.
            if (held == shown) return;
            shown = held;
            if (look) look.SetActive(held);
            if (root) root.enabled = !held;
        }
    }
}
