// Plain stand-in for the MagicaCloth 2 cloth simulation engine: the settings the mod sets, kept as
// plain fields, a build that checks its inputs, and colliders that store their size. Nothing is
// simulated.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MagicaCloth2;

public enum ClothUpdateMode { Normal }

public enum VertexAttribute { Invalid, Move, Fixed }

public sealed class CheckSliderSerializeData
{
	public bool use;
	public float value;
	public void SetValue(bool use, float value) => (this.use, this.value) = (use, value);
}

public sealed class CurveSerializeData
{
	public float value;
	public void SetValue(float value) => this.value = value;
}

public sealed class CullingSettings
{
	public enum CameraCullingMode { Off, Reset = 10 }
	public enum CameraCullingMethod { AutomaticRenderer, ManualRenderer = 10 }
	public CameraCullingMode cameraCullingMode;
	public CameraCullingMethod cameraCullingMethod;
	public List<Renderer> cameraCullingRenderers = [];
	public CheckSliderSerializeData distanceCullingLength = new();
}

public sealed class WindSettings
{
	public float influence = 1f;
	public float turbulence = 1f;
}

public sealed class InertiaConstraint
{
	public enum TeleportMode { None, Reset }
	public float worldInertia = 1f;
	public float localInertia = 1f;
	public CheckSliderSerializeData particleSpeedLimit = new();
	public TeleportMode teleportMode;
	public float teleportDistance;
	public float teleportRotation;
}

public sealed class ColliderCollisionConstraint
{
	public enum Mode { None, Point, Edge }
	public Mode mode = Mode.Point;
	public float friction;
	public List<ColliderComponent> colliderList = [];
}

public sealed class MotionConstraint
{
	public bool useMaxDistance;
	public CurveSerializeData maxDistance = new();
}

public sealed class ClothSerializeData
{
	public enum PaintMode { Manual }
	public ClothProcess.ClothType clothType;
	public ClothUpdateMode updateMode;
	public List<Renderer> sourceRenderers = [];
	public PaintMode paintMode;
	public CullingSettings cullingSettings = new();
	public float gravity = 5f;
	public CurveSerializeData damping = new();
	public CurveSerializeData radius = new();
	public WindSettings wind = new();
	public InertiaConstraint inertiaConstraint = new();
	public float stablizationTimeAfterReset;
	public ColliderCollisionConstraint colliderCollisionConstraint = new();
	public MotionConstraint motionConstraint = new();
}

public sealed class ClothSerializeData2
{
	/// <summary>Manual paint: one array per source renderer, one entry per vertex.</summary>
	public List<VertexAttribute[]> vertexAttributeList = [];
}

public struct ResultCode(string result, string information = "")
{
	public readonly bool IsError() => result.StartsWith("Error");
	public readonly bool IsCancel() => result == "Cancel";
	public readonly string GetResultString() => result;
	public readonly string GetResultInformation() => information;
	public readonly string GetWarningString() => "None";
}

public sealed class ClothProcess
{
	public enum ClothType { MeshCloth }
	public ResultCode Result { get; internal set; } = new("None");
	public void Dispose() { }
}

public class MagicaCloth : MonoBehaviour
{
	public ClothSerializeData SerializeData = new();
	private readonly ClothSerializeData2 serializeData2 = new();
	public ClothProcess Process { get; } = new();
	public event Action<MagicaCloth, bool>? OnBuildComplete;
	private bool initialized;
	private bool built;
	private bool? pendingResult;

	public ClothSerializeData2 GetSerializeData2() => serializeData2;

	/// <summary>The stand-in never builds on its own, so there is nothing to turn off.</summary>
	public void DisableAutoBuild() { }

	public void Initialize() => initialized = true;

	/// <summary>
	/// Starts the build once after Initialize: it succeeds when there is a source renderer and
	/// each paint array has one entry per vertex of its renderer's mesh; the result is raised on
	/// the next frame.
	/// </summary>
	public bool BuildAndRun()
	{
		if (!initialized || built) return false;
		built = true;
		List<Renderer> renderers = SerializeData.sourceRenderers;
		List<VertexAttribute[]> paint = serializeData2.vertexAttributeList;
		if (renderers.Count == 0 || renderers.Any(r => r == null))
			Process.Result = new("Error_InvalidSourceRenderer", "No source renderer.");
		else if (paint.Count != renderers.Count || renderers.Where((r, i) => paint[i].Length != ((r as SkinnedMeshRenderer)?.sharedMesh?.vertexCount ?? -1)).Any())
			Process.Result = new("Error_InvalidPaintData", "Paint data does not match the renderer's vertices.");
		else
			Process.Result = new("Success");
		pendingResult = !Process.Result.IsError();
		return true;
	}

	/// <summary>
	/// Does nothing here; in MagicaCloth 2 it hands changed SerializeData to the running cloth, so
	/// settings here are stored but never applied.
	/// </summary>
	public void SetParameterChange() { }

	private void Update()
	{
		if (pendingResult is not bool success) return;
		pendingResult = null;
		OnBuildComplete?.Invoke(this, success);
	}
}

public abstract class ColliderComponent : MonoBehaviour;

public class MagicaCapsuleCollider : ColliderComponent
{
	public enum Direction { X, Y, Z }
	public Direction direction;
	public bool alignedOnCenter;
	public bool reverseDirection;
	private Vector3 size;

	public void SetSize(float startRadius, float endRadius, float length) => size = new(startRadius, endRadius, length);
	public Vector3 GetSize() => size;
	/// <summary>
	/// Empty here; in MagicaCloth 2 it applies changed collider settings such as the size.
	/// </summary>
	public void UpdateParameters() { }
}
