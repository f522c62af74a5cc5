// Plain stand-in for the Unity engine (UnityEngine): the objects, components and value types the
// mod calls, a frame loop for the host's part, and no physics, rendering or skinning.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

#pragma warning disable CS0660, CS0661 // == compares destroyed objects to null, as in Unity
namespace UnityEngine;

public class Object
{
	private bool destroyed;
	public virtual string name { get; set; } = "";

	public static bool operator ==(Object? a, Object? b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
	public static bool operator !=(Object? a, Object? b) => !(a == b);

	public static void Destroy(Object? obj)
	{
		if (obj == null) return;
		// Destruction is immediate here, with OnDisable and OnDestroy run at once; Unity defers it
		// to the end of the frame.
		obj!.destroyed = true;
		obj.OnDestroyed();
	}

	public static T Instantiate<T>(T original) where T : Object => (T)original.Clone();

	internal virtual void OnDestroyed() { }
	internal virtual Object Clone() => (Object)MemberwiseClone();
}

public sealed class GameObject : Object
{
	internal static readonly List<GameObject> All = [];
	internal readonly List<Component> components = [];
	private bool activeSelf = true;
	public Transform transform { get; }

	public GameObject(string name = "")
	{
		this.name = name;
		transform = new Transform { gameObject = this };
		components.Add(transform);
		All.Add(this);
	}

	public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
	/// <summary>
	/// Only the flag changes: no OnEnable or OnDisable is sent, unlike Unity.
	/// </summary>
	public void SetActive(bool value) => activeSelf = value;

	public T AddComponent<T>() where T : Component, new()
	{
		T component = new() { gameObject = this };
		components.Add(component);
		// Awake runs even on an inactive object; Unity waits until the object is first activated.
		component.Call("Awake");
		if (component is Behaviour { enabled: true } && activeInHierarchy) component.Call("OnEnable");
		return component;
	}

	public T? GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
	public T? GetComponentInChildren<T>(bool includeInactive = false) where T : Component => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
	public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : Component => Walk(includeInactive).OfType<T>().ToArray();

	private IEnumerable<Component> Walk(bool includeInactive) =>
		!includeInactive && !activeInHierarchy ? [] : components.ToArray().Concat(transform.children.ToArray().SelectMany(c => c.gameObject.Walk(includeInactive)));

	internal override void OnDestroyed()
	{
		foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
		foreach (Component component in components.ToArray()) Destroy(component);
		transform.SetParent(null);
		All.Remove(this);
	}

	internal override Object Clone() => Copy(this, null, name + "(Clone)");

	private static GameObject Copy(GameObject source, Transform? parent, string name)
	{
		GameObject copy = new(name) { activeSelf = source.activeSelf };
		copy.transform.SetParent(parent);
		copy.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
		copy.transform.localScale = source.transform.localScale;
		foreach (Component component in source.components.Where(c => c is not Transform))
		{
			// MemberwiseClone is shallow, so a clone's arrays and lists are the original's; Unity
			// copies serialized fields and runs Awake and OnEnable on the copies, which this
			// skips.
			Component clone = (Component)component.Clone();
			clone.gameObject = copy;
			copy.components.Add(clone);
		}
		foreach (Transform child in source.transform.children) Copy(child.gameObject, copy.transform, child.name);
		return copy;
	}
}

public class Component : Object
{
	public GameObject gameObject { get; internal set; } = null!;
	public Transform transform => gameObject.transform;
	public override string name { get => gameObject.name; set => gameObject.name = value; }

	public T? GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

	public T? GetComponentInParent<T>() where T : Component
	{
		for (Transform? t = transform; t != null; t = t.parent)
			if (t.gameObject.GetComponent<T>() is T found) return found;
		return null;
	}

	internal void Call(string method) =>
		GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);

	internal override void OnDestroyed()
	{
		if (this is Behaviour { enabled: true } && gameObject.activeInHierarchy) Call("OnDisable");
		Call("OnDestroy");
		gameObject.components.Remove(this);
	}
}

