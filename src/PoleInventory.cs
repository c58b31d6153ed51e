/*
 * Keeps a pole braced through the inventory. A braced pole put into a slot is marked in its
 * amount, and taking it out clears the mark and braces it again.
 */
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
static class InventoryBrace
{
    /// <summary>
    /// amount serves as the mark: 1 means the pole was braced when stored.
    /// </summary>
    internal const float Mark = 1f;

    internal static void PutAway(ShipItem item)
    {
        if (item && PoleBrace.Braced == item) item.amount = Mark;
    }

    internal static void TakenOut(ShipItem pole)
    {
        // Unmarked poles are left alone; clearing the mark first means it is re-braced only once.
        if (!WoodPoles.IsPole(pole) || pole.amount < Mark) return;
        pole.amount = 0f;
        PoleBrace.Brace(pole);
        PoleBrace.Laid();
        // Logged only when the re-brace actually took hold.
        if (PoleBrace.Braced == pole) Plugin.Log?.LogInfo("Wood pole taken out of the inventory braced.");
    }
}

[HarmonyPatch(typeof(GPButtonInventorySlot), "InsertItem")]
static class PoleInventoryBracePatch
{
    static void Prefix(ShipItem item)
    {
        if (WoodPoles.Registered) InventoryBrace.PutAway(item);
    }
}

[HarmonyPatch(typeof(CrateInventory), "WithdrawItem")]
static class PoleCrateWithdrawPatch
{
    static void Prefix(ShipItem item)
    {
        if (WoodPoles.IsPole(item)) PoleCarry.WithdrawnFromCrate(item);
    }
}
}
