// Stand-in for the game's own assembly (Assembly-CSharp.dll), written from the plug-in's calls
// only: the player's pointer (hand), its targeter ghost, the look prompt and the game's input.
//
// Host-facing:
//   A GoPointer on a GameObject whose transform is the eye/hand (forward = look direction), with
//   a GoPointerTargeter and a LookUI found on the same object or its children.
//   pointer.PickUpItem(item)  puts the item in the hand (item.held = pointer, then item.OnPickup).
//   pointer.DropItem()        lets it go (the hand empties, item.OnDrop runs while item.held still
//                             names the hand, then item.held is cleared).
//   Each LateUpdate casts a ray along the pointer's forward (DoRaycast) to find the pointed button,
//   reads the keys bound in GameInput, poses the held item in front of the hand and shows the
//   pointed button's look text, or else the held item's.
//   Keys: GameInput.Bind(InputName, KeyCode), then UnityEngine.Input.Press/Release. Activate picks
//   up the pointed item or presses the pointed button; Interact held builds throw power and its
//   release drops; AltActivate presses the held item (or, with an empty hand, the pointed button)
//   and AltActivate held calls OnAltHeld on the held item. GameInput.wheel is the scroll input.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class GoPointer : MonoBehaviour
{
    public LookUI lookUI;
    /// <summary>How far the pointer reaches.</summary>
    public float lookRange = 3f;
    private PickupableItem heldItem;
    private GoPointerButton pointedAtButton;
    private float currentLookDistance;
    private Vector3 heldItemLocalPos;
    private Quaternion heldItemLocalRot = Quaternion.identity;
    private Vector3 bigItemLocalPos;
    private Vector3 decolLocalPos;
    private Quaternion bigItemLocalRot = Quaternion.identity;
    private float currentThrowPower;
    private GoPointerTargeter targeter;

    private void Awake()
    {
        if (!lookUI) lookUI = GetComponentInChildren<LookUI>();
        targeter = GetComponentInChildren<GoPointerTargeter>();
    }

    public PickupableItem GetHeldItem() => heldItem;

    public ShipItem GetPointedAtItem() => pointedAtButton as ShipItem;

    public GoPointerTargeter GetTargeter() => targeter ? targeter : (targeter = GetComponentInChildren<GoPointerTargeter>());

    /// <summary>Takes the item into the hand where it is, relative to the hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickUpItem(PickupableItem item)
    {
        if (!item || heldItem) return;
        heldItem = item;
        Vector3 local = transform.InverseTransformPoint(item.transform.position);
        Quaternion turn = Quaternion.Inverse(transform.rotation) * item.transform.rotation;
        if (item.big)
        {
            bigItemLocalPos = decolLocalPos = local;
            bigItemLocalRot = turn;
        }
        else
        {
            heldItemLocalPos = local;
            heldItemLocalRot = turn;
        }
        item.held = this;
        item.OnPickup();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItem()
    {
        PickupableItem item = heldItem;
        if (!item) return;
        heldItem = null;
        currentThrowPower = 0f;
        item.OnDrop();
        item.held = null;
    }

    /// <summary>The hand lets go of its item without dropping it (it goes into a slot).</summary>
    internal void LetGo()
    {
        if (heldItem) heldItem.held = null;
        heldItem = null;
        currentThrowPower = 0f;
    }

    /// <summary>Finds the button under the pointer's forward ray within reach. An item counts
    /// through its own colliders or its rigidbody copy's; the held item is passed over, and so,
    /// by an empty hand, are nailed items other than crates.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoRaycast()
    {
        GoPointerButton found = null;
        float distance = 0f;
        RaycastHit[] hits = Physics.RaycastAll(transform.position, transform.forward, lookRange);
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            GoPointerButton button = hit.collider.GetComponentInParent<GoPointerButton>();
            if (!button)
            {
                ItemRigidbody copy = hit.collider.GetComponentInParent<ItemRigidbody>();
                button = copy ? copy.GetShipItem() : null;
            }
            if (!button || button == heldItem) continue;
            ShipItem item = button as ShipItem;
            if (item && !heldItem && !(item is ShipItemCrate) && item.nailed) break;
            found = button;
            distance = hit.distance;
            break;
        }
        if (pointedAtButton && pointedAtButton != found)
        {
            pointedAtButton.isLookedAt = false;
            pointedAtButton.isClicked = false;
            pointedAtButton.pointedAtBy = null;
        }
        pointedAtButton = found;
        currentLookDistance = distance;
        if (!found) return;
        found.isLookedAt = true;
        found.pointedAtBy = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        DoRaycast();
        if (GameState.playing && !GameState.inCursorMenu) Keys();
        Hold();
        if (!lookUI) return;
        if (pointedAtButton) lookUI.ShowLookText(pointedAtButton);
        else if (heldItem) lookUI.ShowHoldText(heldItem);
        else lookUI.ClearText();
    }

    private void Keys()
    {
        if (pointedAtButton) pointedAtButton.isClicked = GameInput.GetKey(InputName.Activate);
        float wheel = GameInput.GetScrollAxis();
        if (heldItem && wheel != 0f) heldItem.OnScroll(wheel);
        if (GameInput.GetKeyDown(InputName.Activate))
        {
            if (!heldItem && pointedAtButton is PickupableItem item) PickUpItem(item);
            else if (!heldItem && pointedAtButton) pointedAtButton.OnActivate(this);
            else if (heldItem) heldItem.OnActivate(this);
        }
        else if (heldItem && GameInput.GetKey(InputName.Interact)) currentThrowPower += Time.deltaTime;
        else if (heldItem && GameInput.GetKeyUp(InputName.Interact)) Drop();
        if (GameInput.GetKeyDown(InputName.AltActivate))
        {
            if (heldItem) heldItem.OnAltActivate(this);
            else if (pointedAtButton) pointedAtButton.OnAltActivate(this);
        }
        else if (heldItem && GameInput.GetKey(InputName.AltActivate)) heldItem.OnAltHeld();
    }

    /// <summary>A blocked item stays in the hand unless obstructed dropping is allowed for this
    /// drop.</summary>
    private void Drop()
    {
        ShipItem item = heldItem as ShipItem;
        PickupableItemCollisionChecker checker = item ? item.colChecker : null;
        bool blocked = checker && checker.collisions > 0 && !checker.allowObstructedDropping;
        if (checker) checker.allowObstructedDropping = false;
        if (!blocked) DropItem();
    }

    /// <summary>The held item sits at its hold point, turned by its held rotation offset about
    /// the hand's right.</summary>
    private void Hold()
    {
        if (!heldItem) return;
        Vector3 local = heldItem.big ? bigItemLocalPos : heldItemLocalPos;
        Quaternion turn = heldItem.big ? bigItemLocalRot : heldItemLocalRot;
        heldItem.transform.SetPositionAndRotation(transform.TransformPoint(local),
            transform.rotation * Quaternion.AngleAxis(heldItem.heldRotationOffset, Vector3.right) * turn);
    }
}

