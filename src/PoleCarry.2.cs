using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CalneNia;

///<summary>
/// Picks a pole up together with the things nailed on it: each of them keeps
/// its place in the pole's frame while the pole is carried.
/// </summary>
/// <remarks>
/// Nothing here is a child: each thing keeps its own Rigidbody and collider,
/// its colliders made triggers while it rides, and is put back in the pole's
/// frame after the physics step (<c>PoleCarry.AfterStep</c>) and again before
/// rendering. The pole's box collider reaches out to the end of the chain of
/// poles lying along it, and its body takes the chain's mass.
/// </remarks>
internal static class PoleCarry
{
	/// <summary>One thing riding on a pole.</summary>
	internal sealed class Thing
	{
		/// <summary>The thing itself.</summary>
		internal ShipItem item;

		/// <summary>For a hung thing, the carried lamp hook it hangs from.</summary>
		internal ShipItem hook;

		/// <summary>Where the thing lay, in the pole's frame at pickup.</summary>
		internal Vector3 at;

		/// <summary>Its rotation, in the pole's frame at pickup.</summary>
		internal Quaternion turn;

		/// <summary>On <see cref="hook"/> rather than on the pole.</summary>
		internal bool hung;
	}

	/// <summary>One picked-up pole and what rides it.</summary>
	internal sealed class Load
	{
		/// <summary>The pole itself.</summary>
		internal ShipItem pole;

		/// <summary>The pole's reach now - the pole's own length plus the poles chained on its end.</summary>
		internal float reach;

		/// <summary>The pole's mass now - its own plus the poles chained on it.</summary>
		internal float mass;

		/// <summary>What rides it.</summary>
		internal readonly List<Thing> things = new List<Thing>();
	}

	/// <summary>
	/// Keyed by the pole's ItemRigidbody, because AfterStep is handed that body and not the
	/// ShipItem.
	/// </summary>
	private static readonly Dictionary<ItemRigidbody, Load> loads = new Dictionary<ItemRigidbody, Load>();
	/// <summary>
	/// Each riding thing maps to the one load it rides; a thing never rides two loads at once.
	/// </summary>
	private static readonly Dictionary<ShipItem, Load> riding = new Dictionary<ShipItem, Load>();
	/// <summary>
	/// The riding things' bodies, so AfterStep can tell at once that a body is one to make a
	/// trigger.
	/// </summary>
	private static readonly HashSet<ItemRigidbody> ridingCopies = new HashSet<ItemRigidbody>();
	private static readonly MethodInfo exitBoat = AccessTools.Method(typeof(ShipItem), "ExitBoat");
	private static readonly MethodInfo enterBoat = AccessTools.Method(typeof(ShipItem), "EnterBoat");
	private static readonly MethodInfo hangLate = AccessTools.Method(typeof(HangableItem), "LateUpdate");
	private static readonly AccessTools.FieldRef<ShipItem, Collider> boatCollider =
		AccessTools.FieldRefAccess<ShipItem, Collider>("currentBoatCollider");
	private static ShipItem crateWithdrawn;
	/// <summary>
	/// -1 never equals Time.frameCount, so no pole counts as coming out of a crate before the first
	/// withdrawal.
	/// </summary>
	private static int crateWithdrawnFrame = -1;
	private static bool hooked;

	/// <summary>
	/// How far, in metres, a thing may lie beyond a pole's ends and still be
	/// on it.
	/// </summary>
	internal const float Near = 0.02f;

	/// <summary>
	/// How straight one pole has to lie along another to carry the chain on -
	/// cos of 5 degrees.
	/// </summary>
	internal const float Straight = 0.996f;

	/// <summary>Message for a pole whose length is held by what is on it.</summary>
	internal const string LengthFixed = "Length fixed: things on the pole";

	/// <summary>Whether a pole with things on it is picked up right now.</summary>
	internal static bool Active => loads.Count > 0;

	/// <summary>Whether the thing is riding on a pole being carried right now.</summary>
	internal static bool Riding(ShipItem item) => item && riding.ContainsKey(item);

	/// <summary>The pickup's load on a pole, if it is being carried.</summary>
	internal static Load Of(ShipItem pole) =>
		pole && pole.itemRigidbodyC != null && loads.TryGetValue(pole.itemRigidbodyC, out Load load) ? load : null;

