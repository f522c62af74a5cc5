/*
 * Builds MagicaCloth2 capsule colliders that follow the player skeleton, so cloth can collide with
 * its own body. EnsureInitialized must run first: it checks the required bones on the body
 * renderer and creates a child holder with capsules for torso, pelvis, shoulders, head and both
 * arms and legs. Callers read the capsules from Colliders. Refresh moves each capsule between its
 * two bones on every call, but resizes from an estimated body height only every 0.1 s unless
 * padding or scale changed. Registered renderers drive Refresh from LateUpdate while any of them
 * is visible, and the high execution order makes that run after scripts with lower order.
 */
using MagicaCloth2;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using UnityEngine;

namespace miviro;

[SuppressMessage("Style", "IDE1006")]
[DefaultExecutionOrder(10000)]
internal sealed class MiviroBodyColliderRig : MonoBehaviour
{
	private Transform? container;
	/// <summary>
	/// Hips, head and left-leg bones feed the body-height estimate.
	/// </summary>
	private Transform? hips;
	private Transform? head;
	private Transform? thigh;
	private Transform? knee;
	private Transform? ankle;
	private bool initialized;
	private float nextGeometryUpdate;
	private float cachedHeight;
	/// <summary>
	/// Starts at zero, so the first Refresh treats scale as changed and sets every capsule's local
	/// scale.
	/// </summary>
	private Vector3 lastParentScale;
	private readonly List<Segment> segments = [];
	private readonly List<Renderer> consumers = [];
	internal readonly List<ColliderComponent> Colliders = [];
	private float lastPadding = -1f;

	/// <summary>
	/// One capsule spans Start to End, shifted up the body by UpOffsetRatio times height, with
	/// radius RadiusRatio times height plus padding; LastSize suppresses repeated SetSize calls.
	/// </summary>
	private sealed class Segment
	{
		internal Transform? Start;
		internal Transform? End;
		internal MagicaCapsuleCollider? Collider;
		internal Transform? Target;
		internal float RadiusRatio;
		internal float UpOffsetRatio;
		internal Vector3 LastSize;
	}

	internal void Register(Renderer renderer)
	{
		if (!consumers.Contains(renderer)) consumers.Add(renderer);
		// An immediate Refresh positions the capsules for the new consumer, once initialization is
		// done.
		Refresh();
	}

	internal void Unregister(Renderer renderer) => consumers.Remove(renderer);

	internal void EnsureInitialized(VisEquipment equipment)
	{
		if (initialized) return;
		if (equipment.m_bodyModel == null)
			throw new InvalidOperationException("Player body renderer is unavailable.");

		// When several bones share a name, the first one is kept.
		Dictionary<string, Transform> bones = equipment.m_bodyModel.bones
			.Where(b => b != null)
			.GroupBy(b => b.name)
			.ToDictionary(g => g.Key, g => g.First());

		Transform bone(string name)
		{
			if (!bones.TryGetValue(name, out Transform found))
				throw new InvalidOperationException($"Player skeleton is missing {name}.");
			return found;
		}

		// Looking up every name first makes a missing bone throw before any GameObject is created.
		string[] required = ["Hips", "Spine2", "Head", "LeftArm", "LeftForeArm", "LeftHand", "RightArm", "RightForeArm", "RightHand", "LeftUpLeg", "LeftLeg", "LeftFoot", "RightUpLeg", "RightLeg", "RightFoot"];
		foreach (string name in required)
			_ = bone(name);

		hips = bone("Hips");
		head = bone("Head");
		thigh = bone("LeftUpLeg");
		knee = bone("LeftLeg");
		ankle = bone("LeftFoot");

		try
		{
			GameObject holder = new("Miviro_CapeBodyColliders");
			holder.transform.SetParent(equipment.transform, worldPositionStays: false);
			container = holder.transform;

			Add("Torso", hips, bone("Spine2"), 0.115f, 0f);
			Add("Pelvis", bone("LeftUpLeg"), bone("RightUpLeg"), 0.095f, 0.025f);
			Add("Shoulders", bone("LeftArm"), bone("RightArm"), 0.078f, 0f);
			// Start and end are the same bone, so the axis is zero: rotation falls back to the
			// body's and the length clamps to 0.001, giving a near-sphere lifted by 0.035 times
			// height.
			Add("Head", head, head, 0.085f, 0.035f);
			foreach (string side in new[] { "Left", "Right" })
			{
				Add($"{side}UpperArm", bone($"{side}Arm"), bone($"{side}ForeArm"), 0.055f, 0f);
				Add($"{side}Forearm", bone($"{side}ForeArm"), bone($"{side}Hand"), 0.043f, 0f);
				Add($"{side}Thigh", bone($"{side}UpLeg"), bone($"{side}Leg"), 0.070f, 0f);
				Add($"{side}Shin", bone($"{side}Leg"), bone($"{side}Foot"), 0.052f, 0f);
			}

			initialized = true;
			Refresh();
			miviroPlugin.miviroLogger.LogInfo($"[Cape Cloth] Own body collision rig ready: {Colliders.Count} capsules on {equipment.name}.");
		}
		catch
		{
			// Disables and discards the partly built capsules and holder so a later call can
			// retry, then rethrows.
			foreach (Segment segment in segments)
				if (segment.Collider != null)
					segment.Collider.enabled = false;
			segments.Clear();
			Colliders.Clear();
			if (container != null) Destroy(container.gameObject);
			container = null;
			initialized = false;
			throw;
		}
	}

