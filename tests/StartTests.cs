/*
 * Runs after the shared "plugin" fixture has loaded the plugin and registered its chest and cape,
 * then checks the bound settings' values, the bone list returned for the chest, and that the
 * plugin's Harmony ID patched two VisEquipment methods.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace miviro.tests;

[Collection("plugin")]
public sealed class StartTests
{
	[Fact]
	public void LoadingThePluginBindsTheSettingsLoadsTheProfileAndPatchesTheEquipment()
	{
		Assert.True(MiviroCapeClothAdapter.Enabled.Value);
		Assert.Equal(0.15f, MiviroCapeClothAdapter.Damping.Value);
		Assert.Equal(0.25f, MiviroCapeClothAdapter.Wind.Value);
		Assert.Equal(0.025f, MiviroCapeClothAdapter.CollisionPadding.Value);
		Assert.True(MiviroCapeClothAdapter.EdgeCollisions.Value);
		VisEquipment equipment = new GameObject().AddComponent<VisEquipment>();
		// The chest is identified by the stable hash of the fixture's chest name.
		equipment.m_currentChestItemHash = Host.ChestName.GetStableHashCode();
		Assert.Equal([0, 1, 2, 3, 7, 8, 26, 27], ArmorBodyHiding.GetBones(equipment));
		// Owners lists the Harmony IDs holding patches on each method.
		foreach (string method in new[] { "UpdateVisuals", "AttachArmor" })
			Assert.Contains(miviroPlugin.ModGUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(VisEquipment), method)).Owners);
	}
}
