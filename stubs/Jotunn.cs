// Stand-in for Jotunn, the modding library: configs, entities, and the managers that hand them to the game.
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn { public class Main { public const string ModGuid = "com.jotunn.jotunn"; } }
namespace Jotunn.Configs
{
    public class RecipeConfig { public string Name, Item, CraftingStation; public int MinStationLevel, Amount; public RequirementConfig[] Requirements; }
    public record RequirementConfig(string Item, int Amount, int AmountPerLevel, bool Recover);
    public class VegetationConfig { public Heightmap.Biome Biome; public float Min, Max, MinAltitude, MaxTilt, ScaleMin, ScaleMax, GroundOffset; public int GroupSizeMin, GroupSizeMax; }
}
namespace Jotunn.Entities
{
    public class CustomItem(string name, string basePrefabName) { public GameObject ItemPrefab = Managers.PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName); }
    /// <summary>
    /// FixReference is stored but never read here; in Jotunn it makes the library swap mock
    /// references for the game's real objects.
    /// </summary>
    public record CustomStatusEffect(StatusEffect StatusEffect, bool FixReference);
    public record CustomRecipe(RecipeConfig Recipe);
    public record CustomVegetation(GameObject Prefab, bool FixReference, VegetationConfig Config);
}
namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        public GameObject CreateClonedPrefab(string name, string baseName) { GameObject c = UnityEngine.Object.Instantiate(GetPrefab(baseName)); c.name = name; return prefabs[name] = c; }
        public GameObject GetPrefab(string name) => prefabs.TryGetValue(name, out GameObject p) ? p : Game.Prefabs.Find(g => g.name == name);
    }
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();
        public static event Action OnItemsRegistered;
        private readonly Dictionary<string, object> added = new Dictionary<string, object>();
        public bool AddStatusEffect(CustomStatusEffect e) => added.TryAdd(e.StatusEffect.name, e);
        public bool AddItem(CustomItem i) => added.TryAdd(i.ItemPrefab.name, i);
        public bool AddRecipe(CustomRecipe r) => added.TryAdd(r.Recipe.Name, r);

        // Fills a new ObjectDB, then tells the mods.
        internal void RegisterInto(ObjectDB db)
        {
            T Get<T>(string name) => PrefabManager.Instance.GetPrefab(name).GetComponent<T>();
            db.m_StatusEffects.AddRange(added.Values.OfType<CustomStatusEffect>().Select(e => e.StatusEffect));
            db.m_items.AddRange(added.Values.OfType<CustomItem>().Select(i => i.ItemPrefab));
            db.m_recipes.AddRange(added.Values.OfType<CustomRecipe>().Select(r => r.Recipe).Select(c => new Recipe { name = c.Name, m_item = Get<ItemDrop>(c.Item), m_craftingStation = Get<CraftingStation>(c.CraftingStation),
                m_minStationLevel = c.MinStationLevel, m_amount = c.Amount, m_resources = c.Requirements.Select(q => new Piece.Requirement { m_resItem = Get<ItemDrop>(q.Item), m_amount = q.Amount, m_amountPerLevel = q.AmountPerLevel, m_recover = q.Recover }).ToArray() }));
            OnItemsRegistered?.Invoke();
        }
    }
    public class ZoneManager
    {
        public static ZoneManager Instance { get; } = new ZoneManager();
        private readonly Dictionary<string, CustomVegetation> vegetation = new Dictionary<string, CustomVegetation>();
        public bool AddCustomVegetation(CustomVegetation v) => vegetation.TryAdd(v.Prefab.name, v);
        public CustomVegetation GetCustomVegetation(string name) => vegetation[name];
    }
}
