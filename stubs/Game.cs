// Stand-in for the game: the classes that the plug-in and content.json use, its prefabs, drop logic and start.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using UnityEngine;
using Random = UnityEngine.Random;

public static class Game
{
    public static readonly List<GameObject> Prefabs = new List<GameObject>(), Spawned = new List<GameObject>();

    // The prefabs are assets, made at the first start; each start makes a new ObjectDB.
    public static void Start()
    {
        if (Prefabs.Count == 0) MakePrefabs();
        PrefabManager.VanillaPrefabsAvailable();
        ObjectDB.instance = new GameObject("_GameMain").AddComponent<ObjectDB>();
        ObjectDB.instance.m_items.AddRange(Prefabs.Where(p => p.GetComponent<ItemDrop>()));
        ItemManager.Instance.RegisterInto(ObjectDB.instance);
    }
    private static void MakePrefabs()
    {
        Shader shader = new Shader { properties = new[] { "_Color", "_MainTex", "_BumpMap", "_EmissionColor", "_Glossiness", "_Metallic" } };
        Material metal = new Material(shader) { name = "metal" }, ore = new Material(shader) { name = "silver_ore" };
        ore.SetColor("_EmissionColor", new Color(.4f, .4f, .5f, 1));
        T Add<T>(string name) where T : Component
        {
            GameObject g = new GameObject(name); Prefabs.Add(g);
            Renderer r = new GameObject("attach").AddComponent<Renderer>(); r.transform.SetParent(g.transform); r.sharedMaterials = new[] { name == "SilverOre" ? ore : metal };
            return g.AddComponent<T>();
        }
        foreach (string n in new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs", "BeltStrength", "SwordSilver", "ShieldSilver", "Silver" }) Add<ItemDrop>(n);
        GameObject silverOre = Add<ItemDrop>("SilverOre").gameObject, obsidian = Add<ItemDrop>("Obsidian").gameObject, stone = Add<ItemDrop>("Stone").gameObject;
        Add<CraftingStation>("forge"); Add<Smelter>("blastfurnace");
        Add<Destructible>("MineRock_Obsidian").gameObject.AddComponent<DropOnDestroyed>().gameObject.AddComponent<HoverText>().m_text = "$obsidian";
        Pickable pickable = Add<Pickable>("Pickable_Obsidian");
        (pickable.m_itemPrefab, pickable.m_amount, pickable.m_respawnTimeMinutes) = (obsidian, 3, 240);
        Add<CharacterDrop>("StoneGolem").m_drops.Add(new CharacterDrop.Drop { m_prefab = stone, m_amountMin = 2, m_amountMax = 4 });
        foreach (GameObject drop in new[] { silverOre, stone })
            Add<MineRock5>(drop == stone ? "rock4_coast" : "rock3_silver").m_dropItems = new DropTable { m_dropMax = 2, m_drops = new[] { drop, stone }.Distinct().Select(i => new DropTable.DropData { m_item = i, m_stackMin = 1, m_stackMax = 2, m_weight = 1 }).ToList() };
    }
}
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);
}
public class StatusEffect : ScriptableObject { public string m_name, m_tooltip; public Sprite m_icon; public float m_ttl; }
public class SE_Stats : StatusEffect { public HitData.DamageTypes m_percentigeDamageModifiers; public List<HitData.DamageModPair> m_mods; public float m_healthRegenMultiplier = 1; }
public class EffectList { }
public class HitData
{
    public DamageTypes m_damage;
    /// <summary>
    /// Only the names match the game: there the damage types are bit flags, so a numeric value from
    /// this enum means something else.
    /// </summary>
    public enum DamageType { Slash, Fire, Frost }
    public enum DamageModifier { Normal, Resistant }
    public struct DamageTypes { public float m_damage, m_slash, m_pickaxe, m_fire; }
    public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }
}
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public enum ItemType { Material, OneHandedWeapon, Shield, Helmet, Chest, Legs, Utility }
        public class SharedData
        {
            public string m_name, m_setName; public ItemType m_itemType; public int m_maxQuality = 1, m_setSize; public float m_armor, m_armorPerLevel, m_blockPower; public Sprite[] m_icons;
            public HitData.DamageTypes m_damages; public List<HitData.DamageModPair> m_damageModifiers; public Attack m_attack = new Attack(), m_secondaryAttack = new Attack(); public StatusEffect m_equipStatusEffect, m_setStatusEffect;
        }
    }
}
public class Attack
{
    public enum AttackType { Horizontal, Vertical }
    public AttackType m_attackType; public string m_attackAnimation; public float m_damageMultiplier = 1;
}
public class Recipe : ScriptableObject { public ItemDrop m_item; public CraftingStation m_craftingStation; public int m_minStationLevel, m_amount; public Piece.Requirement[] m_resources; }
public class Piece : MonoBehaviour { public class Requirement { public ItemDrop m_resItem; public int m_amount, m_amountPerLevel; public bool m_recover; } }
public class CraftingStation : MonoBehaviour { }
public class Destructible : MonoBehaviour { public int m_minToolTier; public float m_health = 10; }
public class DropOnDestroyed : MonoBehaviour { public DropTable m_dropWhenDestroyed; }
public class HoverText : MonoBehaviour { public string m_text; }
public class Pickable : MonoBehaviour { public GameObject m_itemPrefab; public int m_amount; public float m_respawnTimeMinutes; public string m_overrideName; }
public class Smelter : MonoBehaviour { public List<ItemConversion> m_conversion = new List<ItemConversion>(); public class ItemConversion { public ItemDrop m_from, m_to; } }
public class DropTable
{
    public List<DropData> m_drops; public int m_dropMin = 1, m_dropMax = 1; public float m_dropChance = 1;
    public struct DropData { public GameObject m_item; public int m_stackMin, m_stackMax; public float m_weight; }

