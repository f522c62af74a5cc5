// Small working replacement for the ItemManager item-registration library: it records which
// prefabs are this mod's items. Loading them from the mod's asset bundle is the host's part.
using System.Collections.Generic;
using UnityEngine;

namespace ItemManager;

public class Item
{
	private static readonly HashSet<GameObject> Registered = [];
	public Item(GameObject prefab) => Registered.Add(prefab);

	public static bool OwnsPrefab(GameObject prefab) => Registered.Contains(prefab);
}