	/// <summary>Whether the pole is picked up with things riding on it right now.</summary>
	internal static bool Carries(ShipItem pole) => (Of(pole)?.things.Count ?? 0) > 0;

	/// <summary>How far the pole reaches now, with what is standing on it.</summary>
	internal static float Reach(ShipItem pole) => Of(pole)?.reach ?? WoodPoles.Length(pole);

	/// <summary>The pole's mass now, with what is standing on it.</summary>
	internal static float Mass(ShipItem pole) => Of(pole)?.mass ?? pole.mass;

	/// <summary>
	/// The pole's frame: its held look child while it is held, otherwise its
	/// own transform.
	/// </summary>
	private static Transform Frame(ShipItem pole) =>
		((PickupableItem)pole).held && pole.transform.Find("wood pole held look") is Transform look ? look : pole.transform;

	/// <summary>
	/// A thing fixed in place - nailed, or attached to a wall - that is sold,
	/// not held and not stowed.
	/// </summary>
	private static bool Fixed(ShipItem item)
	{
		// A held or unsold item yields a null body, so it never counts as fixed.
		ItemRigidbody copy = item && item.sold && !((PickupableItem)item).held ? item.itemRigidbodyC : null;
		return copy != null && (item.nailed || item.wallAttachment && copy.attached) &&
			copy.GetCurrentInventorySlot() == null && copy.GetCurrentBox() == null && !copy.inStove;
	}

	/// <summary>A pole the crate is handing over, marked for this frame.</summary>
	internal static void WithdrawnFromCrate(ShipItem pole)
	{
		crateWithdrawn = pole;
		crateWithdrawnFrame = Time.frameCount;
	}

	/// <summary>Whether the pole is stowed, or coming out of a crate this frame.</summary>
	internal static bool Stored(ShipItem pole) =>
		pole.itemRigidbodyC.GetCurrentInventorySlot() != null || pole.transform.localScale != Vector3.one ||
		(pole == crateWithdrawn && Time.frameCount == crateWithdrawnFrame);

	/// <summary>Whether a thing sits on a pole, against its ends or its side.</summary>
	internal static bool On(ShipItem pole, ShipItem item)
	{
		Transform frame = pole.transform;
		float length = WoodPoles.Length(pole);

		// Lengthwise: along the pole, within its reach.
		const float DeckThick = 0.06f;
		// In the pole's frame the pole runs from z = 0 back to z = -length, so a 2 m pole spans
		// -2..0, widened by Near at each end.
		var at = frame.InverseTransformPoint(item.transform.position);
		var along = frame.InverseTransformDirection(item.transform.forward);
		if (Mathf.Abs(at.x) > DeckThick || Mathf.Abs(at.y) > DeckThick ||
			at.z > Near || at.z < -length - Near)
		{
			return false;
		}

		// End on: at one of the pole's ends, pointing along it.
		if (at.z <= -length + 0.01f && along.z > 0.9f || at.z >= -0.01f && along.z < -0.9f)
		{
			return true;
		}

		// Or on its side, pointing towards the pole's axis.
		var below = new Vector3(-at.x, -at.y, 0f);
		return below.magnitude > 0.01f && Vector3.Dot(along, below.normalized) > 0.7f;
	}

	/// <summary>What hangs from a lamp hook, if anything.</summary>
	private static ShipItem HungOn(ShipItem hook)
	{
		if (!hook || !((Component)hook).GetComponent<ShipItemLampHook>() || !hook.itemRigidbodyC)
		{
			return null;
		}
		// The hook's joint body is taken as the holder; it only counts if that item reports itself
		// hanging.
		Rigidbody holder = ((Component)hook.itemRigidbodyC).GetComponent<ConfigurableJoint>()?.connectedBody;
		ItemRigidbody holderCopy = holder ? ((Component)holder).GetComponent<ItemRigidbody>() : null;
		ShipItem holderItem = holderCopy ? holderCopy.GetShipItem() : null;
		return holderItem && ((Component)holderItem).GetComponent<HangableItem>()?.IsHanging() == true ? holderItem : null;
	}

	/// <summary>Still hanging from the same hook, and that hook is not held.</summary>
	private static bool StillHung(Thing t)
	{
		HangableItem hung = t.item ? ((Component)t.item).GetComponent<HangableItem>() : null;
		return hung && hung.IsHanging() && t.hook && !((PickupableItem)t.hook).held && HungOn(t.hook) == t.item;
	}

