/*
 * Tests the cape conversion on Host's scene: an owned cape on a full body gets MagicaCloth with
 * matching paint and twelve body colliders and loses its Unity Cloth; unconvertible capes, or any
 * cape with the setting off, keep Unity Cloth; particle matching, capsule sizing with live
 * padding, and the wind and damping rules are checked too.
 */
using System;
using System.IO;
using System.Linq;
using ItemManager;
using MagicaCloth2;
using UnityEngine;
using Xunit;

namespace miviro.tests;

[Collection("plugin")]
public sealed class CapeClothTests
{
	/// <summary>
	/// Runs frames for at least 0.05 s, giving the attach, the build and the stub's build result,
	/// raised a frame later, time to happen.
	/// </summary>
	private static VisEquipment EquipCape(string cape, VisEquipment? equipment = null)
	{
		equipment ??= Host.MakePlayer();
		equipment.SetShoulderItem(cape);
		Host.Frames(0.05f);
		return equipment;
	}

	[Fact]
	public void AnEquippedCapeOfTheModRunsOnMagicaClothWithBodyColliders()
	{
		// The stub log writes to the console, so redirecting Console.Out captures the ready
		// message; finally restores it even if equipping throws.
		TextWriter console = Console.Out;
		StringWriter log = new();
		Console.SetOut(log);
		VisEquipment equipment;
		try { equipment = EquipCape(Host.CapeName); }
		finally { Console.SetOut(console); }
		Cloth cloth = equipment.gameObject.GetComponentInChildren<Cloth>()!;
		MagicaCloth magica = cloth.GetComponent<MagicaCloth>()!;
		Assert.False(cloth.enabled);
		Assert.Equal("Success", magica.Process.Result.GetResultString());
		// One paint array for the cape's one renderer, entry for entry from the Cloth
		// coefficients: maxDistance 0 or less is Fixed, anything else Move.
		Assert.Equal(cloth.coefficients.Select(c => c.maxDistance <= 0f ? VertexAttribute.Fixed : VertexAttribute.Move), magica.GetSerializeData2().vertexAttributeList.Single());
		Assert.Equal(12, magica.SerializeData.colliderCollisionConstraint.colliderList.Count);
		// 3 of 12 are fixed: the cape's top row, whose maxDistance is 0.
		Assert.Contains("BsmithCape: MagicaCloth ready (3/12 fixed vertices, 12 colliders)", log.ToString());
		UnityEngine.Object.Destroy(equipment.gameObject);
	}

	[Fact]
	public void CapesThatCannotConvertKeepTheirUnityCloth()
	{
		GameObject allFixed = Host.MakeCape("AllFixedCape"), unreadable = Host.MakeCape("UnreadableCape");
		new Item(allFixed);
		new Item(unreadable);
		// A new array holds default coefficients, all with maxDistance 0, so every vertex is
		// fixed.
		allFixed.GetComponent<Cloth>()!.coefficients = new ClothSkinningCoefficient[12];
		unreadable.GetComponent<SkinnedMeshRenderer>()!.sharedMesh!.UploadMeshData(true);
		// Made but not registered with Item, so the mod does not own it.
		Host.MakeCape("ForeignCape");
		VisEquipment headless = Host.MakePlayer();
		// Renaming the Head bone leaves the rig without a bone it needs.
		headless.m_bodyModel!.bones[5].name = "Neck";
		VisEquipment[] kept = [EquipCape("AllFixedCape"), EquipCape("UnreadableCape"), EquipCape("ForeignCape"), EquipCape(Host.CapeName, headless)];
		MiviroCapeClothAdapter.Enabled.Value = false;
		// The setting is shared static state, so finally turns it back on for the later tests.
		try { kept = [.. kept, EquipCape(Host.CapeName)]; }
		finally { MiviroCapeClothAdapter.Enabled.Value = true; }
		// A body missing a bone the rig needs leaves no partial colliders.
		Assert.Empty(headless.GetComponent<MiviroBodyColliderRig>()!.Colliders);
		foreach (VisEquipment equipment in kept)
		{
			Assert.True(equipment.gameObject.GetComponentInChildren<Cloth>()!.enabled);
			Assert.Null(equipment.gameObject.GetComponentInChildren<MagicaCloth>(true));
			UnityEngine.Object.Destroy(equipment.gameObject);
		}
	}

