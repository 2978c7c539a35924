/*
 * Uses xUnit to check the world that World.Start builds: the status effects, cloned items,
 * recipes, materials, deposit, pickable and furnace that the plug-in adds, and the random drops of
 * golems and rocks. The static constructor runs World.Start once, so every test sees the state
 * after two game starts. All tests share ObjectDB.instance, the PrefabManager cache and
 * Game.Spawned. Parallel runs are turned off because that state and UnityEngine.Random are static,
 * and the sampling tests seed Random with 1 so their counts repeat from run to run.
 */
using System;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using static World;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RingsTests
{
    static RingsTests() => World.Start();

    [Fact]
    public void StartCollectsRingsAndPatches() => Assert.Equal((20, 3), (RingsPlugin.RingIds.Count, Harmony.GetAllPatchedMethods().Count()));
    [Fact]
    public void EffectsAreInObjectDB()
    {
        var fx = ObjectDB.instance.m_StatusEffects.Cast<SE_Stats>().ToDictionary(e => e.name);
        SE_Stats fire = fx["SE_RingFire"], life = fx["SE_RingLife"];
        Assert.Equal(("Ring of Fire", 0f, 8f, 0.1f, HitData.DamageType.Fire, 600f, 1.5f), (fire.m_name, fire.m_ttl, fire.m_icon.rect.width, fire.m_percentigeDamageModifiers.m_fire, fire.m_mods[0].m_type, life.m_ttl, life.m_healthRegenMultiplier));
    }
    [Fact]
    public void ItemsAreClonesWithTheirOwnData()
    {
        var (helmet, sword) = (Shared("MithrilHelmet"), Shared("MithrilSword"));
        // 40 is the 10 ItemDrop prefabs that Game.Start adds first plus 30 that the plug-in
        // registers. The null equip effect on BeltStrength shows that filling in a clone left its
        // base prefab's SharedData alone, since Instantiate copies the plain objects it reaches.
        Assert.Equal((40, "SE_RingFire", 4f, 0.5f, null), (ObjectDB.instance.m_items.Count, Shared("RingFire1").m_equipStatusEffect.name, Shared("Mithril").m_icons[0].rect.width, Prefab("MithrilNugget").transform.Find("attach").localScale.x, Shared("BeltStrength").m_equipStatusEffect));
        Assert.Equal((24f, HitData.DamageType.Frost, HitData.DamageType.Fire, 3, 70f, 10f, Attack.AttackType.Vertical), (helmet.m_armor, helmet.m_damageModifiers[0].m_type, Shared("MithrilChest").m_damageModifiers[0].m_type,
            Shared("MithrilLegs").m_setSize, sword.m_damages.m_slash, sword.m_damages.m_damage, sword.m_secondaryAttack.m_attackType));
    }
    [Fact]
    public void RecipesResolveToPrefabs()
    {
        // Single fails unless exactly one recipe makes MithrilNugget; items are compared by
        // reference, so the recipe must point at the prefab that PrefabManager holds.
        Recipe r = ObjectDB.instance.m_recipes.Single(r => r.m_item == Get<ItemDrop>("MithrilNugget"));
        Assert.Equal((28, Get<CraftingStation>("forge"), 2, 5, Get<ItemDrop>("Silver"), false), (ObjectDB.instance.m_recipes.Count, r.m_craftingStation, r.m_minStationLevel, r.m_amount, r.m_resources[1].m_resItem, r.m_resources[1].m_recover));
    }
    [Fact]
    public void MaterialsAreOwnCopiesWithMithrilTint()
    {
        Material m = Mat("MithrilHelmet");
        // The false shows that MithrilHelmet and MithrilChest hold different Material objects.
        // Instantiate leaves Materials shared, so a tint on the shared one would reach every item
        // using it, and BeltStrength must still read metal.
        Assert.Equal((0.3f, 0.86f, 0.85f, "Textures.mithril.png", 1, false, "metal"), (m.GetColor("_EmissionColor").b, m.GetColor("_Color").r, m.GetFloat("_Glossiness"),
            m.GetTexture("_MainTex").name, m.GetTexture("_BumpMap").width, m == Mat("MithrilChest"), Mat("BeltStrength").name));
    }
    [Fact]
    public void BadEntriesThrowAndUnknownSetEffectOrNullValueLeaveTheClone()
    {
        // Registers one item, T1, through a plug-in whose file holds only it.
        ItemDrop.ItemData.SharedData Register(string item)
        {
            RingsPlugin plugin = new RingsPlugin();
            // Sets the private data field to a JSON holding only T1, then calls the private
            // RegisterItems on this new instance. PrefabManager keeps the last prefab made under a
            // name, so Shared("T1") reads the newest T1 on each call.
            AccessTools.Field(typeof(RingsPlugin), "data").SetValue(plugin, JObject.Parse($"{{Effects:[],Items:[{{name:'T1',{item}}}],Recipes:[],Materials:[]}}"));
            AccessTools.MethodDelegate<Action>(AccessTools.Method(typeof(RingsPlugin), "RegisterItems"), plugin)();
            return Shared("T1");
        }
        Assert.Throws<ArgumentException>(() => Register("clonePrefabName:'BeltStrength',m_itemType:'Bogus'"));
        Assert.StartsWith("Missing native equip effect", Assert.Throws<InvalidOperationException>(() => Register("clonePrefabName:'BeltStrength',SE_Equip:{EffectName:'Nope'}")).Message);
        Assert.Equal("Unknown material Nope", Assert.Throws<Exception>(() => Register("clonePrefabName:'BeltStrength',material:'Nope'")).Message);
        // armor:null keeps the 24 armor that the MithrilHelmet clone brought along, and the
        // unknown set effect leaves its SE_MithrilSet in place.
        var s = Register("clonePrefabName:'MithrilHelmet',armor:null,SE_SET_Equip:{EffectName:'Nope'}");
        Assert.Equal((24f, "SE_MithrilSet"), (s.m_armor, s.m_setStatusEffect.name));
    }
    [Fact]
    public void DepositIsARetunedObsidianClone()
    {
        Destructible d = Get<Destructible>("MineRock_Mithril");
        // The Obsidian rock's tier of 0 and the metal and silver_ore names show that the clone was
        // retuned without touching the prefabs it came from.
        Assert.Equal((2, 80f, "Mithril Deposit", Heightmap.Biome.DeepNorth, Mat("SilverOre").GetColor("_EmissionColor"), 0, "metal", "silver_ore"), (d.m_minToolTier, d.m_health, Get<HoverText>(d.name).m_text,
            Jotunn.Managers.ZoneManager.Instance.GetCustomVegetation(d.name).Config.Biome, Mat(d.name).GetColor("_EmissionColor"), Get<Destructible>("MineRock_Obsidian").m_minToolTier, Mat("MineRock_Obsidian").name, Mat("SilverOre").name));
        // The table is random, so only a range is checked.
        Assert.InRange(Ore(Get<DropOnDestroyed>(d.name).m_dropWhenDestroyed.GetDropList()), 3, 6);
    }
    [Fact]
    public void PickableGivesOneMithrilOre()
    {
        Pickable p = Get<Pickable>("Pickable_MithrilOre");
        // Pickable_Obsidian still gives 3, so only the clone's amount changed.
        Assert.Equal((1, Prefab("MithrilOre"), 0f, "Mithril Ore", "MithrilOre_Mat", 3, "metal"), (p.m_amount, p.m_itemPrefab, p.m_respawnTimeMinutes, p.m_overrideName, Mat(p.name).name, Get<Pickable>("Pickable_Obsidian").m_amount, Mat("Pickable_Obsidian").name));
    }
    [Fact]
    public void BlastFurnaceSmeltsMithrilOreOnceAfterTwoStarts()
    {
        // Assert.Single fails if each of the two starts added the conversion to the one shared
        // blastfurnace prefab.
        Smelter.ItemConversion c = Assert.Single(Get<Smelter>("blastfurnace").m_conversion);
        Assert.Equal((Get<ItemDrop>("MithrilOre"), Get<ItemDrop>("Mithril")), (c.m_from, c.m_to));
    }
    [Fact]
    public void StoneGolemsInTheMountainsSometimesDropMithril()
    {
        // Seed 1 fixes the Random sequence, so the counts are the same on every run; FindBiome
        // gives Meadows at altitude 10 and Mountain at 200.
        UnityEngine.Random.InitState(1);
        Assert.Equal((true, 0, 0), (GolemLists("StoneGolem", 200) is > 30 and < 70, GolemLists("StoneGolem", 10), GolemLists("Troll", 200)));
    }
    [Fact]
    public void SilverRocksSometimesDropMithrilWhileDamaged()
    {
        UnityEngine.Random.InitState(1);
        // Each BreakRocks call breaks 4000 areas and clears Game.Spawned first, so the two counts
        // stay separate.
        Assert.Equal((true, 0), (BreakRocks("rock3_silver") is > 8 and < 35, BreakRocks("rock4_coast")));
        MineRock5 rock = Get<MineRock5>("rock3_silver");
        // Index 8 is past the 8 areas, so the array access throws before any health changes; this
        // runs on the prefab itself, not on a copy.
        Assert.Throws<IndexOutOfRangeException>(() => rock.DamageArea(8, new HitData()));
        // Lists drawn straight from the table, not through DamageArea, must hold no MithrilOre.
        Assert.Equal(0, Ore(Enumerable.Range(0, 4000).SelectMany(_ => rock.m_dropItems.GetDropList())));
    }
}