	/// <summary>
	/// The pole is picked up: the things nailed on it, and on the poles nailed
	/// on it, ride along with it, and what hangs from them too.
	/// </summary>
	internal static void PickedUp(ShipItem item)
	{
		// A thing picked up for itself no longer rides the pole it was on.
		Leave(item);
		if (!WoodPoles.IsPole(item) || !item.sold || !item.itemRigidbodyC || Stored(item))
		{
			return;
		}

		ShipItem pole = item;
		Prune();
		// A pole picked up again starts a fresh load; the old one is dropped without its length
		// being put back.
		Forget(Of(pole));

		// Everything fixed in place, then what of it lies on the pole and on
		// the poles nailed on it, breadth first.
		List<SaveablePrefab> save = SaveLoadManager.instance ? SaveLoadManager.instance.GetCurrentPrefabs() : null;
		if (save == null)
		{
			// No save running, so nothing is standing anywhere either.
			return;
		}
		var on = new List<ShipItem>();
		foreach (SaveablePrefab prefab in save)
		{
			ShipItem candidate = prefab ? prefab.GetComponent<ShipItem>() : null;
			// The pole itself is left out, or it would be found lying on itself.
			if (candidate != pole && Fixed(candidate))
			{
				on.Add(candidate);
			}
		}
		var nailed = new List<ShipItem>();
		var loose = new List<ShipItem>();
		var found = new Queue<ShipItem>();
		found.Enqueue(pole);
		// Breadth first over carriers: only nailed poles are queued, so loose things and non-poles
		// never carry further. The two lists keep any item from being taken twice.
		while (found.Count > 0)
		{
			ShipItem carrier = found.Dequeue();
			foreach (ShipItem over in on)
			{
				if (!nailed.Contains(over) && !loose.Contains(over) && On(carrier, over))
				{
					if (over.nailed)
					{
						nailed.Add(over);
						if (WoodPoles.IsPole(over))
						{
							found.Enqueue(over);
						}
					}
					else
					{
						loose.Add(over);
					}
				}
			}
		}

		// What is only attached, not nailed, is not carried: it is let go.
		foreach (ShipItem over in loose)
		{
			Leave(over);
			// Unattached before the carry starts, so the attached-only thing stays where it was
			// instead of hanging in the air.
			over.itemRigidbodyC.attached = false;
		}
		// With nothing nailed no load is made, so Active stays false for this pole.
		if (nailed.Count == 0)
		{
			if (loose.Count > 0)
			{
				Plugin.Log?.LogInfo($"Wood pole picked up: {loose.Count} thing(s) on it not locked, let go.");
			}
			return;
		}

		var load = new Load { pole = pole };
		Transform frame = pole.transform;
		foreach (ShipItem over in nailed)
		{
			Leave(over);
			load.things.Add(new Thing
			{
				item = over,
				at = frame.InverseTransformPoint(over.transform.position),
				turn = Quaternion.Inverse(frame.rotation) * over.transform.rotation
			});
			riding[over] = load;
			ridingCopies.Add(over.itemRigidbodyC);
		}

		// What hangs from a carried lamp hook goes with it.
		int hungCount = 0;
		foreach (ShipItem above in nailed)
		{
			ShipItem hung = HungOn(above);
			// A hung thing already riding this load as a nailed thing is not added a second time.
			if (hung && !(riding.TryGetValue(hung, out Load holding) && holding == load))
			{
				Leave(hung);
				// A hung thing keeps no pose of its own; its hook carries it and the hanging code
				// places it.
				load.things.Add(new Thing { item = hung, hook = above, hung = true });
				riding[hung] = load;
				hungCount++;
			}
		}
		// Reach and mass are worked out before the load is registered, so the first Follow already
		// sizes the collider.
		Chain(load);

		loads[pole.itemRigidbodyC] = load;
		Hook();

		// Tarps tied to the carried things are untied, and carried poles tell
		// the tarps they have moved.
		int untied = 0;
		if (Tarps.Registered)
		{
			foreach (ShipItem over in nailed)
			{
				untied += Tarps.UntieFrom(over);
				if (WoodPoles.IsPole(over))
				{
					Tarps.PoleMoved(over, removed: true);
				}
			}
		}
		Plugin.Log?.LogInfo($"Wood pole picked up with {nailed.Count} locked thing(s) on it" +
			(hungCount > 0 ? $", {hungCount} hung on its hooks" : "") +
			(loose.Count > 0 ? $", {loose.Count} not locked let go" : "") +
			$", reach {WoodPoles.Format(load.reach)}" +
			(untied > 0 ? $"; {untied} canvas tarp(s) untied" : "") + ".");
	}