public class Behaviour : Component
{
	private bool isEnabled = true;
	public bool enabled
	{
		get => isEnabled;
		set
		{
			if (isEnabled == value) return;
			isEnabled = value;
			if (gameObject.activeInHierarchy) Call(value ? "OnEnable" : "OnDisable");
		}
	}
}

public class MonoBehaviour : Behaviour
{
	private readonly List<IEnumerator> coroutines = [];

	public void StartCoroutine(IEnumerator routine)
	{
		// Yielded values are ignored, so every step waits one frame, unlike Unity's yield
		// instructions such as WaitForSeconds.
		if (routine.MoveNext()) coroutines.Add(routine);
	}

	/// <summary>
	/// Runs one frame: Update of each enabled behaviour on an active object, one step of each
	/// coroutine started before this frame, then LateUpdate.
	/// </summary>
	public static void RunFrame()
	{
		// Behaviours run in creation order and Start is never called; Unity honours
		// DefaultExecutionOrder, which nothing here reads, and calls Start before the first
		// Update.
		static MonoBehaviour[] Live() => GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray();
		var waiting = Live().SelectMany(b => b.coroutines.Select(c => (b, c))).ToArray();
		foreach (MonoBehaviour behaviour in Live()) if (behaviour != null && behaviour.enabled) behaviour.Call("Update");
		foreach (var (behaviour, routine) in waiting) if (behaviour != null && !routine.MoveNext()) behaviour.coroutines.Remove(routine);
		foreach (MonoBehaviour behaviour in Live()) if (behaviour != null && behaviour.enabled) behaviour.Call("LateUpdate");
	}
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrder(int order) : Attribute
{
	public int order { get; } = order;
}

public sealed class Transform : Component
{
	internal readonly List<Transform> children = [];
	public Transform? parent { get; private set; }
	/// <summary>
	/// A world-space field: moving a parent leaves its children in place, unlike Unity.
	/// </summary>
	public Vector3 position;
	public Quaternion rotation = Quaternion.identity;
	public Vector3 localScale = Vector3.one;

	public Vector3 lossyScale
	{
		get
		{
			Vector3 scale = parent?.lossyScale ?? Vector3.one;
			return new(scale.x * localScale.x, scale.y * localScale.y, scale.z * localScale.z);
		}
	}

	public Vector3 up => rotation * Vector3.up;

	/// <summary>Positions stay in world space, so both forms keep them.</summary>
	public void SetParent(Transform? value, bool worldPositionStays = true)
	{
		parent?.children.Remove(this);
		parent = value;
		value?.children.Add(this);
	}

	public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
	{
		position = newPosition;
		rotation = newRotation;
	}
}

public enum MeshTopology { Triangles = 0 }

public struct BoneWeight
{
	public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
	public float weight0, weight1, weight2, weight3;
}

public sealed class Mesh : Object
{
	private List<int[]> triangles = [];
	public Vector3[] vertices = [];
	public BoneWeight[] boneWeights = [];
	public bool isReadable { get; private set; } = true;
	public int vertexCount => vertices.Length;
	public int subMeshCount => triangles.Count;

	public MeshTopology GetTopology(int submesh) => MeshTopology.Triangles;
	public int[] GetTriangles(int submesh) => (int[])triangles[submesh].Clone();

	public void SetTriangles(List<int> indices, int submesh, bool calculateBounds = true)
	{
		while (triangles.Count <= submesh) triangles.Add([]);
		triangles[submesh] = [.. indices];
	}

	/// <summary>
	/// Only the flag changes and the data stays readable; Unity frees the CPU copy of a mesh marked
	/// no longer readable.
	/// </summary>
	public void UploadMeshData(bool markNoLongerReadable) => isReadable &= !markNoLongerReadable;

	internal void CopyFrom(Mesh source)
	{
		vertices = (Vector3[])source.vertices.Clone();
		boneWeights = (BoneWeight[])source.boneWeights.Clone();
		triangles = source.triangles.Select(t => (int[])t.Clone()).ToList();
	}

