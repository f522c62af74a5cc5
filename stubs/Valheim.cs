// Plain stand-in for the game Valheim (assembly_valheim): the equipment, item database, item and
// player members the mod reads or patches. The game's own visuals, network and items are not here.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
	public SkinnedMeshRenderer? m_bodyModel;
	public bool m_isPlayer;
	public bool m_isArmorStand;
	public PlayerModel[] m_models = [];
	public int m_modelIndex;
	public int m_currentChestItemHash;
	public int m_currentLegItemHash;
	public int m_currentHelmetItemHash;
	public int m_currentShoulderItemHash;
	private readonly string[] wanted = ["", "", "", ""];
	private readonly List<GameObject>[] attached = [[], [], [], []];
	private int shownModelIndex = -1;

	public class PlayerModel
	{
		public Mesh? m_mesh;
	}

	public int GetModelIndex() => m_modelIndex;
	public void SetChestItem(string name) => wanted[0] = name;
	public void SetLegItem(string name) => wanted[1] = name;
	public void SetHelmetItem(string name) => wanted[2] = name;
	public void SetShoulderItem(string name) => wanted[3] = name;

	private void Update() => UpdateVisuals();

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void UpdateVisuals()
	{
		int index = GetModelIndex();
		if (index != shownModelIndex && index >= 0 && index < m_models.Length && m_bodyModel != null)
		{
			shownModelIndex = index;
			m_bodyModel.sharedMesh = m_models[index].m_mesh;
		}
		SetSlot(0, ref m_currentChestItemHash);
		SetSlot(1, ref m_currentLegItemHash);
		SetSlot(2, ref m_currentHelmetItemHash);
		SetSlot(3, ref m_currentShoulderItemHash);
	}

	private void SetSlot(int slot, ref int currentHash)
	{
		int hash = wanted[slot].Length == 0 ? 0 : wanted[slot].GetStableHashCode();
		if (hash == currentHash) return;
		foreach (GameObject item in attached[slot]) Destroy(item);
		attached[slot].Clear();
		currentHash = hash;
		if (hash != 0) attached[slot].AddRange(AttachArmor(hash));
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private List<GameObject> AttachArmor(int itemHash, int variant = -1)
	{
		GameObject? prefab = ObjectDB.instance?.GetItemPrefab(itemHash);
		if (prefab == null) return [];
		// The game copies the prefab's attach and attach_skin children and binds the skinned ones
		// to the body's bones; here the whole prefab is copied.
		GameObject copy = Instantiate(prefab!);
		copy.transform.SetParent(transform, false);
		return [copy];
	}
}

public class ObjectDB : MonoBehaviour
{
	public static ObjectDB? instance;
	public List<GameObject> m_items = [];

	private void Awake() => instance = this;

	public GameObject? GetItemPrefab(int hash) => m_items.FirstOrDefault(item => item.name.GetStableHashCode() == hash);
}

public class ItemDrop : MonoBehaviour
{
	public ItemData m_itemData = new();

	public class ItemData
	{
		public SharedData m_shared = new();

		public class SharedData
		{
			public ItemType m_itemType;
		}

		public enum ItemType { None, Chest }
	}
}

public class Player : MonoBehaviour
{
	/// <summary>Set by the host's part in place of the game's roof check.</summary>
	public bool m_inShelter;

	public bool InShelter() => m_inShelter;
}

public static class StringExtensionMethods
{
	/// <summary>FNV-1a over the characters: the same name gives the same hash on every run.</summary>
	public static int GetStableHashCode(this string text)
	{
		// The game's GetStableHashCode uses another algorithm, so these hashes differ from the
		// game's.
		uint hash = 2166136261;
		foreach (char c in text) hash = (hash ^ c) * 16777619;
		return (int)hash;
	}
}