    // m_dropMin to m_dropMax weighted picks, each a stack.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList() => Enumerable.Range(0, Random.value < m_dropChance ? Range(m_dropMin, m_dropMax) : 0)
        .Select(_ => { float pick = Random.value * m_drops.Sum(d => d.m_weight); return m_drops.FirstOrDefault(d => (pick -= d.m_weight) < 0, m_drops.Last()); })
        .SelectMany(d => Enumerable.Repeat(d.m_item, Range(d.m_stackMin, d.m_stackMax))).ToList();
    internal static int Range(int min, int max) => Math.Min(max, min + (int)(Random.value * (max - min + 1)));
}
public class CharacterDrop : MonoBehaviour
{
    public List<Drop> m_drops = new List<Drop>();
    public class Drop { public GameObject m_prefab; public int m_amountMin, m_amountMax; public float m_chance = 1; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList() => m_drops.Where(d => Random.value < d.m_chance)
        .Select(d => new KeyValuePair<GameObject, int>(d.m_prefab, DropTable.Range(d.m_amountMin, d.m_amountMax))).ToList();
}
public class MineRock5 : MonoBehaviour
{
    public DropTable m_dropItems; public float[] m_areaHealth = { 50, 50, 50, 50, 50, 50, 50, 50 };

    // An area that the hit breaks spawns a drop list.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DamageArea(int hitAreaIndex, HitData hit)
    {
        if (m_areaHealth[hitAreaIndex] <= 0) return false;
        // Drops only join Game.Spawned here; the game instead places them in the world as objects.
        if ((m_areaHealth[hitAreaIndex] -= hit.m_damage.m_pickaxe) <= 0) Game.Spawned.AddRange(m_dropItems.GetDropList());
        return true;
    }
}
public class Heightmap : MonoBehaviour
{
    public enum Biome { Meadows = 1, Mountain = 4, DeepNorth = 64 }
    // Mountains from an altitude of 100.
    public static Biome FindBiome(Vector3 p) => p.y >= 100 ? Biome.Mountain : Biome.Meadows;
}