	/// <summary>
	/// How far the chain of poles lying end to end along the pole reaches, and
	/// the mass of the pole and that chain. Each carried pole that starts at the
	/// end of the chain so far and lies straight along it carries it further.
	/// </summary>
	private static void Chain(Load load)
	{
		ShipItem pole = load.pole;
		float length = pole ? WoodPoles.Length(pole) : 0f;
		float mass = pole ? pole.mass : 0f;

		var under = new Vector3(0f, 0f, -length);
		// At most one pole joins per pass and every pass must add one, so a chain of n poles takes
		// n passes and the loop ends.
		for (int i = 0; i < load.things.Count; i++)
		{
			bool grew = false;
			foreach (Thing t in load.things)
			{
				ShipItem over = t.hung ? null : t.item;
				if (!over || over == null || !WoodPoles.IsPole(over))
				{
					continue;
				}
				// The carried pole must point along this pole within about 5 degrees (z of its
				// forward at least 0.996).
				if ((t.turn * Vector3.forward).z < Straight)
				{
					continue;
				}
				// It must start where the chain so far ends: within Near along the axis and 0.06
				// across it.
				if (Mathf.Abs(t.at.z - under.z) > Near)
				{
					continue;
				}
				var off = new Vector2(t.at.x - under.x, t.at.y - under.y);
				if (off.magnitude > 0.06f)
				{
					continue;
				}
				// The new end is the far end of the joined pole; for two 2 m poles end to end the
				// reach becomes 4 m.
				under = t.at + t.turn * (Vector3.back * WoodPoles.Length(over));
				length = -under.z;
				mass += over.mass;
				grew = true;
				break;
			}
			if (!grew)
			{
				break;
			}
		}
		load.reach = length;
		load.mass = mass;
	}

	/// <summary>
	/// After the physics step: a riding thing's colliders are made triggers,
	/// and a carried pole's things follow it.
	/// </summary>
	internal static void AfterStep(ItemRigidbody copy)
	{
		if (ridingCopies.Contains(copy))
		{
			// A riding thing does not collide on its own.
			foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
			{
				if (collider)
				{
					collider.isTrigger = true;
				}
			}
			// A riding thing is never also a load's pole here, so there is nothing to follow.
			return;
		}
		if (loads.TryGetValue(copy, out Load load))
		{
			Follow(load);
		}
	}

