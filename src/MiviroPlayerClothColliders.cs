/*
 * Gets or adds a MiviroBodyColliderRig on the player's VisEquipment, initializes and refreshes it,
 * and returns a copy of its collider list.
 */
using System.Collections.Generic;
using MagicaCloth2;
using UnityEngine;

namespace miviro {
	internal static class MiviroPlayerClothColliders {
		internal static List<ColliderComponent> GetCapeColliders(VisEquipment equipment) {
			MiviroBodyColliderRig rig = equipment.GetComponent<MiviroBodyColliderRig>();
			if (rig == null) rig = equipment.gameObject.AddComponent<MiviroBodyColliderRig>();
			rig.EnsureInitialized(equipment);
			rig.Refresh();
			return new List<ColliderComponent>(rig.Colliders);
		}
	}
}
