// Stand-in for the game's own assembly (Assembly-CSharp.dll), written from the plug-in's calls
// only: notifications, the crate-seal popup, inventory slots, crate contents, the cargo carrier,
// UI sounds and the game's own settings.
//
// Host-facing (set-up S6): a NotificationUi with its private `text` TextMesh and `UI` GameObject;
// ShowNotification(text) writes the text and shows the box. CrateSealUI.instance.ShowUI() opens
// the popup (a crate's own alt-activate names itself first); while open, the Activate key
// confirms (Activate) and the Interact key closes it (HideUI).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static partial class Settings
{
    public static bool controlsTextEnabled = true;
}

public enum UISounds { Click, saw, small_knock, door_stuff_snap }

public partial class UISoundPlayer : MonoBehaviour
{
    public static UISoundPlayer instance;
    public UISounds lastSound;

    private void Awake() => instance = this;

    public void PlayUISound(UISounds sound, float volume, float pitch) => lastSound = sound;
}

public partial class NotificationUi : MonoBehaviour
{
    public static NotificationUi instance;
    private TextMesh text;
    private GameObject UI;

    private void Awake() => instance = this;

    public void ShowNotification(string notification)
    {
        if (text) text.text = notification;
        if (UI) UI.SetActive(true);
    }
}

/// <summary>The popup that asks to seal a crate.</summary>
public partial class CrateSealUI : MonoBehaviour
{
    public static CrateSealUI instance;
    internal ShipItemCrate crate;
    private GameObject ui;
    private bool shown;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowUI()
    {
        shown = true;
        if (ui) ui.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HideUI()
    {
        crate = null;
        shown = false;
        if (ui) ui.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!shown) return;
        if (GameInput.GetKeyDown(InputName.Activate)) Activate();
        else if (GameInput.GetKeyDown(InputName.Interact)) HideUI();
    }

    /// <summary>Confirms and closes the popup.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Activate() => HideUI();
}

/// <summary>An inventory slot: pressed with an item in hand it stores it, pressed with an empty
/// hand it hands the stored item back.</summary>
public partial class GPButtonInventorySlot : GoPointerButton
{
    public int slotIndex;
    private ShipItem currentItem;

    public override void OnActivate(GoPointer activatingPointer)
    {
        if (!activatingPointer) return;
        if (!currentItem && activatingPointer.GetHeldItem() is ShipItem held) InsertItem(held);
        else if (currentItem && !activatingPointer.GetHeldItem()) TakeOut(activatingPointer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InsertItem(ShipItem item)
    {
        if (!item || currentItem) return;
        if (item.held) item.held.LetGo();
        currentItem = item;
        if (item.itemRigidbodyC) item.itemRigidbodyC.Stored(null, this);
        item.OnEnterInventory(slotIndex);
        item.gameObject.SetActive(false);
    }

    private void TakeOut(GoPointer pointer)
    {
        ShipItem item = currentItem;
        currentItem = null;
        item.gameObject.SetActive(true);
        if (item.itemRigidbodyC) item.itemRigidbodyC.Stored(null, null);
        pointer.PickUpItem(item);
    }
}

/// <summary>What a crate holds.</summary>
public partial class CrateInventory : MonoBehaviour
{
    private readonly List<ShipItem> containedItems = new List<ShipItem>();

    public void InsertItem(ShipItem item)
    {
        if (!item || containedItems.Contains(item)) return;
        containedItems.Add(item);
        if (item.itemRigidbodyC) item.itemRigidbodyC.Stored(this, null);
        item.gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WithdrawItem(ShipItem item)
    {
        if (!containedItems.Remove(item)) return;
        item.gameObject.SetActive(true);
        if (item.itemRigidbodyC) item.itemRigidbodyC.Stored(null, null);
    }
}

/// <summary>A cart that carries items put on it.</summary>
public partial class CargoCarrier : MonoBehaviour
{
    private readonly List<ShipItem> carriedItems = new List<ShipItem>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InsertItem(ShipItem item)
    {
        if (!item || carriedItems.Contains(item)) return;
        carriedItems.Add(item);
        item.transform.SetParent(transform, true);
    }
}
