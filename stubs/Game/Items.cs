// Stand-in for the game's own assembly (Assembly-CSharp.dll), written from the plug-in's calls
// only: pointer buttons, pickupable and ship items, their tools (hammer, axe, crate, light,
// bottle, lamp hook), hanging items, goods, the item's rigidbody copy and its collision checker.
//
// Host-facing:
//   An item is a GameObject with a ShipItem (or subclass) component, usually also a BoxCollider,
//   a MeshFilter/MeshRenderer and a SaveablePrefab. On Awake (when its object first turns active)
//   the item makes its physics copy: a separate GameObject "<name> (body)" with a Rigidbody, a
//   BoxCollider like the item's, a SimpleFloatingObject (with the floating parameters of the
//   item's own SimpleFloatingObject, when it has one) and an ItemRigidbody linked both ways
//   (item.itemRigidbodyC, copy.GetShipItem()). A host may link a copy of its own instead with
//   ItemRigidbody.Link(item); a copy the item no longer names does nothing.
//   Boarding: EnterBoat(collider of a BoatEmbarkCollider) puts the item on that boat
//   (currentActualBoat = the embark collider's parent, currentWalkCol = its walkCollider) and its
//   copy onto the walk collider; ExitBoat() takes it off.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Crest;
using UnityEngine;

public partial class GoPointerButton : MonoBehaviour
{
    public string description = "";
    public string lookText = "";
    public bool isLookedAt;
    public GoPointer pointedAtBy;
    public bool isClicked;
    protected bool overrideEnableOutline;
    public float outlineFlashUntil;

    private void FixedUpdate() => ExtraFixedUpdate();

    public virtual void ExtraFixedUpdate() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnActivate(GoPointer activatingPointer) => OnActivate();

    public virtual void OnActivate() { }

    /// <summary>The press with the alternate button; the parameterless overload is what items
    /// such as tools do.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnAltActivate(GoPointer activatingPointer) => OnAltActivate();

    public virtual void OnAltActivate() { }

    public virtual void OnAltHeld() { }

    /// <summary>The outline shows for the given seconds.</summary>
    public void FlashOutline(float seconds) => outlineFlashUntil = Time.time + seconds;
}

public partial class PickupableItem : GoPointerButton
{
    public GoPointer held;
    public bool big;
    public float heldRotationOffset;

    public virtual void OnPickup() { }

    public virtual void OnDrop() { }

    /// <summary>The wheel turns the held item about the hand's right axis.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnScroll(float input) => heldRotationOffset += input;
}

public partial class ShipItem : PickupableItem
{
    public bool sold;
    public bool nailed;
    public float health;
    public float amount;
    public float mass = 1f;
    public int value;
    public bool wallAttachment;
    public bool enableRedOutline;
    public ItemRigidbody itemRigidbodyC;
    public PickupableItemCollisionChecker colChecker;
    public Transform currentActualBoat;
    public Transform currentWalkCol;
    private Collider currentBoatCollider;
    internal ShopArea shopArea;
    private bool inRangeOfWall;
    private Vector3 attachPos;
    private Quaternion attachRot = Quaternion.identity;
    private int inventorySlot = -1;

    /// <summary>How far a held wall item looks for a wall.</summary>
    public float wallReach = 1.3f;

    private void Awake()
    {
        if (itemRigidbodyC && itemRigidbodyC.GetShipItem() == this) return;
        var copy = new GameObject(name + " (body)");
        copy.layer = gameObject.layer;
        copy.transform.SetPositionAndRotation(transform.position, transform.rotation);
        copy.AddComponent<Rigidbody>();
        var own = GetComponent<BoxCollider>();
        var box = copy.AddComponent<BoxCollider>();
        if (own)
        {
            box.center = own.center;
            box.size = own.size;
        }
        var floater = copy.AddComponent<SimpleFloatingObject>();
        var given = GetComponent<SimpleFloatingObject>();
        if (given) floater.Take(given);
        copy.AddComponent<ItemRigidbody>().Link(this);
    }

    /// <summary>A held wall item aims at the wall ahead of its body and shows the targeter there.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Update()
    {
        if (!held || !wallAttachment || !itemRigidbodyC) return;
        Transform copy = itemRigidbodyC.transform;
        inRangeOfWall = Physics.Raycast(new Ray(copy.position, copy.forward), out RaycastHit hit, wallReach)
            && !hit.collider.GetComponentInParent<ShipItem>() && !hit.collider.GetComponentInParent<ItemRigidbody>();
        if (!inRangeOfWall) return;
        attachPos = hit.point;
        attachRot = Quaternion.LookRotation(-hit.normal, Vector3.up);
        MeshFilter filter = GetComponent<MeshFilter>();
        SetUpTargeter(attachPos, attachRot, filter ? filter.sharedMesh : null);
    }