/// <summary>The ghost that shows where a held item would go. DisplayTargeter shows it for the
/// frame it is called in and the next; without a call it goes off.</summary>
public partial class GoPointerTargeter : MonoBehaviour
{
    private bool targeterActive;
    private Mesh activeMesh;
    private Vector3 activePos;
    private Quaternion activeRot = Quaternion.identity;
    private Material targeterMaterial;
    private GameObject targeter;
    private MeshFilter filter;
    private MeshRenderer renderer;
    private int shownFrame = -1;

    public void DisplayTargeter(Vector3 pos, Quaternion rot, Mesh mesh)
    {
        targeterActive = true;
        activePos = pos;
        activeRot = rot;
        activeMesh = mesh;
        shownFrame = Time.frameCount;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (targeterActive && Time.frameCount - shownFrame > 1) targeterActive = false;
        if (renderer) renderer.enabled = targeterActive;
        if (!targeterActive || !targeter) return;
        if (filter) filter.sharedMesh = activeMesh;
        if (renderer && targeterMaterial) renderer.sharedMaterial = targeterMaterial;
        targeter.transform.SetPositionAndRotation(activePos, activeRot);
    }
}

/// <summary>The look prompt: the pointed or held item's text, the controls line and the mouse
/// button icons.</summary>
public partial class LookUI : MonoBehaviour
{
    private TextMesh controlsText;
    private TextMesh hintText;
    private TextMesh descriptionText;
    private TextMesh textLicon;
    private TextMesh textRIcon;
    private Renderer mouseLIcon;
    private Renderer mouseRIcon;
    private GoPointer pointer;