	/// <summary>
	/// Puts a carried thing back in its place in the pole's frame right after
	/// the physics step, and keeps the pole heavy and long enough for whatever
	/// is on it.
	/// </summary>
	private static void Follow(Load load)
	{
		ShipItem pole = load.pole;
		ItemRigidbody body = pole ? pole.itemRigidbodyC : null;
		// Stowed, in a stove, or boxed while neither held nor attached: the pole has gone away and
		// the things are let go.
		if (!body || body.GetCurrentInventorySlot() != null || body.inStove || body.GetCurrentBox() && !((PickupableItem)pole).held && !body.attached)
		{
			LetGo(load);
			return;
		}

		if (load.things.RemoveAll(t =>
			{
				// A thing picked up by itself, or a hung thing taken off its hook, leaves the load
				// and the chain is worked out again.
				bool gone = !t.item || t.item.itemRigidbodyC == null || ((PickupableItem)t.item).held ||
					t.hung && !StillHung(t);
				if (gone)
				{
					Unride(t.item);
				}
				return gone;
			}) > 0)
		{
			Chain(load);
		}
		if (load.things.Count == 0)
		{
			End(load);
			return;
		}

		Transform frame = Frame(pole);
		Transform boat = pole.currentActualBoat;
		foreach (Thing t in load.things)
		{
			if (!t.hung)
			{
				Vector3 at = frame.TransformPoint(t.at);
				Quaternion turn = frame.rotation * t.turn;
				t.item.transform.SetPositionAndRotation(at, turn);
				if (t.item.currentActualBoat != boat)
				{
					// The thing's boat must match the pole's, or it would be left on the old
					// ship's frame.
					Board(t.item, pole);
				}

				// On a boat, the thing's body is placed in the frame of the
				// boat's walk collider.
				ItemRigidbody copy = t.item.itemRigidbodyC;
				// On a boat the body lives in the walk collider's space, so the world pose is
				// carried over through the boat's frame.
				if (PoleBrace.onBoat(copy) && t.item.currentActualBoat && t.item.currentWalkCol)
				{
					((Component)copy).transform.SetPositionAndRotation(
						t.item.currentWalkCol.TransformPoint(t.item.currentActualBoat.InverseTransformPoint(at)),
						t.item.currentWalkCol.rotation * (Quaternion.Inverse(t.item.currentActualBoat.rotation) * turn));
				}
				else
				{
					((Component)copy).transform.SetPositionAndRotation(at, turn);
				}
			}
			else if (t.item.currentActualBoat != boat)
			{
				// On a hook, riding what carries it: it must change boats too.
				Board(t.item, pole);
			}
		}

		// A pole put down nailed or attached ends the carry.
		if (!((PickupableItem)pole).held && (pole.nailed || body.attached))
		{
			End(load);
			return;
		}
		// A braced pole keeps its own collider and mass.
		if (PoleBrace.Braced == pole)
		{
			return;
		}

		// The pole's box collider reaches to the end of the chain, and its
		// body takes the chain's mass.
		BoxCollider box = PoleBrace.boxCol(body);
		Rigidbody massRb = body.GetBody();
		// The tolerance keeps the collider and mass from being set again every step when nothing
		// changed.
		if (box && Mathf.Abs(box.size.z - load.reach) > 0.001f)
		{
			box.size = new Vector3(box.size.x, box.size.y, load.reach);
			// The box grows backwards from z = 0, so its centre sits at half the reach; 4 m gives
			// a centre of -2.
			box.center = new Vector3(box.center.x, box.center.y, -load.reach / 2f);
		}
		if (massRb && Mathf.Abs(massRb.mass - load.mass) > 0.001f)
		{
			massRb.mass = load.mass;
		}
	}

	/// <summary>One thing follows the pole onto a boat or off it.</summary>
	private static void Board(ShipItem item, ShipItem pole)
	{
		ItemRigidbody copy = item.itemRigidbodyC;
		// Leaving and entering a boat can change attached, so it is saved and put back even after
		// a failure.
		bool wasAttached = copy.attached;
		try
		{
			if (item.currentActualBoat)
			{
				exitBoat.Invoke(item, null);
			}
			Collider boat = pole.currentActualBoat ? boatCollider(pole) : null;
			if (boat)
			{
				enterBoat.Invoke(item, new object[] { boat });
			}
		}
		catch (Exception e)
		{
			// Invoke wraps errors, so the inner message is the one logged when there is one.
			Plugin.Log?.LogWarning($"A thing on a wood pole could not change ship: {e.InnerException?.Message ?? e.Message}");
		}
		copy.attached = wasAttached;
	}

	/// <summary>
	/// Hooks the step before rendering, once: the things on a held pole are
	/// put in their places in the pole's frame just before they are drawn.
	/// </summary>
	internal static void Hook()
	{
		if (!hooked)
		{
			// The flag keeps Render from being added to onBeforeRender more than once.
			Application.onBeforeRender += Render;
			hooked = true;
		}
	}

	/// <summary>
	/// Puts held things back in place just before drawing, so they keep up with the held look that
	/// moves after the physics step.
	/// </summary>
	private static void Render()
	{
		PoleBrace.Draw();
		foreach (Load load in loads.Values)
		{
			if (load.pole && ((PickupableItem)load.pole).held)
			{
				Transform frame = Frame(load.pole);
				foreach (Thing t in load.things)
				{
					if (t.item && !t.hung)
					{
						((Component)t.item).transform.SetPositionAndRotation(frame.TransformPoint(t.at), frame.rotation * t.turn);
					}
				}

				// Hung things are updated on their hooks after that.
				foreach (Thing t in load.things)
				{
					HangableItem hung = t.hung && t.item ? ((Component)t.item).GetComponent<HangableItem>() : null;
					if (hung)
					{
						try
						{
							// Called only after the carried hooks are placed, so each hung thing
							// hangs from where its hook now is; a failure just skips that thing.
							hangLate.Invoke(hung, null);
						}
						catch (Exception)
						{
						}
					}
				}
			}
		}
	}

