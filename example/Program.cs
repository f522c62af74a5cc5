// The host's part: loads the mod as BepInEx does, builds a small scene of the game on the
// stand-ins, equips a chest piece and a cape of the mod, and runs frames.
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using ItemManager;
using MagicaCloth2;
using miviro;
using UnityEngine;

Host.LoadPlugin();
Host.MakeObjectDB();
new Item(Host.MakeChest(Host.ChestName));
new Item(Host.MakeCape(Host.CapeName));
VisEquipment equipment = Host.MakePlayer();
Host.Frames(0f);
Console.WriteLine($"Body triangles shown: {Host.VisibleTriangles(equipment)}");

equipment.SetChestItem(Host.ChestName);
equipment.SetShoulderItem(Host.CapeName);
Host.Frames(0.1f);
Console.WriteLine($"Body triangles shown with {Host.ChestName} worn: {Host.VisibleTriangles(equipment)}");

Cloth cloth = equipment.gameObject.GetComponentInChildren<Cloth>()!;
MagicaCloth magica = equipment.gameObject.GetComponentInChildren<MagicaCloth>()!;
Console.WriteLine($"{Host.CapeName}: Unity Cloth {(cloth.enabled ? "on" : "off")}, MagicaCloth built: {magica.Process.Result.GetResultString()}, " +
	$"{magica.SerializeData.colliderCollisionConstraint.colliderList.Count} body colliders");
Player player = equipment.GetComponent<Player>()!;
foreach (bool shelter in new[] { false, true, false })
{
	player.m_inShelter = shelter;
	Host.Frames(0.3f);
	Console.WriteLine($"{(shelter ? "In shelter" : "Outside")}: cape wind {magica.SerializeData.wind.influence:0.00}");
}

equipment.SetChestItem("");
Host.Frames(0f);
Console.WriteLine($"Body triangles shown with {Host.ChestName} taken off: {Host.VisibleTriangles(equipment)}");

/// <summary>The scene pieces, shared with the tests.</summary>
public static class Host
{
	public const string ChestName = "BsmithChest";
	public const string CapeName = "BsmithCape";

	/// <summary>The bones the collision rig needs, at the indices the body part lists use.</summary>
	private static readonly (int Index, string Name, Vector3 Position)[] NamedBones =
	[
		(0, "Hips", new(0f, 1f, 0f)), (3, "Spine2", new(0f, 1.3f, 0f)), (5, "Head", new(0f, 1.6f, 0f)),
		(8, "LeftArm", new(-0.2f, 1.45f, 0f)), (9, "LeftForeArm", new(-0.45f, 1.45f, 0f)), (10, "LeftHand", new(-0.7f, 1.45f, 0f)),
		(27, "RightArm", new(0.2f, 1.45f, 0f)), (28, "RightForeArm", new(0.45f, 1.45f, 0f)), (29, "RightHand", new(0.7f, 1.45f, 0f)),
		(45, "LeftUpLeg", new(-0.1f, 0.95f, 0f)), (46, "LeftLeg", new(-0.1f, 0.5f, 0f)), (47, "LeftFoot", new(-0.1f, 0.05f, 0f)),
		(49, "RightUpLeg", new(0.1f, 0.95f, 0f)), (50, "RightLeg", new(0.1f, 0.5f, 0f)), (51, "RightFoot", new(0.1f, 0.05f, 0f)),
	];

	/// <summary>The body has one triangle bound to each of these bones: torso, arms and legs.</summary>
	public static readonly int[] TriangleBones = [0, 3, 8, 9, 27, 28, 45, 49];

	public static miviroPlugin LoadPlugin() => new GameObject("BepInEx").AddComponent<miviroPlugin>();

	public static void MakeObjectDB() => new GameObject("ObjectDB").AddComponent<ObjectDB>();

	public static GameObject MakeChest(string name)
	{
		GameObject prefab = new(name);
		prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Chest;
		ObjectDB.instance!.m_items.Add(prefab);
		return prefab;
	}

	/// <summary>A cape: a 3 x 4 grid on a skinned renderer, with a Cloth whose top row is fixed.</summary>
	public static GameObject MakeCape(string name)
	{
		GameObject prefab = new(name);
		Mesh mesh = new() { name = name, vertices = [.. Enumerable.Range(0, 12).Select(i => new Vector3(i % 3 * 0.2f - 0.2f, 1.5f - i / 3 * 0.4f, -0.15f))] };
		mesh.SetTriangles([.. Enumerable.Range(0, 6).SelectMany(q => new[] { q + q / 2, q + q / 2 + 3, q + q / 2 + 1, q + q / 2 + 1, q + q / 2 + 3, q + q / 2 + 4 })], 0);
		prefab.AddComponent<SkinnedMeshRenderer>().sharedMesh = mesh;
		Cloth cloth = prefab.AddComponent<Cloth>();
		cloth.vertices = mesh.vertices;
		cloth.coefficients = [.. Enumerable.Range(0, 12).Select(i => new ClothSkinningCoefficient { maxDistance = i < 3 ? 0f : 0.5f })];
		ObjectDB.instance!.m_items.Add(prefab);
		return prefab;
	}

	/// <summary>A player whose body has 53 bones and a mesh with one triangle per bone of <see cref="TriangleBones"/>.</summary>
	public static VisEquipment MakePlayer()
	{
		GameObject root = new("Player");
		GameObject body = new("body");
		body.transform.SetParent(root.transform);
		SkinnedMeshRenderer renderer = body.AddComponent<SkinnedMeshRenderer>();
		renderer.bones = [.. Enumerable.Range(0, 53).Select(i => new GameObject(NamedBones.FirstOrDefault(b => b.Index == i).Name ?? $"Bone{i}").transform)];
		foreach (var bone in NamedBones) renderer.bones[bone.Index].position = bone.Position;
		Mesh mesh = new()
		{
			name = "body",
			vertices = [.. TriangleBones.SelectMany(b => new[] { renderer.bones[b].position, renderer.bones[b].position + Vector3.up * 0.1f, renderer.bones[b].position + new Vector3(0.1f, 0f, 0f) })],
			boneWeights = [.. TriangleBones.SelectMany(b => Enumerable.Repeat(new BoneWeight { boneIndex0 = b, weight0 = 1f }, 3))],
		};
		mesh.SetTriangles([.. Enumerable.Range(0, TriangleBones.Length * 3)], 0);
		VisEquipment equipment = root.AddComponent<VisEquipment>();
		equipment.m_isPlayer = true;
		equipment.m_bodyModel = renderer;
		equipment.m_models = [new() { m_mesh = mesh }];
		root.AddComponent<Player>();
		return equipment;
	}

	public static int VisibleTriangles(VisEquipment equipment)
	{
		Mesh mesh = equipment.m_bodyModel!.sharedMesh!;
		return Enumerable.Range(0, mesh.subMeshCount).Sum(sub => mesh.GetTriangles(sub).Length / 3);
	}

	/// <summary>Runs frames for the given real seconds, at least one.</summary>
	public static void Frames(float seconds)
	{
		Stopwatch clock = Stopwatch.StartNew();
		do
		{
			MonoBehaviour.RunFrame();
			Thread.Sleep(10);
		} while (clock.Elapsed.TotalSeconds < seconds);
	}
}
