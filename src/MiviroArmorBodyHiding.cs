/*
 * Hides the parts of the player body mesh that worn armor covers. Initialize reads embedded .cfg
 * resources into a map from the stable hash of each prefab name to a sorted list of bone indices.
 * GetBones merges the lists for the chest, leg and helmet hashes currently shown on a
 * VisEquipment. A Harmony prefix and postfix around UpdateVisuals restore the original body mesh
 * before the game updates visuals. Afterwards they let a controller swap in a copy of the body
 * mesh without the triangles those bones dominate. Until Initialize has run, GetBones finds no
 * profiles and nothing is hidden.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace miviro;

[SuppressMessage("Style", "IDE1006")]
internal static class ArmorBodyHiding
{
	private static readonly Dictionary<int, int[]> Profiles = new();
	internal static void Initialize()
	{
		// Clearing first lets a repeated call reload instead of throwing on duplicate keys in Add.
		Profiles.Clear();
		Assembly assembly = typeof(ArmorBodyHiding).Assembly;
		foreach (string name in assembly.GetManifestResourceNames().Where(x => x.Contains(".BodyProfiles.bsmith.") && x.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase)))
		{
			using Stream stream = assembly.GetManifestResourceStream(name)!;
			using StreamReader reader = new(stream);
			// Keeps the text after the last "bsmith.", for example
			// "x.BodyProfiles.bsmith.Cape.cfg" gives "Cape.cfg", and [..^4] then drops ".cfg"
			// before hashing.
			string prefab = name[(name.LastIndexOf("bsmith.", StringComparison.Ordinal) + 7)..];
			// Add throws if two resources end in the same prefab name, and a FormatException from
			// Parse stops the loop, leaving only the profiles read so far.
			Profiles.Add(prefab[..^4].GetStableHashCode(), Parse(reader.ReadToEnd()));
		}

		miviroPlugin.miviroLogger.LogInfo($"Body hiding: {Profiles.Count} embedded profiles loaded.");
	}
	internal static int[] GetBones(VisEquipment vis)
	{
		// A set keeps bones shared by several pieces once, and the sorted array lets the
		// controller detect a changed bone set with SequenceEqual.
		HashSet<int> result = [];
		foreach (int hash in new[] { vis.m_currentChestItemHash, vis.m_currentLegItemHash, vis.m_currentHelmetItemHash })
			if (Profiles.TryGetValue(hash, out int[] bones)) result.UnionWith(bones);
		return result.OrderBy(x => x).ToArray();
	}

	/// <summary>
	/// Each line has the form "key = a; b; c": "List" names body parts, "Bone List" gives raw
	/// indices, and other keys, lines without '=', and lines starting with # or ; are skipped;
	/// "List = Head; Torso" yields 0–7 and 26.
	/// </summary>
	internal static int[] Parse(string config)
	{
		HashSet<int> bones = [];
		foreach (string raw in config.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
		{
			string line = raw.Trim();
			if (line.StartsWith("#") || line.StartsWith(";")) continue;
			int split = line.IndexOf('=');
			if (split < 0) continue;
			string key = line[..split].Trim();
			foreach (string value in line[(split + 1)..].Split(';'))
			{
				string token = value.Trim();
				if (token.Length == 0) continue;
				if (key.Equals("List", StringComparison.OrdinalIgnoreCase)) bones.UnionWith(PartBones(token));
				else if (key.Equals("Bone List", StringComparison.OrdinalIgnoreCase))
				{
					// Non-numeric or negative values throw, but no upper bound is checked.
					if (!int.TryParse(token, out int bone) || bone < 0) throw new FormatException("Invalid body bone: " + token);
					bones.Add(bone);
				}
			}
		}
		return bones.OrderBy(x => x).ToArray();
	}

	/// <summary>
	/// Maps part names to fixed bone indices, case-insensitively; each hand covers 16 consecutive
	/// indices (10–25 and 29–44), and an unknown name throws.
	/// </summary>
	private static IEnumerable<int> PartBones(string part) => part.ToLowerInvariant() switch
	{
		"torso" => [0, 1, 2, 3, 7, 26],
		"head" => [4, 5, 6],
		"armupperleft" => [8],
		"armlowerleft" => [9],
		"handleft" => Enumerable.Range(10, 16),
		"armupperright" => [27],
		"armlowerright" => [28],
		"handright" => Enumerable.Range(29, 16),
		"legupperleft" => [45],
		"leglowerleft" => [46],
		"footleft" => [47, 48],
		"legupperright" => [49],
		"leglowerright" => [50],
		"footright" => [51, 52],
		_ => throw new FormatException("Unknown body part: " + part),
	};
}

[SuppressMessage("Style", "IDE1006")]
internal sealed class ArmorBodyHidingController : MonoBehaviour
{
	private SkinnedMeshRenderer _renderer;
	/// <summary>
	/// The mesh the cached copy was built from; together with _bones it decides whether Refresh can
	/// reuse _generated.
	/// </summary>
	private Mesh _source;
	private Mesh _generated;
	private int[] _bones = Array.Empty<int>();

	internal void Restore()
	{
		// Puts the source back only while the renderer still shows the generated copy, so a mesh
		// assigned by the game in the meantime is left alone.
		if (_renderer != null && _generated != null && _renderer.sharedMesh == _generated)
			_renderer.sharedMesh = _source;
	}

	internal void Refresh(VisEquipment vis)
	{
		Restore();
		_renderer = vis.m_bodyModel;
		if (_renderer == null) return;
		int[] bones = ArmorBodyHiding.GetBones(vis);
		Mesh mesh = _renderer.sharedMesh;
		// Without readable data, triangles and bone weights can't be read, so nothing is hidden
		// and any cached copy is freed.
		if (bones.Length == 0 || mesh == null || !mesh.isReadable) { Release(); return; }
		// Rebuilds only when there is no copy, the body mesh changed, or the bone set changed;
		// otherwise the cached copy is reassigned.
		if (_generated == null || mesh != _source || !_bones.SequenceEqual(bones))
		{
			Release();
			_source = mesh; _bones = bones;
			_generated = Instantiate(mesh);
			_generated.name = mesh.name + " (Miviro body hiding)";
			BoneWeight[] weights = mesh.boneWeights;
			HashSet<int> hidden = [.. bones];
			for (int sub = 0; sub < mesh.subMeshCount; ++sub)
			{
				// Non-triangle submeshes keep the indices copied by Instantiate.
				if (mesh.GetTopology(sub) != MeshTopology.Triangles) continue;
				int[] triangles = mesh.GetTriangles(sub);
				List<int> visible = new(triangles.Length);
				for (int i = 0; i + 2 < triangles.Length; i += 3)
				{
					// A triangle is dropped if any one of its three vertices counts as hidden; a
					// trailing partial triple is ignored by the loop bound.
					if (Hidden(triangles[i], weights, hidden) || Hidden(triangles[i + 1], weights, hidden) || Hidden(triangles[i + 2], weights, hidden)) continue;
					visible.Add(triangles[i]); visible.Add(triangles[i + 1]); visible.Add(triangles[i + 2]);
				}
				// Passing false keeps the bounds copied from the source mesh.
				_generated.SetTriangles(visible, sub, false);
			}
		}
		_renderer.sharedMesh = _generated;
	}

	/// <summary>
	/// A vertex counts as hidden when a hidden bone carries more than 90% of its strongest weight:
	/// weights 0.5 on bone 4 and 0.5 on bone 3 with only 4 hidden give 0.5/0.5 = 1 &gt; 0.9, so it
	/// hides. All-zero weights and out-of-range vertices stay visible.
	/// </summary>
	private static bool Hidden(int vertex, BoneWeight[] weights, ISet<int> hidden)
	{
		if (vertex < 0 || vertex >= weights.Length) return false;
		BoneWeight w = weights[vertex];
		float strongest = Mathf.Max(w.weight0, w.weight1, w.weight2, w.weight3);
		return strongest > 0f && ((hidden.Contains(w.boneIndex0) && w.weight0 / strongest > 0.9f) || (hidden.Contains(w.boneIndex1) && w.weight1 / strongest > 0.9f)
			|| (hidden.Contains(w.boneIndex2) && w.weight2 / strongest > 0.9f) || (hidden.Contains(w.boneIndex3) && w.weight3 / strongest > 0.9f));
	}

	private void Release()
	{
		if (_generated != null) Destroy(_generated);
		// Clearing _source and _bones forces the next Refresh to rebuild.
		_generated = null; _source = null; _bones = Array.Empty<int>();
	}

	/// <summary>
	/// Restoring before Release keeps the renderer from pointing at a destroyed mesh.
	/// </summary>
	private void OnDisable() { Restore(); Release(); }
	private void OnDestroy() { Restore(); Release(); }
}

[SuppressMessage("Style", "IDE1006")]
[HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
internal static class ArmorBodyHidingPatches
{
	[HarmonyPrefix, HarmonyPriority(Priority.VeryHigh)]
	private static void Before(VisEquipment __instance, out Mesh __state)
	{
		// A null state makes the postfix's mesh comparison skip the model-change correction for
		// this call.
		__state = null;
		if (!__instance.m_isPlayer || __instance.m_isArmorStand) return;
		// The game's update then starts from the original body mesh rather than the filtered copy.
		__instance.GetComponent<ArmorBodyHidingController>()?.Restore();
		int index = __instance.GetModelIndex();
		__state = index >= 0 && index < __instance.m_models.Length ? __instance.m_models[index].m_mesh : null;
	}

	[HarmonyPostfix, HarmonyPriority(Priority.Last)]
	private static void After(VisEquipment __instance, Mesh __state)
	{
		if (!__instance.m_isPlayer || __instance.m_isArmorStand || __instance.m_bodyModel == null) return;
		var controller = __instance.GetComponent<ArmorBodyHidingController>();
		// Players wearing no profiled piece never get a controller added.
		if (controller == null && ArmorBodyHiding.GetBones(__instance).Length == 0) return;
		int index = __instance.GetModelIndex();
		// If the body still shows the mesh recorded in the prefix but the model entry now holds
		// another mesh, the model changed during the update, so the new mesh is assigned before
		// Refresh builds a copy from it.
		if (index >= 0 && index < __instance.m_models.Length && ReferenceEquals(__instance.m_bodyModel.sharedMesh, __state) && !ReferenceEquals(__instance.m_models[index].m_mesh, __state))
			__instance.m_bodyModel.sharedMesh = __instance.m_models[index].m_mesh;
		(controller ??= __instance.gameObject.AddComponent<ArmorBodyHidingController>()).Refresh(__instance);
	}
}
