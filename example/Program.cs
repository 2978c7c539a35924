// Runs the hosts' part (World.Start), then uses and prints what the plug-in made.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using static World;

// World.Start adds the plug-in before the first of two game starts, so everything printed below is
// the state after a second world load.
World.Start();
// GetAllPatchedMethods lists each patched method once, however many patches it carries.
Console.WriteLine($"{RingsPlugin.RingIds.Count} rings; patched: {string.Join(", ", Harmony.GetAllPatchedMethods().Select(m => m.Name))}");
// Cast throws InvalidCastException if any status effect in the new ObjectDB is not an SE_Stats.
foreach (SE_Stats e in ObjectDB.instance.m_StatusEffects.Cast<SE_Stats>())
    Console.WriteLine($"{e.name} '{e.m_name}' ttl {e.m_ttl} icon {e.m_icon?.rect.width}");
// Except drops the game's own item prefabs, which Game.Start put in first, so only items added
// through ItemManager are listed, each paired with its shared data.
foreach (var (i, s) in ObjectDB.instance.m_items.Except(Game.Prefabs).Select(i => (i.name, Shared(i.name))))
    Console.WriteLine($"{i}{(RingsPlugin.RingIds.Contains(i) ? " (ring)" : "")}: {s.m_itemType} equip {s.m_equipStatusEffect?.name} set {s.m_setStatusEffect?.name} {Mat(i).name}");
foreach (Recipe r in ObjectDB.instance.m_recipes)
    Console.WriteLine($"{r.name}: {r.m_amount} at {r.m_craftingStation.name} {r.m_minStationLevel} from {string.Join(", ", r.m_resources.Select(q => $"{q.m_amount} {q.m_resItem.name}"))}");
Material m = Mat("MithrilHelmet");
Console.WriteLine($"{m.name}: gloss {m.GetFloat("_Glossiness")} {m.GetTexture("_MainTex").name}; BeltStrength keeps {Mat("BeltStrength").name}");
Destructible rock = Get<Destructible>("MineRock_Mithril");
// GetCustomVegetation throws if the rock was never added to ZoneManager, and Random is not seeded
// here, so the ore count changes from run to run.
Console.WriteLine($"{rock.name}: tier {rock.m_minToolTier} health {rock.m_health} '{Get<HoverText>(rock.name).m_text}' {Mat(rock.name).name} " +
    $"in {Jotunn.Managers.ZoneManager.Instance.GetCustomVegetation(rock.name).Config.Biome}, drops {Ore(Get<DropOnDestroyed>(rock.name).m_dropWhenDestroyed.GetDropList())} ore");
Pickable p = Get<Pickable>("Pickable_MithrilOre");
Console.WriteLine($"{p.name}: {p.m_amount} {p.m_itemPrefab.name} respawn {p.m_respawnTimeMinutes} '{p.m_overrideName}' {Mat(p.name).name}");
// Game.Start ran twice, so this shows whether conversions added on each start pile up on the one
// blastfurnace prefab that both starts share.
Console.WriteLine("blastfurnace after two starts: " + string.Join(", ", Get<Smelter>("blastfurnace").m_conversion.Select(c => c.m_from.name + " -> " + c.m_to.name)));
// By Heightmap.FindBiome, altitude 200 is Mountain and 10 is Meadows; Troll is a StoneGolem copy
// under another name, so only the name differs from the first call.
Console.WriteLine($"Golem drop lists of 1000 with MithrilOre: mountains {GolemLists("StoneGolem", 200)}, meadows {GolemLists("StoneGolem", 10)}; troll {GolemLists("Troll", 200)}");
// Areas broken through DamageArea are set against 4000 lists taken straight from the silver rock's
// table, which never pass through DamageArea.
Console.WriteLine($"MithrilOre from 4000 areas: silver rock {BreakRocks("rock3_silver")}, coast rock {BreakRocks("rock4_coast")}; 4000 silver lists {Ore(Enumerable.Range(0, 4000).SelectMany(_ => Get<MineRock5>("rock3_silver").m_dropItems.GetDropList()))}");

/// <summary>
/// Helpers shared by the example and the tests: lookups by name go through PrefabManager, so a
/// registered clone is found before a game prefab of the same name, and the samplers count
/// MithrilOre in random drops.
/// </summary>
public static class World
{
    // BepInEx creates the plug-in once; the game starts twice, as a second world load does.
    public static void Start() { new GameObject("BepInEx_Manager").AddComponent<RingsPlugin>(); Game.Start(); Game.Start(); }
    public static GameObject Prefab(string name) => Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
    /// <summary>
    /// When no prefab has the name, Prefab returns null, so this and the helpers below throw
    /// NullReferenceException.
    /// </summary>
    public static T Get<T>(string name) => Prefab(name).GetComponent<T>();
    public static ItemDrop.ItemData.SharedData Shared(string name) => Get<ItemDrop>(name).m_itemData.m_shared;
    /// <summary>
    /// Takes the first Renderer of the prefab or its children and that renderer's first material;
    /// sharedMaterials returns a new array but the same Material objects, so two results compare as
    /// materials.
    /// </summary>
    public static Material Mat(string name) => Prefab(name).GetComponentsInChildren<Renderer>()[0].sharedMaterials[0];
    /// <summary>
    /// Drop lists hold the prefab GameObjects themselves, not "(Clone)" copies, so an exact name
    /// match finds them.
    /// </summary>
    public static int Ore(IEnumerable<GameObject> drops) => drops.Count(g => g.name == "MithrilOre");
    public static int GolemLists(string name, float altitude)
    {
        // The copy is always of StoneGolem, renamed and placed at the given altitude, so its drops
        // can differ only by name and height.
        GameObject c = UnityEngine.Object.Instantiate(Prefab("StoneGolem")); c.name = name; c.transform.position = new Vector3(0, altitude, 0);
        // Counts lists holding at least one MithrilOre, not the ore itself, so the result lies
        // between 0 and 1000.
        return Enumerable.Range(0, 1000).Count(_ => Ore(c.GetComponent<CharacterDrop>().GenerateDropList().Select(d => d.Key)) > 0);
    }
    // Breaks every area of 500 rocks and counts the MithrilOre spawned.
    public static int BreakRocks(string name)
    {
        // Clearing first keeps one call's ore out of the next call's count.
        Game.Spawned.Clear();
        // Each of the 8 areas starts at 50 health, so one 60-point pickaxe hit breaks it: 500
        // rocks give 4000 broken areas and 4000 drop lists.
        foreach (MineRock5 r in Enumerable.Range(0, 500).Select(_ => UnityEngine.Object.Instantiate(Prefab(name)).GetComponent<MineRock5>()))
            for (int a = 0; a < r.m_areaHealth.Length; ++a) r.DamageArea(a, new HitData { m_damage = new HitData.DamageTypes { m_pickaxe = 60 } });
        return Ore(Game.Spawned);
    }
}
