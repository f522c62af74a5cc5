using ItemManager;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace miviro.tests;

/// <summary>Loads the plugin once per run, as BepInEx does, with the example's item database.</summary>
public sealed class PluginFixture
{
	public PluginFixture()
	{
		Host.LoadPlugin();
		Host.MakeObjectDB();
		new Item(Host.MakeChest(Host.ChestName));
		new Item(Host.MakeCape(Host.CapeName));
	}
}

[CollectionDefinition("plugin")]
public sealed class PluginCollection : ICollectionFixture<PluginFixture>;