    private void Awake()
    {
        if (!pointer) pointer = GetComponentInParent<GoPointer>();
    }

    /// <summary>The pointed button's text, and "pick up" with its icon for a pickable item when
    /// the hand is empty.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowLookText(GoPointerButton button)
    {
        if (button is ShipItem item) item.UpdateLookText();
        SetText(descriptionText, Join(button.lookText, button.description));
        SetText(hintText, "");
        bool pickable = button is PickupableItem && !(pointer && pointer.GetHeldItem());
        SetText(controlsText, Settings.controlsTextEnabled && pickable ? "pick up\n" : "");
        HideIcons();
        if (Settings.controlsTextEnabled && pickable) ShowLicon();
    }

    /// <summary>The held item's text; its controls are the item's own.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowHoldText(PickupableItem item)
    {
        SetText(descriptionText, Join(item.lookText, item.description));
        SetText(hintText, "");
        SetText(controlsText, "");
        HideIcons();
    }

    internal void ClearText()
    {
        SetText(descriptionText, "");
        SetText(hintText, "");
        SetText(controlsText, "");
        HideIcons();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HideIcons()
    {
        if (mouseLIcon) mouseLIcon.enabled = false;
        if (mouseRIcon) mouseRIcon.enabled = false;
        if (textLicon) textLicon.gameObject.SetActive(false);
        if (textRIcon) textRIcon.gameObject.SetActive(false);
    }

    private void ShowLicon()
    {
        if (mouseLIcon) mouseLIcon.enabled = true;
        if (textLicon) textLicon.gameObject.SetActive(true);
    }

    private void ShowRicon()
    {
        if (mouseRIcon) mouseRIcon.enabled = true;
        if (textRIcon) textRIcon.gameObject.SetActive(true);
    }

    private static void SetText(TextMesh mesh, string text)
    {
        if (mesh) mesh.text = text;
    }

    private static string Join(string first, string second) =>
        string.IsNullOrEmpty(first) ? second ?? "" : string.IsNullOrEmpty(second) ? first : first + "\n" + second;
}

public enum InputName { Activate, AltActivate, Interact, RotateLeft, RotateRight, ThrowBack }

/// <summary>The game's key bindings over the engine's keyboard, and the scroll wheel.</summary>
public partial class GameInput
{
    private static readonly Dictionary<InputName, KeyCode> keys = new Dictionary<InputName, KeyCode>();
    /// <summary>The wheel's input this frame, set by the host.</summary>
    public static float wheel;

    public static void Bind(InputName input, KeyCode key) => keys[input] = key;

    public static KeyCode GetKeyCode(InputName input) => keys.TryGetValue(input, out KeyCode key) ? key : KeyCode.None;

    public static bool GetKey(InputName input) => Bound(input, out KeyCode key) && Input.GetKey(key);

    public static bool GetKeyDown(InputName input) => Bound(input, out KeyCode key) && Input.GetKeyDown(key);

    public static bool GetKeyUp(InputName input) => Bound(input, out KeyCode key) && Input.GetKeyUp(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetScrollAxis() => wheel;

    private static bool Bound(InputName input, out KeyCode key) => (key = GetKeyCode(input)) != KeyCode.None;
}
