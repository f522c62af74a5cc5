/*
 * Checks body hiding on Host's scene: the chest piece swaps in a mesh without the covered
 * triangles, taking it off or disabling the controller restores the same mesh object, non-players
 * and armor stands keep all triangles, and profile text parses into sorted bone indices or throws.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace miviro.tests;

/// <summary>
/// xUnit runs the tests of one collection one after another, so these never overlap the cape tests
/// on the shared static scene.
/// </summary>
[Collection("plugin")]
public sealed class BodyHidingTests
{
	[Fact]
	public void WearingTheChestPieceHidesTheBodyUnderItAndTakingItOffBringsTheMeshBack()
	{
		VisEquipment equipment = Host.MakePlayer();
		Host.Frames(0f);
		Mesh original = equipment.m_bodyModel!.sharedMesh!;
		equipment.SetChestItem(Host.ChestName);
		Host.Frames(0f);
		Mesh worn = equipment.m_bodyModel.sharedMesh!;
		// Torso, ArmUpperLeft and ArmUpperRight go; the forearms and legs stay.
		Assert.Equal([9, 28, 45, 49], worn.GetTriangles(0).Select(v => worn.boneWeights[v].boneIndex0).Distinct());
		equipment.SetChestItem("");
		Host.Frames(0f);
		Assert.Same(original, equipment.m_bodyModel.sharedMesh);
		equipment.SetChestItem(Host.ChestName);
		Host.Frames(0f);
		equipment.GetComponent<ArmorBodyHidingController>()!.enabled = false;
		// No frame runs in between: disabling the controller alone puts the original mesh back.
		Assert.Same(original, equipment.m_bodyModel.sharedMesh);
		UnityEngine.Object.Destroy(equipment.gameObject);
	}

	[Fact]
	public void NonPlayersAndArmorStandsKeepTheirWholeBody()
	{
		VisEquipment other = Host.MakePlayer(), stand = Host.MakePlayer();
		other.m_isPlayer = false;
		stand.m_isArmorStand = true;
		other.SetChestItem(Host.ChestName);
		stand.SetChestItem(Host.ChestName);
		Host.Frames(0f);
		foreach (VisEquipment equipment in new[] { other, stand })
		{
			Assert.Equal(Host.TriangleBones.Length, Host.VisibleTriangles(equipment));
			Assert.Null(equipment.GetComponent<ArmorBodyHidingController>());
			UnityEngine.Object.Destroy(equipment.gameObject);
		}
	}

	[Fact]
	public void ProfilesReadPartNamesInAnyCaseBoneListsAndCommentsAndRejectBadEntries()
	{
		// Lines starting with # or ; and lines without = are skipped, keys match in any case, and
		// the indices come back sorted.
		Assert.Equal([4, 5, 6, 12, 51, 52], ArmorBodyHiding.Parse("# List = Torso\n; List = Torso\nlist = HEAD; footRight\r\nBone List = 12;\nnot a setting"));
		Assert.Equal(Enumerable.Range(10, 16), ArmorBodyHiding.Parse("List = HandLeft"));
		Assert.Throws<FormatException>(() => ArmorBodyHiding.Parse("List = Tail"));
		Assert.Throws<FormatException>(() => ArmorBodyHiding.Parse("Bone List = -1"));
	}
}
