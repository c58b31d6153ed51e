/*
 * Lets wooden pallets carry snapped cargo, be nailed down and be cut with a hatchet, and adds key
 * hints for poles and planks to the look UI. Each pallet's PalletMark keeps it in WoodPallets.Live
 * while enabled, and Harmony patches send crate and item activation, hammer floor checks, pickup,
 * removal, carrying and pointer updates to WoodPallets. The axe patches run a cut in order:
 * AllowOnItemClick lets the axe aim at a cuttable pallet, OnAltActivate sets the chop target, the
 * ChopItem prefix spawns the pieces and stores them as pending, and the finalizer then boards the
 * pieces or destroys the old pallet. RodHints copies a look-UI icon into four key boxes and lines
 * them up with the rows of the controls text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CalneNia;

/// <summary>
/// Put on a pallet item; it keeps the pallet listed in WoodPallets.Live while enabled, re-holds a
/// sold pallet once physics has settled, and refreshes its ropes.
/// </summary>
internal sealed class PalletMark : MonoBehaviour
{
    /// <summary>
    /// One shared yield instruction, reused by every instance's Start.
    /// </summary>
    private static readonly WaitForFixedUpdate fixedStep = new WaitForFixedUpdate();

    private ShipItem item;
    /// <summary>
    /// Time.time at which Update may next redraw the ropes.
    /// </summary>
    private float next;

    /// <summary>
    /// The ShipItem is looked up again on each enable, so Live only ever holds an item that has a
    /// live PalletMark.
    /// </summary>
    private void OnEnable()
    {
        item = GetComponent<ShipItem>();
        if ((bool)item)
        {
            WoodPallets.Live.Add(item);
        }
    }

    private void OnDisable()
    {
        if ((bool)item)
        {
            WoodPallets.Live.Remove(item);
        }
    }

    /// <summary>
    /// Waits 30 physics steps before calling WoodPallets.Rehold, and only for sold pallets.
    /// </summary>
    private System.Collections.IEnumerator Start()
    {
        for (int step = 0; step < 30; step++)
        {
            yield return fixedStep;
        }
        if ((bool)item && item.sold)
        {
            WoodPallets.Rehold(item);
        }
    }

        private void Update()
    {
        // Redraws at most every 0.5 seconds, and only for sold pallets.
        if (!(bool)item || !item.sold || Time.time < next)
        {
            return;
        }
        next = Time.time + 0.5f;
        WoodPallets.ShowRopes(item, WoodPallets.RopedLoad(item));
    }
}

[HarmonyPatch(typeof(ShipItemCrate), "OnAltActivate", new System.Type[] { typeof(GoPointer) })]
internal static class PalletCrateSnapPatch
{
    // Returning false skips the crate's own alt-activate, so this happens only when pallets are
    // registered and Snap reports that it handled the click.
    private static bool Prefix(ShipItemCrate __instance, GoPointer activatingPointer)
    {
        return !WoodPallets.Registered || !WoodPallets.Snap(__instance, activatingPointer);
    }
}

[HarmonyPatch(typeof(ShipItemHammer), "RaycastHitsFloor")]
internal static class PalletNailPatch
{
    /// <summary>
    /// Changes the hammer's floor test: a floor hit counts as false for an unsnapped item standing
    /// on a pallet, and a miss counts as true for a snapped item.
    /// </summary>
    private static void Postfix(ShipItem item, ref bool __result)
    {
        if (!WoodPallets.Registered || !(bool)item)
        {
            return;
        }
        if (__result)
        {
            if (!WoodPallets.Snapped(item) && WoodPallets.StandsOnPallet(item))
            {
                __result = false;
            }
        }
        else if (WoodPallets.Snapped(item))
        {
            __result = true;
        }
        else if (WoodPallets.IsPallet(item) && (bool)item.itemRigidbodyC)
        {
            Transform t = item.itemRigidbodyC.transform;
            if (Physics.Raycast(t.position + t.up * 0.1f, Vector3.down, out RaycastHit hit, 4f, -1) &&
                (hit.collider.gameObject.layer == 8 || !hit.collider.GetComponent<ShipItem>()))
            {
                __result = true;
            }
        }
    }
}

internal static class PalletPickupPatch
{
    /// <summary>
    /// When pallets are registered, hands the item to WoodPallets.PickedUp before the patched
    /// method runs.
    /// </summary>
    internal static void Prefix(ShipItem __instance)
    {
        if (WoodPallets.Registered)
        {
            WoodPallets.PickedUp(__instance);
        }
    }
}

internal static class PalletCarryStepPatch
{
    /// <summary>
    /// While WoodPallets is carrying, each patched rigidbody step is followed by
    /// WoodPallets.AfterStep.
    /// </summary>
    internal static void Postfix(ItemRigidbody __instance)
    {
        if (WoodPallets.Carrying)
        {
            WoodPallets.AfterStep(__instance);
        }
    }
}

[HarmonyPatch(typeof(ShipItem), "ExtraFixedUpdate")]
internal static class PalletRiderBoardPatch
{
    /// <summary>
    /// While carrying, skips the item's ExtraFixedUpdate for any item that WoodPallets.Riding
    /// reports as riding.
    /// </summary>
    private static bool Prefix(ShipItem __instance)
    {
        return !WoodPallets.Carrying || !WoodPallets.Riding(__instance);
    }
}

internal static class PalletRemovePatch
{
    /// <summary>
    /// Harmony sets __runOriginal to false when an earlier prefix has cancelled the method, so
    /// Removed is only told about removals that really happen.
    /// </summary>
    internal static void Prefix(ShipItem __instance, bool __runOriginal)
    {
        if (__runOriginal && WoodPallets.Registered)
        {
            WoodPallets.Removed(__instance);
        }
    }
}

internal static class PalletItemSnapPatch
{
    internal static void Postfix(GoPointerButton __instance, GoPointer activatingPointer)
    {
        // Crates are left out because PalletCrateSnapPatch already snaps them before their own
        // handler.
        if (!WoodPallets.Registered || __instance is not ShipItem item || item is ShipItemCrate)
        {
            return;
        }
        WoodPallets.Snap(item, activatingPointer);
    }
}

internal static class PalletPointerPatch
{
    internal static void Postfix(GoPointer __instance)
    {
        if (WoodPallets.Registered)
        {
            WoodPallets.Ghost(__instance);
        }
    }
}

/// <summary>
/// Cuts a full pallet into two half pallets and a half pallet into five planks. Cut spawns the
/// pieces and Finish places them.
/// </summary>
internal static class PalletCut
{
    internal const string NailedNotice = "Un-nail the pallet before cutting it";
    internal const string LoadedNotice = "Take the cargo off the pallet before cutting it";

    internal static readonly AccessTools.FieldRef<ShipItemAxe, ShipItem> Chopped =
        AccessTools.FieldRefAccess<ShipItemAxe, ShipItem>("currentlyChoppedItem");

    /// <summary>
    /// Work that Cut leaves for Finish: the old item, its pieces, and the boat and boat collider it
    /// was on.
    /// </summary>
    private sealed class Pending
    {
        internal ShipItem old;
        internal List<ShipItem> pieces;
        internal Transform boat;
        internal Collider embark;
    }

    private static Pending pending;

    internal static ShipItem LastCut;
    internal static List<ShipItem> LastPieces;

    /// <summary>
    /// A pallet is cuttable only when sold, not held and not in an inventory slot (-1). A half
    /// pallet is cuttable only if planks are registered.
    /// </summary>
    internal static bool Cuttable(ShipItem item)
    {
        return WoodPallets.IsPallet(item) && item.sold && !item.held && item.GetCurrentInventorySlot() == -1 &&
               (!WoodPallets.IsHalf(item) || WoodPlanks.Registered);
    }

    internal static bool Hatchet(ShipItem held)
    {
        return held is ShipItemAxe && held.sold;
    }

    /// <summary>
    /// Returns null when the cut may go ahead. A nailed pallet is refused first, then one with any
    /// cargo that Loaded finds at tolerance 0.02.
    /// </summary>
    internal static string BlockReason(ShipItem pallet)
    {
        if (!pallet.nailed)
        {
            return WoodPallets.Loaded(pallet, false, 0.02f).Count > 0 ? LoadedNotice : null;
        }
        return NailedNotice;
    }

    internal static void Begin(ShipItemAxe axe)
    {
        if (!axe || !axe.sold || !axe.held || !GameState.playing)
        {
            return;
        }
        ShipItem item = axe.held.GetPointedAtItem();
        if (!Cuttable(item))
        {
            return;
        }
        string block = BlockReason(item);
        if (block != null)
        {
            Notice.Show(block);
            return;
        }
        // Writes the pallet into the axe's private currentlyChoppedItem field so the axe's own
        // chopping starts on it.
        Chopped(axe) = item;
    }

    internal static bool Moving(ShipItem item)
    {
        ItemRigidbody irb = item.GetItemRigidbody();
        Rigidbody body = irb ? irb.GetBody() : null;
        // A pallet counts as moving on any nonzero velocity. The ChopItem prefix then lets the
        // original chop run instead of the cut.
        return body && body.velocity != Vector3.zero;
    }

    internal static void Cut(ShipItem pallet)
    {
        // Clears any older pending cut first, so a cut that returns early leaves nothing for
        // Finish.
        pending = null;
        if (!GameState.playing || !Cuttable(pallet))
        {
            return;
        }
        string block = BlockReason(pallet);
        if (block != null)
        {
            Notice.Show(block);
            return;
        }
        UISoundPlayer.instance.PlayUISound(UISounds.click, 1f, 0.25f);
        bool half = WoodPallets.IsHalf(pallet);
        Transform boat = pallet.currentActualBoat;
        Collider embark = null;
        if (boat)
        {
            try
            {
                // The boat collider is read by reflection. If the field is missing, embark stays
                // null and Finish destroys the old pallet instead of boarding the pieces.
                embark = Fields.Get<Collider>(pallet, "currentBoatCollider");
            }
            catch (MissingFieldException)
            {
            }
        }
        // Pieces go under the pallet's parent, or under the floating-origin root when the pallet
        // has no parent.
        Transform parent = pallet.transform.parent ? pallet.transform.parent :
                           FloatingOriginManager.instance ? FloatingOriginManager.instance.transform : null;
        // A half pallet yields plank poses and a full pallet yields half-pallet poses. Both are
        // taken from the pallet's transform before Retire is called.
        List<(Pose pose, int look)> poses = half ? PlankPoses(pallet) : HalfPoses(pallet);
        WoodPlanks.Retire(pallet);
        List<ShipItem> pieces = new List<ShipItem>(poses.Count);
        foreach ((Pose pose, int look) in poses)
        {
            GameObject clone = UnityEngine.Object.Instantiate(half ? WoodPlanks.PlankTemplate : WoodPallets.Template,
                                                              pose.position, pose.rotation, parent);
            ShipItem item = clone.GetComponent<ShipItem>();
            // Each piece is sold with amount 0, then registered so it is saved.
            item.sold = true;
            item.amount = 0f;
            if (half)
            {
                WoodPlanks.SetLook(item, look);
            }
            else
            {
                WoodPallets.SetHalf(item);
            }
            clone.GetComponent<SaveablePrefab>().RegisterToSave();
            pieces.Add(item);
        }
        pending = new Pending { old = pallet, pieces = pieces, boat = boat, embark = embark };
        LastCut = pallet;
        LastPieces = pieces;
        Plugin.Log?.LogInfo((half
            ? $"Half pallet cut into {pieces.Count} wood planks" + (boat ? " aboard." : ".")
            : "Wood pallet cut into two half pallets" + (boat ? " aboard." : ".")));
    }

    /// <summary>
    /// Runs from the ChopItem finalizer. It takes the pending cut and clears it, so each cut is
    /// finished at most once.
    /// </summary>
    internal static void Finish()
    {
        Pending p = pending;
        pending = null;
        if (p == null)
        {
            return;
        }
        if (p.boat && p.embark && Plugin.Instance != null)
        {
            // Piece poses are turned into the boat's local space. A destroyed piece gets a default
            // Pose, which keeps the list in step with pieces.
            List<Pose> poses = p.pieces.Select(x => x ? new Pose(p.boat.InverseTransformPoint(x.transform.position),
                                                                 Quaternion.Inverse(p.boat.rotation) * x.transform.rotation) : new Pose()).ToList();
            // When boarding, the old pallet goes to WoodPlanks.Board and is not destroyed here.
            Plugin.Instance.StartCoroutine(WoodPlanks.Board(p.old, p.pieces, poses, p.boat, p.embark));
            return;
        }
        if (p.old)
        {
            p.old.DestroyItem();
        }
    }

    internal static List<(Pose pose, int look)> HalfPoses(ShipItem pallet)
    {
        Transform t = pallet.transform;
        List<(Pose, int)> poses = new List<(Pose, int)>();
        // Two halves sit 0.325 m either side of the centre along local z. The +1 half is turned
        // 180° about Y. For a pallet at the origin with no rotation, that gives z = -0.325
        // unrotated and z = +0.325 turned.
        foreach (int side in new[] { -1, 1 })
        {
            poses.Add((
                new Pose(t.TransformPoint(new Vector3(0f, 0f, side * 0.325f)),
                         t.rotation * (side < 0 ? Quaternion.identity : Quaternion.Euler(0f, 180f, 0f))),
                0));
        }
        return poses;
    }

    internal static List<(Pose pose, int look)> PlankPoses(ShipItem half)
    {
        Transform t = half.transform;
        List<(Pose, int)> poses = new List<(Pose, int)>();
        // Planks lie with their forward axis along the half pallet's down and their up along its
        // forward.
        Quaternion rot = t.rotation * Quaternion.LookRotation(Vector3.down, Vector3.forward);
        for (int i = 0; i < 5; i++)
        {
            Vector3 c = WoodPlanks.PlankMeshes != null ? WoodPlanks.PlankMeshes[i].bounds.center : Vector3.zero;
            // Five planks are spaced 0.155 m apart along local z, at -0.31, -0.155, 0, 0.155 and
            // 0.31 for i = 0 to 4, and lifted 0.002 m.
            Vector3 center = t.TransformPoint(new Vector3(0f, 0.002f, (i - 2) * 0.155f));
            // Subtracting the rotated x/y of the mesh bounds centre puts each plank's mesh centre
            // on its slot. The index i is also the plank's look.
            poses.Add((new Pose(center - rot * new Vector3(c.x, c.y, 0f), rot), i));
        }
        return poses;
    }
}

[HarmonyPatch(typeof(ShipItemAxe), "AllowOnItemClick")]
internal static class PalletHatchetPointPatch
{
    private static void Postfix(ShipItemAxe __instance, GoPointerButton lookedAtButton, ref bool __result)
    {
        if (!__result && WoodPallets.Registered && __instance.sold && PalletCut.Cuttable(lookedAtButton as ShipItem))
        {
            __result = true;
        }
    }
}

[HarmonyPatch(typeof(ShipItemAxe), "OnAltActivate", new System.Type[] { })]
internal static class PalletHatchetStartPatch
{
    private static void Postfix(ShipItemAxe __instance)
    {
        if (WoodPallets.Registered)
        {
            PalletCut.Begin(__instance);
        }
    }
}

[HarmonyPatch(typeof(ShipItemAxe), "ChopItem")]
internal static class PalletHatchetCutPatch
{
    private static bool Prefix(ShipItem item)
    {
        if (!WoodPallets.Registered || !WoodPallets.IsPallet(item) || PalletCut.Moving(item))
        {
            return true;
        }
        PalletCut.Cut(item);
        return false;
    }

    /// <summary>
    /// Priority 0 makes this finalizer run after the others. As a finalizer it runs after ChopItem
    /// even when the method throws.
    /// </summary>
    [HarmonyPriority(0)]
    private static void Finalizer()
    {
        PalletCut.Finish();
    }
}

/// <summary>
/// Adds key boxes beside the look UI's controls text for poles and planks.
/// </summary>
internal static class RodHints
{
    private static readonly AccessTools.FieldRef<LookUI, TextMesh> controlsText =
        AccessTools.FieldRefAccess<LookUI, TextMesh>("controlsText");
    private static readonly AccessTools.FieldRef<LookUI, TextMesh> textLicon =
        AccessTools.FieldRefAccess<LookUI, TextMesh>("textLicon");
    private static readonly AccessTools.FieldRef<LookUI, TextMesh> textRIcon =
        AccessTools.FieldRefAccess<LookUI, TextMesh>("textRIcon");
    private static readonly AccessTools.FieldRef<LookUI, Renderer> mouseRIcon =
        AccessTools.FieldRefAccess<LookUI, Renderer>("mouseRIcon");
    private static readonly AccessTools.FieldRef<LookUI, GoPointer> uiPointer =
        AccessTools.FieldRefAccess<LookUI, GoPointer>("pointer");

    /// <summary>
    /// owner is the LookUI whose icons the boxes were copied from. lastLine is the right icon's
    /// position, and lineStep is the offset from the left icon to the right icon, used as the
    /// distance between rows.
    /// </summary>
    private static LookUI owner;
    private static TextMesh[] boxes;
    private static Vector3 lastLine;
    private static Vector3 lineStep;
    private static ShipItem fixedFor;
    private static float fixedUntil;
    private static bool fixedOn;

    internal static TextMesh[] Boxes => boxes;

    internal static string BraceKey()
    {
        return RodKeys.BraceName();
    }

    /// <summary>
    /// Replaces the controls text for a held, sold, unnailed pole or plank. Text and active state
    /// are only written when they change.
    /// </summary>
    internal static void Show(LookUI ui, PickupableItem item)
    {
        ShipItem rod = item as ShipItem;
        if (!global::Settings.controlsTextEnabled || !rod || !rod.sold || rod.nailed ||
            (!WoodPoles.IsPole(rod) && !WoodPlanks.IsPlank(rod)))
        {
            return;
        }
        bool pole = WoodPoles.IsPole(rod);
        List<(string key, string text)> lines = Rules.RodHintLines(pole, WoodPlanks.EndMode(rod), PoleCarry.Carries(rod),
                                                                   BraceKey(), RodKeys.LengthPair(pole),
                                                                   RodKeys.WidthPair(pole), RodKeys.ThickPair());
        TextMesh controls = controlsText(ui);
        if (!controls || !Make(ui))
        {
            return;
        }
        controls.text = string.Join("\n", lines.Select(line => line.text));
        for (int i = 0; i < boxes.Length; i++)
        {
            bool used = i < lines.Count;
            if (used && boxes[i].text != lines[i].key)
            {
                boxes[i].text = lines[i].key;
            }
            if (used)
            {
                // Box i sits on row i, with the last row at lastLine. With three lines, boxes 0, 1
                // and 2 sit at lastLine minus 2, 1 and 0 steps.
                boxes[i].transform.localPosition = lastLine - lineStep * (lines.Count - 1 - i);
            }
            if (boxes[i].gameObject.activeSelf != used)
            {
                boxes[i].gameObject.SetActive(used);
            }
        }
    }

    internal static void ShowPointed(LookUI ui, GoPointerButton button)
    {
        ShipItem rod = button as ShipItem;
        // Acts only for the rod that WoodPoles.Pointed finds under this UI's pointer.
        if (!global::Settings.controlsTextEnabled || !rod || rod != WoodPoles.Pointed(uiPointer(ui)))
        {
            return;
        }
        // Whether anything rests on the rod is checked again only for a new rod or after one
        // second of unscaled time.
        if (rod != fixedFor || Time.unscaledTime >= fixedUntil)
        {
            fixedFor = rod;
            fixedUntil = Time.unscaledTime + 1f;
            fixedOn = PoleCarry.ThingsOn(rod);
        }
        if (fixedOn)
        {
            return;
        }
        bool pole = WoodPoles.IsPole(rod);
        List<(string key, string text)> lines = Rules.RodSizeLines(pole, RodKeys.LengthPair(pole),
                                                                   RodKeys.WidthPair(pole), RodKeys.ThickPair());
        TextMesh controls = controlsText(ui);
        if (!controls || !Make(ui))
        {
            return;
        }
        // PointedControlLines merges the size lines into the existing controls text. It reports
        // how many of the first shown rows get a key box, and box i takes its key from lines[i].
        List<string> shown = Rules.PointedControlLines(controls.text, lines, out int boxed);
        controls.text = string.Join("\n", shown);
        for (int i = 0; i < boxes.Length; i++)
        {
            bool used = i < boxed;
            if (used && boxes[i].text != lines[i].key)
            {
                boxes[i].text = lines[i].key;
            }
            if (used)
            {
                boxes[i].transform.localPosition = lastLine - lineStep * (shown.Count - 1 - i);
            }
            if (boxes[i].gameObject.activeSelf != used)
            {
                boxes[i].gameObject.SetActive(used);
            }
        }
    }

    internal static void Hide(LookUI ui)
    {
        // Only the boxes belonging to this UI are hidden. Hiding does not depend on registration,
        // so boxes are still cleared if pole hints are turned off.
        if (ui != owner || boxes == null)
        {
            return;
        }
        foreach (TextMesh box in boxes)
        {
            if (box && box.gameObject.activeSelf)
            {
                box.gameObject.SetActive(false);
            }
        }
    }

    private static bool Make(LookUI ui)
    {
        // Boxes are rebuilt when the UI changes or when any box has been destroyed, since a
        // destroyed Unity object tests false.
        if (owner == ui && boxes != null && boxes.All(b => b))
        {
            return true;
        }
        TextMesh left = textLicon(ui);
        TextMesh right = textRIcon(ui);
        if (!left || !right)
        {
            return false;
        }
        lastLine = right.transform.localPosition;
        lineStep = right.transform.localPosition - left.transform.localPosition;
        Renderer mouse = mouseRIcon(ui);
        // If the right icon has a mouse glyph below it, its path is found so the glyph can be
        // switched off in each copy.
        string mousePath = mouse && mouse.transform != right.transform && mouse.transform.IsChildOf(right.transform)
            ? PathIn(right.transform, mouse.transform)
            : null;
        // Four inactive copies of the right icon. Rows past the fourth get no box.
        boxes = new TextMesh[4];
        for (int i = 0; i < boxes.Length; i++)
        {
            GameObject copy = UnityEngine.Object.Instantiate(right.gameObject, right.transform.parent, false);
            copy.name = "EconomyOverhaul key box " + i;
            copy.transform.localRotation = right.transform.localRotation;
            copy.transform.localScale = right.transform.localScale;
            Transform glyph = mousePath != null ? copy.transform.Find(mousePath) : null;
            if (glyph && glyph.GetComponent<Renderer>())
            {
                glyph.GetComponent<Renderer>().enabled = false;
            }
            copy.SetActive(false);
            boxes[i] = copy.GetComponent<TextMesh>();
        }
        owner = ui;
        return true;
    }

    private static string PathIn(Transform root, Transform t)
    {
        // Builds a slash path from root down to t for Transform.Find. With root R and R > A > B, t
        // = B gives "A/B".
        List<string> names = new List<string>();
        for (Transform step = t; step && step != root; step = step.parent)
        {
            names.Insert(0, step.name);
        }
        return string.Join("/", names);
    }
}

[HarmonyPatch(typeof(LookUI), "ShowHoldText")]
internal static class RodHintShowPatch
{
    private static void Postfix(LookUI __instance, PickupableItem item)
    {
        if (WoodPoles.Registered)
        {
            RodHints.Show(__instance, item);
        }
    }
}

[HarmonyPatch(typeof(LookUI), "HideIcons")]
internal static class RodHintHidePatch
{
    private static void Postfix(LookUI __instance)
    {
        RodHints.Hide(__instance);
    }
}

internal static class RodPointedHintPatch
{
    internal static void Postfix(LookUI __instance, GoPointerButton button)
    {
        if (WoodPoles.Registered)
        {
            RodHints.ShowPointed(__instance, button);
        }
    }
}
