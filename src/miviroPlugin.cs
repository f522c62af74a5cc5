/*
 * Awake stores the log source for the mod's other classes, sets up the cape cloth adapter from the
 * config and then the body hiding, and then applies the assembly's Harmony patches.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace miviro;

[BepInPlugin(ModGUID, ModName, ModVersion)]
public class miviroPlugin : BaseUnityPlugin
{
	internal const string ModName = "miviro";
	internal const string ModVersion = "1.0.0";
	internal const string ModGUID = "miviro.miviro";
	internal static ManualLogSource miviroLogger = null!;

	private void Awake()
	{
		miviroLogger = Logger;
		MiviroCapeClothAdapter.Initialize(Config);
		ArmorBodyHiding.Initialize();
		new Harmony(ModGUID).PatchAll();
	}
}