	internal override Object Clone()
	{
		Mesh copy = new() { name = name };
		copy.CopyFrom(this);
		return copy;
	}
}

public class Renderer : Component
{
	public bool enabled = true;
	public bool isVisible => enabled && gameObject.activeInHierarchy;
}

public sealed class SkinnedMeshRenderer : Renderer
{
	public Mesh? sharedMesh;
	public Transform[] bones = [];

	public Bounds bounds
	{
		get
		{
			Vector3[] vertices = sharedMesh?.vertices ?? [];
			Bounds result = new(vertices.FirstOrDefault(), Vector3.zero);
			foreach (Vector3 vertex in vertices) result.Encapsulate(vertex);
			return result;
		}
	}

	/// <summary>
	/// A plain copy of the shared mesh; Unity bakes the current skinned pose.
	/// </summary>
	public void BakeMesh(Mesh mesh) => mesh.CopyFrom(sharedMesh!);
}

public struct ClothSkinningCoefficient
{
	public float maxDistance;
}

public sealed class Cloth : Component
{
	public bool enabled = true;
	public Vector3[] vertices = [];
	public ClothSkinningCoefficient[] coefficients = [];
}

public struct Vector3(float x, float y, float z)
{
	public float x = x, y = y, z = z;
	public static Vector3 zero => new(0f, 0f, 0f);
	public static Vector3 one => new(1f, 1f, 1f);
	public static Vector3 up => new(0f, 1f, 0f);
	public readonly float sqrMagnitude => x * x + y * y + z * z;
	public readonly float magnitude => MathF.Sqrt(sqrMagnitude);
	public readonly Vector3 normalized => magnitude > 0.00001f ? this / magnitude : zero;

	public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
	public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
	public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
	public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
	public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
	public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
	public static Vector3 operator *(float d, Vector3 a) => a * d;
	public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
	public override readonly string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
}

public struct Quaternion(float x, float y, float z, float w)
{
	public float x = x, y = y, z = z, w = w;
	public static Quaternion identity => new(0f, 0f, 0f, 1f);

	public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
	{
		Vector3 from = fromDirection.normalized, to = toDirection.normalized;
		float dot = Vector3.Dot(from, to);
		// Opposite directions turn half way round any axis across them.
		Vector3 axis = dot < -0.99999f ? Vector3.Cross(from, MathF.Abs(from.x) < 0.9f ? new(1f, 0f, 0f) : new(0f, 1f, 0f)).normalized : Vector3.Cross(from, to);
		float w = dot < -0.99999f ? 0f : 1f + dot;
		float length = MathF.Sqrt(axis.sqrMagnitude + w * w);
		return new(axis.x / length, axis.y / length, axis.z / length, w / length);
	}

	public static Vector3 operator *(Quaternion q, Vector3 v)
	{
		Vector3 u = new(q.x, q.y, q.z);
		Vector3 t = 2f * Vector3.Cross(u, v);
		return v + q.w * t + Vector3.Cross(u, t);
	}
}

public struct Bounds(Vector3 center, Vector3 size)
{
	private Vector3 min = center - size * 0.5f, max = center + size * 0.5f;
	public readonly Vector3 size => max - min;

	public void Encapsulate(Vector3 point)
	{
		min = new(MathF.Min(min.x, point.x), MathF.Min(min.y, point.y), MathF.Min(min.z, point.z));
		max = new(MathF.Max(max.x, point.x), MathF.Max(max.y, point.y), MathF.Max(max.z, point.z));
	}
}

public static class Mathf
{
	public static float Max(params float[] values) => values.Max();
	public static float Abs(float value) => MathF.Abs(value);
	public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
	public static bool Approximately(float a, float b) => MathF.Abs(a - b) < MathF.Max(0.000001f * MathF.Max(MathF.Abs(a), MathF.Abs(b)), 0.00001f);
}

public static class Time
{
	private static readonly DateTime Started = Process.GetCurrentProcess().StartTime;
	/// <summary>
	/// Read live, so it grows within a frame; Unity's unscaledTime holds one value per frame.
	/// </summary>
	public static float unscaledTime => (float)(DateTime.Now - Started).TotalSeconds;
	public static float realtimeSinceStartup => unscaledTime;
}
