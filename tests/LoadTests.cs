// The world is static, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Vindsail.Tests;

using System.IO;
using System.Linq;
using UnityEngine;
using Vindsail.Example;
using Xunit;

public class LoadTests
{
    [Fact]
    public void LoadingBindsTheConfigPatchesPlayersAndRegistersTheItem()
    {
        Host host = new Host();
        // Loading writes the config file, with CatchRate at the 40 that FlightTests restores.
        Assert.Contains("CatchRate = 40", File.ReadAllText("BepInEx/config/vindsail.cfg"));
        Assert.NotNull(host.Player.GetComponent<VindsailFlight>());

        ItemDrop sail = ObjectDB.instance.GetItemPrefab("Vindsail").GetComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = sail.m_itemData.m_shared;
        Assert.Equal(ItemDrop.ItemData.ItemType.Shoulder, shared.m_itemType);
        Assert.Equal(4, shared.m_maxQuality);
        // Assert.Same needs Linen to hand back the same texture instance that the icon holds.
        Assert.Same(VindsailCloth.Linen(Color.white).mainTexture, shared.m_icons[0].texture);
        Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item == sail);
        // The resources must come in this order, since sequence equality compares position by
        // position.
        Assert.Equal(new[] { "LinenThread", "FineWood" }, recipe.m_resources.Select(r => r.m_resItem.gameObject.name));
        Assert.All(recipe.m_resources, r => Assert.True(r.m_amountPerLevel > 0));
    }
}