	private void Add(string label, Transform? start, Transform? end, float radiusRatio, float upOffsetRatio = 0f)
	{
		GameObject go = new("Miviro_" + label);
		go.transform.SetParent(container, worldPositionStays: false);
		MagicaCapsuleCollider collider = go.AddComponent<MagicaCapsuleCollider>();
		collider.direction = MagicaCapsuleCollider.Direction.Y;
		collider.alignedOnCenter = true;
		collider.reverseDirection = false;
		segments.Add(new Segment { Start = start, End = end, RadiusRatio = radiusRatio, UpOffsetRatio = upOffsetRatio, Collider = collider, Target = go.transform });
		Colliders.Add(collider);
	}

	internal void Refresh()
	{
		if (!initialized || container == null || hips == null || head == null || thigh == null || knee == null || ankle == null) return;
		float padding = MiviroCapeClothAdapter.CollisionPadding.Value;
		Vector3 parentScale = container.lossyScale;
		// Full-body scale changes are consumed by the local X-Y-Z compensation below.
		bool parentScaleChanged = (parentScale - lastParentScale).sqrMagnitude > 0.000001f;
		// Radii are recomputed when the throttle expired, no height is cached yet, padding
		// changed, or parent scale changed.
		bool updateRadii = !((Time.unscaledTime < nextGeometryUpdate) && cachedHeight != 0f && padding == lastPadding) || parentScaleChanged;
		if (updateRadii)
		{
			// Sums hips–head, left thigh and left shin lengths times 1.12, minimum 0.1: 0.6 + 0.45
			// + 0.45 = 1.5 gives 1.68, so the torso radius is 0.115 × 1.68 ≈ 0.193 plus padding.
			cachedHeight = Mathf.Max(0.1f, (Vector3.Distance(hips.position, head.position) + Vector3.Distance(thigh.position, knee.position) + Vector3.Distance(knee.position, ankle.position)) * 1.12f);
			nextGeometryUpdate = Time.unscaledTime + 0.1f;
			lastPadding = padding;
		}

		Vector3 parentUp = transform.up;
		Quaternion bodyRotation = transform.rotation;
		bool parentScaleIsUniform = parentScale.x > 0f
			&& Mathf.Abs(parentScale.x - parentScale.y) < 0.00001f
			&& Mathf.Abs(parentScale.x - parentScale.z) < 0.00001f;

		foreach (Segment segment in segments)
		{
			if (segment.Start == null || segment.End == null || segment.Collider == null) continue;
			Vector3 offset = parentUp * (segment.UpOffsetRatio * cachedHeight);
			Vector3 start = segment.Start.position + offset;
			Vector3 end = segment.End.position + offset;
			Vector3 axis = end - start;
			Transform target = segment.Target!;
			target.SetPositionAndRotation((start + end) * 0.5f, axis.sqrMagnitude > 0.000001f ? Quaternion.FromToRotation(Vector3.up, axis.normalized) : bodyRotation);
			// Under uniform parent scale s, a local scale of 1/s cancels it, so sizes act in world
			// units, and it is reset only when the scale changes.
			if (parentScaleIsUniform)
			{
				if (parentScaleChanged) target.localScale = Vector3.one / parentScale.x;
			}
			else
			{
				// Resetting to one first measures only the inherited scale, which under
				// non-uniform scale depends on the rotation just set, so this runs on every call.
				target.localScale = Vector3.one;
				Vector3 scale = target.lossyScale;
				target.localScale = new Vector3(
					1f / Mathf.Max(Mathf.Abs(scale.x), 0.000001f),
					1f / Mathf.Max(Mathf.Abs(scale.y), 0.000001f),
					1f / Mathf.Max(Mathf.Abs(scale.z), 0.000001f));
			}
			// Positions update on every call, sizes only on refresh passes.
			if (!updateRadii) continue;
			float radius = segment.RadiusRatio * cachedHeight + padding;
			// Passes the radius twice and the bone-to-bone distance, clamped to 0.001, as the
			// third value.
			Vector3 size = new(radius, radius, Mathf.Max(axis.magnitude, 0.001f));
			if ((size - segment.LastSize).sqrMagnitude > 0.000001f)
			{
				segment.Collider.SetSize(size.x, size.y, size.z);
				segment.Collider.UpdateParameters();
				segment.LastSize = size;
			}
		}
		lastParentScale = parentScale;
	}

	private void LateUpdate()
	{
		// Walking backward lets destroyed renderers be removed without skipping entries; one
		// visible consumer is enough to refresh once.
		for (int i = consumers.Count - 1; i >= 0; --i)
		{
			Renderer renderer = consumers[i];
			if (renderer == null)
			{
				consumers.RemoveAt(i);
				continue;
			}
			if (renderer.enabled && renderer.gameObject.activeInHierarchy && renderer.isVisible)
			{
				Refresh();
				break;
			}
		}
	}

	private void OnEnable()
	{
		// The holder is shown and hidden with this component, and destroyed with it.
		if (container != null) container.gameObject.SetActive(true);
	}

	private void OnDisable()
	{
		if (container != null) container.gameObject.SetActive(false);
	}

	private void OnDestroy()
	{
		if (container != null) Destroy(container.gameObject);
	}
}
