namespace Vindsail;

using UnityEngine;

/// <summary>The Vindsail item: finding it on a player, and registering it and its recipe with the game.</summary>
internal static class VindsailItem
{
    private const string Name = "Vindsail";

    /// <summary>The equipped Vindsail, or null.</summary>
    internal static ItemDrop.ItemData Equipped(Player player)
    {
        return player.GetInventory().GetAllItems().Find(item => item.m_shared.m_name == Name && item.m_equipped);
    }

    /// <summary>A Vindsail in the inventory, equipped or not, or null.</summary>
    internal static ItemDrop.ItemData Carried(Player player)
    {
        return player.GetInventory().GetAllItems().Find(item => item.m_shared.m_name == Name);
    }

    /// <summary>
    /// Adds the item, a shoulder piece of up to quality 4 whose icon is the cloth's weave, and its recipe of linen
    /// thread and fine wood, made without a station.
    /// </summary>
    internal static void Register(ObjectDB db)
    {
        GameObject prefab = new GameObject(Name);
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = Name;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Shoulder;
        shared.m_maxQuality = 4;
        // Linen is null without a shader; the item then has no icon.
        Material cloth = VindsailCloth.Linen(Color.white);
        if (cloth != null)
        {
            Texture2D weave = (Texture2D)cloth.mainTexture;
            shared.m_icons = new[] { Sprite.Create(weave, new Rect(0f, 0f, weave.width, weave.height), new Vector2(0.5f, 0.5f)) };
        }
        db.m_items.Add(prefab);

        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + Name;
        recipe.m_item = drop;
        // Each upgrade to the next quality takes half as much again.
        recipe.m_resources = new[]
        {
            new Piece.Requirement { m_resItem = db.GetItemPrefab("LinenThread").GetComponent<ItemDrop>(), m_amount = 8, m_amountPerLevel = 4 },
            new Piece.Requirement { m_resItem = db.GetItemPrefab("FineWood").GetComponent<ItemDrop>(), m_amount = 4, m_amountPerLevel = 2 }
        };
        db.m_recipes.Add(recipe);
    }
}
