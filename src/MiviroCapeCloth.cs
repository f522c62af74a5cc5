/*
 * Replaces the Unity Cloth on a player's equipped wearable items with MagicaCloth mesh cloth. A
 * Harmony prefix on VisEquipment.AttachArmor checks the item and gathers body colliders into an
 * AttachState. The postfix then adds a MiviroCapeClothInstance to each enabled, not yet converted
 * Cloth found on the attached objects. Begin maps mesh vertices to Unity Cloth particles, turns
 * each particle's max distance into fixed or movable painting, configures MagicaCloth and waits
 * for its asynchronous build. Any failure, including a timeout, restores the original Unity Cloth
 * and mesh; once the build succeeds, Update turns wind off while the player is sheltered.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using MagicaCloth2;
using UnityEngine;

namespace miviro {
	/// <summary>
	/// The config entries stay null until Initialize binds them, so Initialize must run before the
	/// patch fires, because Prefix reads Enabled.Value.
	/// </summary>
	internal static class MiviroCapeClothAdapter {
		internal static ConfigEntry<bool> Enabled = null!;
		internal static ConfigEntry<float> Damping = null!;
		internal static ConfigEntry<float> Wind = null!;
		internal static ConfigEntry<float> CollisionPadding = null!;
		internal static ConfigEntry<bool> EdgeCollisions = null!;

		internal static void Initialize(ConfigFile config) {
			Enabled = config.Bind("2 - Cape Cloth", "Use MagicaCloth", true, "Convert Miviro wearable Unity Cloth when equipped. Re-equip after changing. Visual setting, local to each client.");
			Damping = config.Bind("2 - Cape Cloth", "Damping", 0.15f, new ConfigDescription("Damping for converted capes. Higher values reduce oscillation. Re-equip to apply.", new AcceptableValueRange<float>(0f, 1f)));
			Wind = config.Bind("2 - Cape Cloth", "Wind Influence", 0.25f, new ConfigDescription("Wind influence for converted capes. Re-equip to apply.", new AcceptableValueRange<float>(0f, 2f)));
			CollisionPadding = config.Bind("2 - Cape Cloth", "Body Collision Padding", 0.025f, new ConfigDescription("Extra body collider radius in world metres. Increase slightly if a cape clips through armour. Applies live.", new AcceptableValueRange<float>(0f, 0.08f)));
			EdgeCollisions = config.Bind("2 - Cape Cloth", "Use Edge Collisions", true, "True checks cloth edges for better collision coverage. False uses cheaper point collisions, which can allow more clipping. Re-equip to apply.");
		}

		/// <summary>
		/// For each mesh vertex, returns the index of the nearest particle within a tolerance
		/// scaled to the particle bounds, max(1e-5, diagonal * 1e-5); a 2 m diagonal gives 2e-5 m.
		/// A maxDistance of 0 or less counts as fixed painting. The caller catches the
		/// InvalidOperationException thrown here and retries against a baked mesh.
		/// </summary>
		internal static int[] MatchParticles(Vector3[] vertices, Vector3[] particles, ClothSkinningCoefficient[] coefficients) {
			if (vertices.Length == 0 || particles.Length == 0 || particles.Length != coefficients.Length) throw new InvalidOperationException("Missing or inconsistent Unity Cloth particle data.");
			Bounds bounds = new(particles[0], Vector3.zero);
			foreach (Vector3 particle in particles) bounds.Encapsulate(particle);
			float duplicateTolerance = Mathf.Max(0.00001f, bounds.size.magnitude * 0.00001f);
			float duplicateToleranceSqr = duplicateTolerance * duplicateTolerance;
			int[] matches = new int[vertices.Length];
			bool[] used = new bool[particles.Length];
			for (int v = 0; v < vertices.Length; ++v) {
				// Starting closest at the tolerance limits candidates to that radius. Because ties
				// do not skip, the last particle at an equal distance wins.
				float closest = duplicateToleranceSqr;
				int match = -1;
				for (int p = 0; p < particles.Length; ++p) {
					float distance = (vertices[v] - particles[p]).sqrMagnitude;
					if (distance > duplicateToleranceSqr || float.IsNaN(distance)) continue;
					// The painting check compares against the current best match before the
					// distance test, so any in-range particle whose painting disagrees throws even
					// if it is farther away.
					if (match >= 0 && coefficients[match].maxDistance <= 0f != coefficients[p].maxDistance <= 0f) throw new InvalidOperationException("Coincident cloth particles have conflicting fixed/moving painting.");
					if (distance > closest) continue;
					closest = distance;
					match = p;
				}
				if (match < 0) throw new InvalidOperationException($"Cannot map mesh vertex {v} to a cloth particle safely.");
				matches[v] = match;
				used[match] = true;
			}
			// A particle that no vertex chose passes only if it sits within tolerance of a chosen
			// particle with the same painting, so duplicated seam particles pass and stray ones
			// fail. The check is quadratic in particle count.
			for (int p = 0; p < particles.Length; ++p) if (!used[p] && !Enumerable.Range(0, particles.Length).Any(j => used[j] && (particles[p] - particles[j]).sqrMagnitude <= duplicateToleranceSqr && coefficients[p].maxDistance <= 0f == coefficients[j].maxDistance <= 0f)) throw new InvalidOperationException("Some cloth particles do not match the renderer.");
			return matches;
		}

		[HarmonyPatch(typeof(VisEquipment), "AttachArmor")]
		private static class AttachCapePatch {
			/// <summary>
			/// Acts only for players with the feature enabled, on prefabs that ItemManager owns and
			/// that contain a Cloth, including inactive children. If collider lookup throws,
			/// __state stays null, the postfix does nothing and Unity Cloth is kept.
			/// </summary>
			private static void Prefix(VisEquipment __instance, int itemHash, out AttachState? __state) {
				__state = null;
				if (!Enabled.Value || !__instance.m_isPlayer || ObjectDB.instance == null) return;
				GameObject? prefab = ObjectDB.instance.GetItemPrefab(itemHash);
				if (prefab == null || !ItemManager.Item.OwnsPrefab(prefab) || prefab.GetComponentInChildren<Cloth>(true) == null) return;
				try {
					AttachState state = new() {
						Name = prefab.name,
						IsChest = prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Chest
					};
					state.Colliders = MiviroPlayerClothColliders.GetCapeColliders(__instance);
					__state = state;
				} catch (Exception error) {
					miviroPlugin.miviroLogger.LogWarning($"[Cape Cloth] {prefab.name}: own body colliders unavailable; kept Unity Cloth. {error.Message}");
				}
			}

			/// <summary>
			/// Skips disabled Cloth, Cloth that already has an adapter, and renderers already
			/// listed as a source of a MagicaCloth under the instance. Each Cloth is attempted
			/// separately, so one failure does not stop the others.
			/// </summary>
			private static void Postfix(VisEquipment __instance, List<GameObject> __result, AttachState? __state) {
				if (__state == null || __result == null) return;
				foreach (GameObject instance in __result) {
					if (instance == null) continue;
					foreach (Cloth cloth in instance.GetComponentsInChildren<Cloth>(true)) {
						if (!cloth.enabled || cloth.GetComponent<MiviroCapeClothInstance>() != null) continue;
						SkinnedMeshRenderer? renderer = cloth.GetComponent<SkinnedMeshRenderer>();
						if (renderer == null || instance.GetComponentsInChildren<MagicaCloth>(true).Any(c => c.SerializeData.sourceRenderers.Contains(renderer))) continue;
						try {
							MiviroCapeClothInstance adapter = cloth.gameObject.AddComponent<MiviroCapeClothInstance>();
							adapter.Begin(cloth, renderer, __state.Name, __state.IsChest, __state.Colliders, __instance.GetComponent<Player>());
						} catch (Exception error) {
							miviroPlugin.miviroLogger.LogWarning($"[Cape Cloth] {__state.Name}: {error.Message}");
						}
					}
				}
			}
		}

		/// <summary>
		/// Carries the item name, chest flag and colliders from Prefix to Postfix through Harmony's
		/// __state.
		/// </summary>
		internal sealed class AttachState {
			internal bool IsChest;
			internal string Name = "";
			internal List<ColliderComponent> Colliders = new();
		}
	}

	/// <summary>
	/// Lives on the Cloth's GameObject and keeps the Unity Cloth, its renderer and the original
	/// shared mesh so RestoreLegacy can undo the conversion.
	/// </summary>
	internal sealed class MiviroCapeClothInstance : MonoBehaviour {
		private Cloth? legacy;
		private SkinnedMeshRenderer? source;
		private Mesh? originalMesh;
		private MagicaCloth? converted;
		private Player? player;
		private MiviroBodyColliderRig? bodyRig;
		private float baseWind;
		private float nextShelterCheck;
		/// <summary>
		/// OnBuildComplete writes these flags; WaitForBuild and Update read them.
		/// </summary>
		private volatile bool buildCompleted;
		private volatile bool buildSucceeded;
		private bool restored;
		private string itemName = "";

		internal void Begin(Cloth cloth, SkinnedMeshRenderer renderer, string prefabName, bool isChestCloth, List<ColliderComponent> colliders, Player player) {
			legacy = cloth;
			source = renderer;
			originalMesh = renderer.sharedMesh;
			itemName = prefabName;
			try {
				// The mesh must be readable because its vertices are read below.
				if (originalMesh == null || !originalMesh.isReadable) throw new InvalidOperationException("Cape mesh must have Read/Write enabled.");
				if (GetComponent<MagicaCloth>() != null) throw new InvalidOperationException("A MagicaCloth component already owns this object.");

				ClothSkinningCoefficient[] coefficients = cloth.coefficients;
				Vector3[] particles = cloth.vertices;
				int[] matches;
				try {
					matches = MiviroCapeClothAdapter.MatchParticles(originalMesh.vertices, particles, coefficients);
				} catch (InvalidOperationException) {
					Mesh baked = new();
					try {
						renderer.BakeMesh(baked);
						matches = MiviroCapeClothAdapter.MatchParticles(baked.vertices, particles, coefficients);
					} finally {
						Destroy(baked);
					}
				}
				VertexAttribute[] vertices = new VertexAttribute[matches.Length];
				int fixedCount = 0;
				for (int v = 0; v < matches.Length; ++v) {
					bool isFixed = coefficients[matches[v]].maxDistance <= 0f;
					vertices[v] = isFixed ? VertexAttribute.Fixed : VertexAttribute.Move;
					if (isFixed) ++fixedCount;
				}
				// Rejects painting that is entirely fixed or entirely movable.
				if (fixedCount == 0 || fixedCount == vertices.Length) throw new InvalidOperationException("Cape needs both fixed and movable vertices.");

				// Unity Cloth is switched off before MagicaCloth is added; RestoreLegacy switches
				// it back on.
				cloth.enabled = false;
				converted = gameObject.AddComponent<MagicaCloth>();
				// Auto build is disabled so the build starts only through BuildAndRun, after all
				// serialize data below is filled in.
				converted.DisableAutoBuild();
				ClothSerializeData data = converted.SerializeData;
				data.clothType = ClothProcess.ClothType.MeshCloth;
				data.updateMode = ClothUpdateMode.Normal;
				data.sourceRenderers.Add(renderer);
				data.cullingSettings.cameraCullingMode = CullingSettings.CameraCullingMode.Reset;
				data.cullingSettings.cameraCullingMethod = CullingSettings.CameraCullingMethod.ManualRenderer;
				data.cullingSettings.cameraCullingRenderers.Add(renderer);
				data.cullingSettings.distanceCullingLength.SetValue(true, 35f);
				data.paintMode = ClothSerializeData.PaintMode.Manual;
				data.gravity = 5f;
				// Chest cloth damping is at least 0.25, so the default 0.15 becomes 0.25, and
				// chest cloth gets 40% of the configured wind.
				data.damping.SetValue(isChestCloth ? Mathf.Max(0.25f, MiviroCapeClothAdapter.Damping.Value) : MiviroCapeClothAdapter.Damping.Value);
				data.radius.SetValue(0.015f);
				data.wind.influence = MiviroCapeClothAdapter.Wind.Value * (isChestCloth ? 0.4f : 1f);
				data.wind.turbulence = 0.3f;
				data.inertiaConstraint.worldInertia = 0.35f;
				data.inertiaConstraint.localInertia = 0.35f;
				data.inertiaConstraint.particleSpeedLimit.SetValue(true, 3f);
				data.inertiaConstraint.teleportMode = InertiaConstraint.TeleportMode.Reset;
				data.inertiaConstraint.teleportDistance = 2f;
				data.inertiaConstraint.teleportRotation = 120f;
				data.stablizationTimeAfterReset = 0.2f;
				data.colliderCollisionConstraint.colliderList = new List<ColliderComponent>(colliders);
				data.colliderCollisionConstraint.mode = MiviroCapeClothAdapter.EdgeCollisions.Value ? ColliderCollisionConstraint.Mode.Edge : ColliderCollisionConstraint.Mode.Point;
				data.colliderCollisionConstraint.friction = 0.15f;

				float rendererHeight = renderer.bounds.size.y;
				data.motionConstraint.useMaxDistance = true;
				// A 1.2 m tall cape gets 0.48 (40%, clamped 0.12 to 0.6). Chest cloth of the same
				// height gets 0.2 (25% is 0.3, clamped to 0.06 to 0.2).
				data.motionConstraint.maxDistance.SetValue(isChestCloth ? Mathf.Clamp(rendererHeight * 0.25f, 0.06f, 0.2f) : Mathf.Clamp(rendererHeight * 0.4f, 0.12f, 0.6f));
				// With Manual paint mode, this array supplies one attribute per mesh vertex in
				// mesh order.
				converted.GetSerializeData2().vertexAttributeList.Add(vertices);
				// The handler is subscribed before Initialize and BuildAndRun so the completion
				// callback cannot be missed.
				converted.OnBuildComplete += OnBuildComplete;
				converted.Initialize();
				this.player = player;
				baseWind = data.wind.influence;
				// The rig is found from the first collider's parents. The renderer registered here
				// is unregistered in RestoreLegacy or OnDestroy.
				bodyRig = colliders.Count > 0 ? colliders[0].GetComponentInParent<MiviroBodyColliderRig>() : null;
				bodyRig?.Register(renderer);
				if (!converted.BuildAndRun()) throw new InvalidOperationException($"MagicaCloth could not start its runtime build. {BuildDiagnostic()}");
				StartCoroutine(WaitForBuild(fixedCount, vertices.Length, colliders.Count));
			} catch (Exception error) {
				RestoreLegacy(error.Message);
			}
		}

		/// <summary>
		/// Only the first decisive callback counts. A failure that is neither an error nor a cancel
		/// result is ignored, and waiting continues.
		/// </summary>
		private void OnBuildComplete(MagicaCloth cloth, bool success) {
			if (buildCompleted) return;
			ResultCode result = cloth.Process.Result;
			if (!success && !result.IsError() && !result.IsCancel()) return;
			buildSucceeded = success;
			buildCompleted = true;
		}

		private string BuildDiagnostic() {
			if (converted == null) return "MagicaCloth component unavailable.";
			ResultCode result = converted.Process.Result;
			return $"Result={result.GetResultString()}; {result.GetResultInformation()} Warning={result.GetWarningString()}; scale={converted.transform.lossyScale}.";
		}

		/// <summary>
		/// Polls every frame for up to 15 seconds of real time, then restores Unity Cloth on a
		/// failed or missing result.
		/// </summary>
		private IEnumerator WaitForBuild(int fixedCount, int vertexCount, int colliderCount) {
			float deadline = Time.realtimeSinceStartup + 15f;
			while (!buildCompleted && Time.realtimeSinceStartup < deadline) yield return null;
			if (!buildCompleted || !buildSucceeded) {
				RestoreLegacy((buildCompleted ? "MagicaCloth build failed. " : "MagicaCloth build timed out. ") + BuildDiagnostic());
				yield break;
			}
			miviroPlugin.miviroLogger.LogInfo($"[Cape Cloth] {itemName}: MagicaCloth ready ({fixedCount}/{vertexCount} fixed vertices, {colliderCount} colliders).");
		}

		/// <summary>
		/// Runs at most once. It disposes the MagicaCloth process, destroys the component, puts the
		/// original mesh back on the renderer and re-enables Unity Cloth.
		/// </summary>
		private void RestoreLegacy(string reason) {
			if (restored) return;
			restored = true;
			if (converted != null) {
				converted.OnBuildComplete -= OnBuildComplete;
				converted.enabled = false;
				converted.Process.Dispose();
				Destroy(converted);
			}
			if (bodyRig != null && source != null) bodyRig.Unregister(source);
			if (source != null && originalMesh != null) source.sharedMesh = originalMesh;
			if (legacy != null) legacy.enabled = true;
			miviroPlugin.miviroLogger.LogWarning($"[Cape Cloth] {itemName}: kept Unity Cloth. {reason}");
		}

		/// <summary>
		/// Unlike RestoreLegacy, this only unsubscribes and unregisters from the rig; it does not
		/// restore the mesh.
		/// </summary>
		private void OnDestroy() {
			if (converted != null) converted.OnBuildComplete -= OnBuildComplete;
			if (bodyRig != null && source != null) bodyRig.Unregister(source);
		}

		/// <summary>
		/// Every 0.25 s of unscaled time, wind is set to 0 in shelter and otherwise to baseWind.
		/// baseWind is fixed at Begin, so config changes apply only after re-equipping.
		/// SetParameterChange is called only when the value actually changes.
		/// </summary>
		private void Update() {
			if (restored || !buildCompleted || !buildSucceeded || player == null || converted == null || Time.unscaledTime < nextShelterCheck) return;
			nextShelterCheck = Time.unscaledTime + 0.25f;
			float wind = player.InShelter() ? 0f : baseWind;
			if (!Mathf.Approximately(converted.SerializeData.wind.influence, wind)) {
				converted.SerializeData.wind.influence = wind;
				converted.SetParameterChange();
			}
		}
	}
}
