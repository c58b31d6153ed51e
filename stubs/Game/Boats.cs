// Stand-in for the game's own assembly (Assembly-CSharp.dll), written from the plug-in's calls
// only: boats, their hull damage and flooding, paint, parts, masts, embark colliders, hatches and
// the push buttons on boats and docks.
//
// Host-facing boat (set-up S5):
//   boat root: Rigidbody + PurchasableBoat + SaveableObject (sceneIndex) + BoatDamage;
//     child "deck" (the boat's frame for items: GameState.currentBoat, item.currentActualBoat)
//       child with a Collider + BoatEmbarkCollider whose walkCollider is a separate, still
//       Transform (the walk copy of the deck, tagged EmbarkColPlayer for the player's walk);
//     a child with GPButtonBoatPushCol (the boat's push button).
//   item.EnterBoat(the embark collider) boards an item (internal to the game; the plug-in and a
//   host call it by reflection).
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A boat the player can buy, at its price.</summary>
public partial class PurchasableBoat : MonoBehaviour
{
    public int price;
}

/// <summary>Hull damage, the hull's capacity and the oakum caulking it, and the share of rain kept
/// out by the boat's parts.</summary>
public partial class BoatDamage : MonoBehaviour
{
    public float hullDamage;
    public float capacity;
    public float oakum;
    public float rainIntakeReduction;

    /// <summary>A knock to the hull adds its damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Impact(float damage) => hullDamage += damage;
}

/// <summary>The hull's damage decal, whose material carries the crack texture.</summary>
public partial class HullDamageTexture : MonoBehaviour { }

/// <summary>The visible water inside a hull.</summary>
public partial class BoatDamageWater : MonoBehaviour
{
    public BoatDamage damage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (!damage) damage = GetComponentInParent<BoatDamage>();
    }
}

/// <summary>The collider that lets things aboard; its walk collider is the still copy of the
/// deck that walking players and item bodies use.</summary>
public partial class BoatEmbarkCollider : MonoBehaviour
{
    public Transform walkCollider;
}

/// <summary>A boat's paintable renderers and materials.</summary>
public partial class BoatCustomColors : MonoBehaviour
{
    public MeshRenderer[] mainHulls;
    public MeshRenderer[] mainHullsExtra;
    public MeshRenderer[] upperHulls;
    public MeshRenderer[] trims;
    public Material paintedMainHullMat;
    public Material paintedMainHullExtraMat;
    public Material paintedUpperHullMat;
    public Material paintedTrimMat;
    private Material initialMainHullMat;
    private Material initialMainHullExtraMat;
    private Material initialUpperHullMat;
    private Material initialTrimMat;
}

/// <summary>A boat's optional parts; refreshing them re-applies which are installed, which puts
/// the hull's rain intake reduction back to what the parts keep out.</summary>
public partial class BoatCustomParts : MonoBehaviour
{
    /// <summary>The share of rain the installed parts keep out, set by the host.</summary>
    public float rainIntakeReduction;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshParts()
    {
        BoatDamage damage = GetComponent<BoatDamage>();
        if (damage) damage.rainIntakeReduction = rainIntakeReduction;
    }
}

public partial class Mast : MonoBehaviour
{
    public Transform walkColMast;
}

/// <summary>A hatch that opens and closes when pressed.</summary>
public partial class GPButtonTrapdoor : GoPointerButton
{
    public Transform importedActualBoat;
    private bool inMotion;
    private bool open;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnActivate()
    {
        open = !open;
        inMotion = true;
    }

    /// <summary>The hatch has swung by the next frame: open, its door (collider) is out of the
    /// hole; shut, it closes the hole.</summary>
    private void Update()
    {
        if (!inMotion) return;
        inMotion = false;
        Collider door = GetComponent<Collider>();
        if (door) door.enabled = !open;
    }
}

/// <summary>The boat's push button: clicked from ashore it pushes the boat away along the
/// pointer's look, and up.</summary>
public partial class GPButtonBoatPushCol : GoPointerButton
{
    private float pushForceMult;
    private float upForceMult;
    private float verticalOffset;
    private float baseMass;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ExtraFixedUpdate()
    {
        Rigidbody boat = GetComponentInParent<Rigidbody>();
        if (!isClicked || !pointedAtBy || !boat) return;
        Transform eye = pointedAtBy.transform;
        Vector3 force = pushForceMult * baseMass * eye.forward + upForceMult * baseMass * Vector3.up;
        boat.AddForceAtPosition(force, eye.position + Vector3.up * verticalOffset);
    }
}

/// <summary>A dock's push collider: clicked from the player's boat it pushes that boat along the
/// pointer's look (a negative multiplier pushes it away).</summary>
public partial class DockPushCol : GoPointerButton
{
    private float pushForceMult;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ExtraFixedUpdate()
    {
        Rigidbody boat = GameState.currentBoat && GameState.currentBoat.parent ? GameState.currentBoat.parent.GetComponent<Rigidbody>() : null;
        if (!isClicked || !pointedAtBy || !boat) return;
        boat.AddForce(pushForceMult * boat.mass * pointedAtBy.transform.forward);
    }
}