	/// <summary>Takes one thing off what it was riding.</summary>
	private static void Unride(ShipItem item)
	{
		// Compared as an object, so a destroyed Unity item is still taken out of the maps.
		if ((object)item == null)
		{
			return;
		}
		riding.Remove(item);
		if (item && item.itemRigidbodyC)
		{
			ridingCopies.Remove(item.itemRigidbodyC);
		}
		else
		{
			// With no body left to name, every destroyed entry is swept out instead.
			ridingCopies.RemoveWhere(c => !c);
		}
	}

	/// <summary>Drops loads whose pole is gone or destroyed, and the things they carried.</summary>
	private static void Prune()
	{
		foreach (Load load in loads.Where(x => !x.Key || !x.Value.pole).Select(x => x.Value).ToList())
		{
			Remove(load);
			load.things.Clear();
		}
		foreach (ShipItem gone in riding.Keys.Where(k => !k).ToList())
		{
			riding.Remove(gone);
		}
		ridingCopies.RemoveWhere(c => !c);
	}

	/// <summary>A thing is taken off the pole it was riding.</summary>
	private static void Leave(ShipItem item)
	{
		if (!item || !riding.TryGetValue(item, out Load load))
		{
			return;
		}
		Unride(item);

		load.things.RemoveAll(t => t.item == item);
		Chain(load);
		if (load.things.Count == 0)
		{
			End(load);
		}
	}

	private static void Remove(Load load)
	{
		if (load.pole && load.pole.itemRigidbodyC)
		{
			loads.Remove(load.pole.itemRigidbodyC);
		}
		// Any other key still pointing at this load is cleared too, such as an older body of the
		// same pole.
		foreach (var holder in loads.Where(x => x.Value == load).Select(x => x.Key).ToList())
		{
			loads.Remove(holder);
		}
		foreach (Thing t in load.things)
		{
			Unride(t.item);
		}
	}

	/// <summary>Removes a load without putting the pole's length back.</summary>
	private static void Forget(Load load)
	{
		if (load == null)
		{
			return;
		}
		Remove(load);
		load.things.Clear();
	}

	/// <summary>
	/// The carry ends: the pole's own length is put back, unless it is braced,
	/// and the nailed poles that rode on it tell the tarps where they are.
	/// </summary>
	private static void End(Load load)
	{
		List<ShipItem> drops = load.things.Where(t => !t.hung && t.item && t.item.nailed && WoodPoles.IsPole(t.item)).Select(t => t.item).ToList();
		Remove(load);
		load.things.Clear();
		if (load.pole && PoleBrace.Braced != load.pole)
		{
			// Setting the pole's own length resizes its collider back from the chain's reach.
			WoodPoles.SetLength(load.pole, WoodPoles.Length(load.pole));
		}
		if (Tarps.Registered)
		{
			foreach (ShipItem drop in drops)
			{
				Tarps.PoleMoved(drop, removed: false);
			}
		}
	}

	/// <summary>Lets the things go without a length put back: the pole is gone or stowed.</summary>
	private static void LetGo(Load load)
	{
		Remove(load);
		int left = 0;
		foreach (Thing t in load.things)
		{
			// Hung things stay as they hang; the rest come off loose.
			if (!t.hung && t.item && t.item.itemRigidbodyC != null)
			{
				// The things come off unnailed and unattached, so they fall loose rather than
				// standing where nothing holds them.
				t.item.nailed = false;
				t.item.itemRigidbodyC.attached = false;
				left++;
			}
		}
		load.things.Clear();
		if (left > 0)
		{
			Plugin.Log?.LogInfo($"A wood pole was removed or put away: {left} thing(s) on it let go.");
		}
	}

	/// <summary>The pole is destroyed - what is on it is let go.</summary>
	internal static void Removed(ShipItem item)
	{
		if (Of(item) is Load load)
		{
			LetGo(load);
		}
		// The destroyed item may itself be riding another pole.
		Leave(item);
	}
}