	[Fact]
	public void MatchingAcceptsSplitSeamsAndRejectsConflictingOrUnmatchedPoints()
	{
		Vector3 top = new(0f, 1f, 0f), bottom = new(0f, 0f, 0f), far = new(5f, 5f, 5f);
		ClothSkinningCoefficient fix = new() { maxDistance = 0f }, move = new() { maxDistance = 0.5f };
		// A seam vertex split into two particles with the same paint: the later one is taken.
		Assert.Equal([1, 2], MiviroCapeClothAdapter.MatchParticles([top, bottom], [top, top, bottom], [fix, fix, move]));
		// Here the two split particles are painted differently, so the match conflicts.
		Assert.Throws<InvalidOperationException>(() => MiviroCapeClothAdapter.MatchParticles([top, bottom], [top, top, bottom], [fix, move, move]));
		Assert.Throws<InvalidOperationException>(() => MiviroCapeClothAdapter.MatchParticles([top, far], [top, bottom], [fix, move]));
		Assert.Throws<InvalidOperationException>(() => MiviroCapeClothAdapter.MatchParticles([top], [top, bottom], [fix, move]));
	}

	[Fact]
	public void BodyCapsulesAreSizedFromBodyHeightPlusPaddingWhichAppliesLive()
	{
		VisEquipment equipment = EquipCape(Host.CapeName);
		var torso = (MagicaCapsuleCollider)equipment.GetComponent<MiviroBodyColliderRig>()!.Colliders[0];
		// Hips to head 0.6 + thigh 0.45 + shin 0.45 = 1.5 m, times 1.12 = 1.68 m; hips to Spine2 is 0.3 m.
		Assert.Equal(new Vector3(0.115f * 1.68f + 0.025f, 0.115f * 1.68f + 0.025f, 0.3f).ToString(), torso.GetSize().ToString());
		MiviroCapeClothAdapter.CollisionPadding.Value = 0.075f;
		// Frames(0f) runs exactly one frame, which is enough for the new padding to reach the
		// existing capsule.
		try { Host.Frames(0f); }
		finally { MiviroCapeClothAdapter.CollisionPadding.Value = 0.025f; }
		Assert.Equal(0.115f * 1.68f + 0.075f, torso.GetSize().x, 4);
		UnityEngine.Object.Destroy(equipment.gameObject);
	}

	[Fact]
	public void CapeWindFollowsTheSettingsAndDropsToZeroInShelter()
	{
		GameObject chestCape = Host.MakeCape("ChestCape");
		chestCape.AddComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Chest;
		new Item(chestCape);
		VisEquipment equipment = EquipCape(Host.CapeName);
		equipment.SetChestItem("ChestCape");
		Host.Frames(0.05f);
		// The shoulder cape was attached frames before the chest one, so it is the first
		// MagicaCloth found.
		ClothSerializeData cape = equipment.gameObject.GetComponentsInChildren<MagicaCloth>()[0].SerializeData;
		ClothSerializeData chest = equipment.gameObject.GetComponentsInChildren<MagicaCloth>()[1].SerializeData;
		// Chest items get at least 0.25 damping and 40% of the wind.
		Assert.Equal((0.15f, 0.25f), (cape.damping.value, cape.wind.influence));
		Assert.Equal((0.25f, 0.1f), (chest.damping.value, chest.wind.influence));
		Player player = equipment.GetComponent<Player>()!;
		player.m_inShelter = true;
		Host.Frames(0.3f);
		Assert.Equal(0f, cape.wind.influence);
		player.m_inShelter = false;
		Host.Frames(0.3f);
		Assert.Equal(0.25f, cape.wind.influence);
		UnityEngine.Object.Destroy(equipment.gameObject);
	}
}