    private void SetUpTargeter(Vector3 pos, Quaternion rot, Mesh mesh)
    {
        GoPointerTargeter targeter = held ? held.GetTargeter() : null;
        if (targeter) targeter.DisplayTargeter(pos, rot, mesh);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ExtraFixedUpdate() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnPickup()
    {
        if (itemRigidbodyC) itemRigidbodyC.attached = false;
        inventorySlot = -1;
    }

    /// <summary>A wall item in range is left attached at the aimed pose.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDrop()
    {
        if (!wallAttachment || !inRangeOfWall) return;
        transform.SetPositionAndRotation(attachPos, attachRot);
        if (!itemRigidbodyC) return;
        if (currentActualBoat && currentWalkCol) itemRigidbodyC.ForceRigidbodyToWalkCol();
        else itemRigidbodyC.transform.SetPositionAndRotation(attachPos, attachRot);
        itemRigidbodyC.attached = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnEnterInventory(int slot) => inventorySlot = slot;

    public int GetCurrentInventorySlot() => inventorySlot;

    public ItemRigidbody GetItemRigidbody() => itemRigidbodyC;

    /// <summary>The look text follows the item's state; the game writes it before showing it. A
    /// plain item has none.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void UpdateLookText() => lookText = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DestroyItem()
    {
        if (held) held.DropItem();
        if (itemRigidbodyC) Destroy(itemRigidbodyC.gameObject);
        Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void EnterBoat(Collider boatCollider)
    {
        var embark = boatCollider ? boatCollider.GetComponent<BoatEmbarkCollider>() : null;
        if (!embark) return;
        currentBoatCollider = boatCollider;
        currentActualBoat = embark.transform.parent;
        currentWalkCol = embark.walkCollider;
        transform.SetParent(currentActualBoat, true);
        if (itemRigidbodyC) itemRigidbodyC.Boarded(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void ExitBoat()
    {
        currentBoatCollider = null;
        currentActualBoat = null;
        currentWalkCol = null;
        transform.SetParent(FloatingOriginManager.instance ? FloatingOriginManager.instance.transform : null, true);
        if (itemRigidbodyC) itemRigidbodyC.Boarded(false);
    }
}

public partial class ShipItemHammer : ShipItem
{
    /// <summary>Nails or un-nails what the hand points at.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnAltActivate()
    {
        ShipItem target = sold && held ? held.GetPointedAtItem() : null;
        if (!target || target == this) return;
        if (target.nailed) UnnailItem(target);
        else if (RaycastHitsFloor(target)) NailItem(target);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnAltHeld() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void NailItem(ShipItem item)
    {
        item.nailed = true;
        if (item.itemRigidbodyC) item.itemRigidbodyC.attached = true;
    }

    private void UnnailItem(ShipItem item)
    {
        item.nailed = false;
        if (item.itemRigidbodyC && !item.wallAttachment) item.itemRigidbodyC.attached = false;
    }

    /// <summary>Whether the item stands on something solid that is not an item: a ray down from
    /// just above its body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RaycastHitsFloor(ShipItem item)
    {
        Transform body = item.itemRigidbodyC ? item.itemRigidbodyC.transform : item.transform;
        foreach (RaycastHit hit in Physics.RaycastAll(body.position + Vector3.up * 0.1f, Vector3.down, 1f))
        {
            if (hit.collider.GetComponentInParent<ShipItem>() == item) continue;
            if (hit.collider.GetComponentInParent<ItemRigidbody>() is ItemRigidbody other && other.GetShipItem() == item) continue;
            return !hit.collider.GetComponentInParent<ShipItem>();
        }
        return false;
    }
}

public partial class ShipItemAxe : ShipItem
{
    private ShipItem currentlyChoppedItem;

    /// <summary>The axe may be used on a pointed good that is loose and sold.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AllowOnItemClick(GoPointerButton lookedAtButton)
    {
        return lookedAtButton is ShipItem item && item.sold && !item.nailed && !item.held && item != this && item.GetComponent<Good>();
    }

    /// <summary>Starts a chop at the pointed item; the blow lands on the next update.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnAltActivate()
    {
        if (!sold || !held) return;
        ShipItem target = held.GetPointedAtItem();
        currentlyChoppedItem = target && AllowOnItemClick(target) ? target : null;
    }

    public override void Update()
    {
        base.Update();
        if (!currentlyChoppedItem) return;
        ShipItem item = currentlyChoppedItem;
        currentlyChoppedItem = null;
        ChopItem(item);
    }

    /// <summary>The chopped item is used up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ChopItem(ShipItem item) => item.DestroyItem();
}

public partial class ShipItemCrate : ShipItem
{
    /// <summary>The crate's own press opens the seal popup for it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnAltActivate(GoPointer activatingPointer)
    {
        if (!sold || !CrateSealUI.instance) return;
        CrateSealUI.instance.crate = this;
        CrateSealUI.instance.ShowUI();
    }
}

public partial class ShipItemLight : ShipItem
{
    private Light light;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLight(bool state)
    {
        if (light) light.enabled = state;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDrop() => base.OnDrop();
}

public partial class ShipItemBottle : ShipItem { }

public partial class ShipItemLampHook : ShipItem { }

/// <summary>An item that hangs from a hook (a lamp): a joint on the hook's body holds the
/// item's body.</summary>
public partial class HangableItem : MonoBehaviour
{
    private Collider currentHook;
    private ConfigurableJoint joint;

    public bool IsHanging() => currentHook && joint;

    public void ConnectJoint(Collider hook)
    {
        ShipItem item = GetComponent<ShipItem>();
        Rigidbody hookBody = hook ? hook.attachedRigidbody : null;
        Rigidbody own = item && item.itemRigidbodyC ? item.itemRigidbodyC.GetBody() : null;
        if (!hookBody || !own) return;
        currentHook = hook;
        joint = hookBody.gameObject.AddComponent<ConfigurableJoint>();
        joint.connectedBody = own;
    }

    /// <summary>A hook whose joint is gone no longer holds the item.</summary>
    private void LateUpdate()
    {
        if (currentHook && !joint) currentHook = null;
    }
}

/// <summary>The trade good an item carries.</summary>
public partial class Good : MonoBehaviour
{
    public int index;
    public string sizeDescription = "";
    private Mission assignedMission;

    public Mission GetAssignedMission() => assignedMission;

    /// <summary>Hands the good to its mission, which pays its gold and reputation.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deliver()
    {
        Mission mission = assignedMission;
        if (mission == null) return;
        PlayerGold.Add(mission.currency, mission.GetDeliveryPrice());
        mission.reputationEarned += mission.GetDeliveryRep();
        assignedMission = null;
    }
}

/// <summary>The physics copy of a ship item: a Rigidbody on a transform of its own. Off a boat it
/// sits where the item is; on a boat it lives on the boat's walk collider, and the item follows
/// it through the boat's frame.</summary>
public partial class ItemRigidbody : MonoBehaviour
{
    public bool attached;
    public bool inStove;
    private ShipItem item;
    private Rigidbody body;
    private BoxCollider boxCol;
    private SimpleFloatingObject floater;
    private bool onBoat;
    private CrateInventory currentBox;
    private GPButtonInventorySlot currentInventorySlot;

    /// <summary>Links this copy and the item both ways and takes the copy's parts.</summary>
    public void Link(ShipItem shipItem)
    {
        item = shipItem;
        if (item) item.itemRigidbodyC = this;
        body = GetComponent<Rigidbody>();
        boxCol = GetComponent<BoxCollider>();
        floater = GetComponent<SimpleFloatingObject>();
        UpdateMass();
    }

    /// <summary>The copy starts where the item was put after it was made.</summary>
    private void Start() => Snap();

    /// <summary>Moves the copy to the item: onto the walk collider on a boat, else to its pose.</summary>
    internal void Snap()
    {
        if (!item) return;
        if (onBoat) ForceRigidbodyToWalkCol();
        else Put(item.transform.position, item.transform.rotation);
    }

    public ShipItem GetShipItem() => item;

    public Rigidbody GetBody() => body;

    public CrateInventory GetCurrentBox() => currentBox;

    public GPButtonInventorySlot GetCurrentInventorySlot() => currentInventorySlot;

    internal void Boarded(bool boarded)
    {
        onBoat = boarded;
        Snap();
    }

    internal void Stored(CrateInventory box, GPButtonInventorySlot slot)
    {
        currentBox = box;
        currentInventorySlot = slot;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMass()
    {
        if (body && item) body.mass = item.mass;
    }

    /// <summary>Puts the copy on the walk collider at the item's place on its boat.</summary>
    public void ForceRigidbodyToWalkCol()
    {
        if (!item || !item.currentActualBoat || !item.currentWalkCol) return;
        Transform boat = item.currentActualBoat, walk = item.currentWalkCol;
        Put(walk.TransformPoint(boat.InverseTransformPoint(item.transform.position)),
            walk.rotation * (Quaternion.Inverse(boat.rotation) * item.transform.rotation));
    }

    private void Put(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (!body) return;
        body.position = position;
        body.rotation = rotation;
    }

    /// <summary>A held item carries its copy along; otherwise the item follows its copy.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (!item || item.itemRigidbodyC != this) return;
        if (body) body.isKinematic = item.held || attached || item.nailed;
        if (item.held)
        {
            if (onBoat) ForceRigidbodyToWalkCol();
            else Put(item.transform.position, item.transform.rotation);
        }
        else if (onBoat && item.currentActualBoat && item.currentWalkCol)
        {
            Transform boat = item.currentActualBoat, walk = item.currentWalkCol;
            item.transform.SetPositionAndRotation(boat.TransformPoint(walk.InverseTransformPoint(transform.position)),
                boat.rotation * (Quaternion.Inverse(walk.rotation) * transform.rotation));
        }
        else item.transform.SetPositionAndRotation(transform.position, transform.rotation);
    }
}

/// <summary>Counts what the held item overlaps; a blocked item shows a red outline and cannot
/// be dropped unless obstructed dropping is allowed.</summary>
public partial class PickupableItemCollisionChecker : MonoBehaviour
{
    public int collisions;
    public bool allowObstructedDropping;
    private ShipItem item;

    private void Awake()
    {
        item = GetComponentInParent<ShipItem>();
        if (item) item.colChecker = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (item) item.enableRedOutline = item.held && collisions > 0;
    }
}
