// Stand-in for the game's own assembly (Assembly-CSharp.dll), written from the plug-in's calls
// only: a shop slot that stands outside any ShopArea's hierarchy offers its item to the ShopArea
// whose trigger holds the slot.
using UnityEngine;

public partial class ShopItemSpawner
{
    private static ShopArea AreaAround(Vector3 at)
    {
        foreach (ShopArea area in FindObjectsOfType<ShopArea>())
            foreach (Collider room in area.GetComponentsInChildren<Collider>())
                if (room.isTrigger && room.bounds.Contains(at)) return area;
        return null;
    }
}
