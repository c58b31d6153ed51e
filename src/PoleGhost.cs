using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CalneNia;

/// <summary>
/// Draws the things riding a held pole at the places they would take when
/// the pole lands where the targeter shows it.
/// </summary>
internal static class PoleGhost
{
	/// <summary>The targeter's own fields, read through field refs.</summary>
	private static readonly AccessTools.FieldRef<GoPointerTargeter, bool> active =
		AccessTools.FieldRefAccess<GoPointerTargeter, bool>("targeterActive");
	private static readonly AccessTools.FieldRef<GoPointerTargeter, Mesh> activeMesh =
		AccessTools.FieldRefAccess<GoPointerTargeter, Mesh>("activeMesh");
	private static readonly AccessTools.FieldRef<GoPointerTargeter, Vector3> activePos =
		AccessTools.FieldRefAccess<GoPointerTargeter, Vector3>("activePos");
	private static readonly AccessTools.FieldRef<GoPointerTargeter, Quaternion> activeRot =
		AccessTools.FieldRefAccess<GoPointerTargeter, Quaternion>("activeRot");
	private static readonly AccessTools.FieldRef<GoPointerTargeter, Material> material =
		AccessTools.FieldRefAccess<GoPointerTargeter, Material>("targeterMaterial");

	/// <summary>Each thing drawn and the pose it would land at.</summary>
	internal static readonly List<KeyValuePair<ShipItem, Pose>> Shown = new List<KeyValuePair<ShipItem, Pose>>();
	/// <summary>
	/// -1 until the first draw, so Shown is never taken as this frame's until something is drawn.
	/// </summary>
	internal static int ShownFrame = -1;

	/// <summary>How many renderers were drawn in the last draw.</summary>
	internal static int Parts;

	/// <summary>Where a thing on a pole lands when laid by the targeter now.</summary>
	internal static Pose Place(PoleCarry.Load load, PoleCarry.Thing t, Pose pole)
	{
		if (!t.hung)
		{
			// The stored pickup pose laid on the targeter's pose, as Follow does with the live
			// frame.
			return new Pose(pole.position + pole.rotation * t.at, pole.rotation * t.turn);
		}
		return Hung(load, t, pole);
	}

	/// <summary>
	/// Where a hung thing lands: its offset to its hook now, from where its
	/// carried hook lands, or from the pole's place.
	/// </summary>
	private static Pose Hung(PoleCarry.Load load, PoleCarry.Thing t, Pose pole)
	{
		PoleCarry.Thing carried = load.things.Find(h => h.item == t.hook && !h.hung);
		// With no carried hook, the hung thing is put relative to the pole's place.
		Vector3 carrier = carried != null ? pole.position + pole.rotation * carried.at : pole.position;
		// The hung thing's current offset from its hook and its current rotation are kept.
		return new Pose(carrier + (((Component)t.item).transform.position - ((Component)t.hook).transform.position),
			((Component)t.item).transform.rotation);
	}

	internal static void Draw(GoPointerTargeter targeter)
	{
		if (!PoleCarry.Active || !targeter || !active(targeter))
		{
			return;
		}

		GoPointer pointer = ((Component)targeter).GetComponent<GoPointer>();
		var pole = pointer ? pointer.GetHeldItem() as ShipItem : null;
		PoleCarry.Load load = PoleCarry.Of(pole);
		if (load == null || load.things.Count == 0)
		{
			return;
		}

		MeshFilter mold = ((Component)pole).GetComponent<MeshFilter>();
		Material material = PoleGhost.material(targeter);
		// Only while the targeter shows the pole's own mesh.
		if (!mold || activeMesh(targeter) != mold.sharedMesh || !material)
		{
			return;
		}
		var pole_pose = new Pose(activePos(targeter), activeRot(targeter));
		Shown.Clear();
		ShownFrame = Time.frameCount;
		Parts = 0;
		foreach (PoleCarry.Thing t in load.things)
		{
			if (!t.item || t.hung && !t.hook)
			{
				continue;
			}
			Pose place = Place(load, t, pole_pose);
			Shown.Add(new KeyValuePair<ShipItem, Pose>(t.item, place));

			// Every part of the thing, in its own pose - moved by the same
			// transform, so what is drawn keeps what it looks like.
			Matrix4x4 move = Matrix4x4.TRS(place.position, place.rotation, Vector3.one) * t.item.transform.worldToLocalMatrix;
			foreach (Renderer r in t.item.GetComponentsInChildren<Renderer>())
			{
				if (!r.enabled || !((Component)r).gameObject.activeInHierarchy)
				{
					continue;
				}
				// Only skinned and plain mesh renderers are drawn; skinned ones use their shared
				// mesh as authored.
				Mesh mesh = r is SkinnedMeshRenderer s ? s.sharedMesh : r is MeshRenderer ? ((Component)r).GetComponent<MeshFilter>()?.sharedMesh : null;
				if (!mesh)
				{
					continue;
				}
				Matrix4x4 at = move * ((Component)r).transform.localToWorldMatrix;
				for (int i = 0; i < mesh.subMeshCount; i++)
				{
					// Each submesh is drawn on its own with the targeter's one material.
					Graphics.DrawMesh(mesh, at, material, 0, null, i);
				}
				Parts++;
			}
		}
	}
}
