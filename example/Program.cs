// Runs the hosts' part (World.Start), then uses and prints what the plug-in made.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using static World;

World.Start();
Console.WriteLine($"{RingsPlugin.RingIds.Count} rings; patched: {string.Join(", ", Harmony.GetAllPatchedMethods().Select(m => m.Name))}");
foreach (SE_Stats e in ObjectDB.instance.m_StatusEffects.Cast<SE_Stats>())
    Console.WriteLine($"{e.name} '{e.m_name}' ttl {e.m_ttl} icon {e.m_icon?.rect.width}");
foreach (var (i, s) in ObjectDB.instance.m_items.Skip(10).Select(i => (i.name, Shared(i.name))))
    Console.WriteLine($"{i}{(RingsPlugin.RingIds.Contains(i) ? " (ring)" : "")}: {s.m_itemType} equip {s.m_equipStatusEffect?.name} set {s.m_setStatusEffect?.name} {Mat(i).name}");
foreach (Recipe r in ObjectDB.instance.m_recipes)
    Console.WriteLine($"{r.name}: {r.m_amount} at {r.m_craftingStation.name} {r.m_minStationLevel} from {string.Join(", ", r.m_resources.Select(q => $"{q.m_amount} {q.m_resItem.name}"))}");
Material m = Mat("MithrilHelmet");
Console.WriteLine($"{m.name}: gloss {m.GetFloat("_Glossiness")} {m.GetTexture("_MainTex").name}; BeltStrength keeps {Mat("BeltStrength").name}");
Destructible rock = Get<Destructible>("MineRock_Mithril");
Console.WriteLine($"{rock.name}: tier {rock.m_minToolTier} health {rock.m_health} '{Get<HoverText>(rock.name).m_text}' {Mat(rock.name).name} " +
    $"in {Jotunn.Managers.ZoneManager.Instance.GetCustomVegetation(rock.name).Config.Biome}, drops {Ore(Get<DropOnDestroyed>(rock.name).m_dropWhenDestroyed.GetDropList())} ore");
Pickable p = Get<Pickable>("Pickable_MithrilOre");
Console.WriteLine($"{p.name}: {p.m_amount} {p.m_itemPrefab.name} respawn {p.m_respawnTimeMinutes} '{p.m_overrideName}' {Mat(p.name).name}");
Console.WriteLine("blastfurnace after two starts: " + string.Join(", ", Get<Smelter>("blastfurnace").m_conversion.Select(c => c.m_from.name + " -> " + c.m_to.name)));

public static class World
{
    // BepInEx creates the plug-in once; the game starts twice, as a second world load does.
    public static void Start() { new GameObject("BepInEx_Manager").AddComponent<RingsPlugin>(); Game.Start(); Game.Start(); }
    public static GameObject Prefab(string name) => Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
    public static T Get<T>(string name) => Prefab(name).GetComponent<T>();
    public static ItemDrop.ItemData.SharedData Shared(string name) => Get<ItemDrop>(name).m_itemData.m_shared;
    public static Material Mat(string name) => Prefab(name).GetComponentsInChildren<Renderer>()[0].sharedMaterials[0];
    public static int Ore(IEnumerable<GameObject> drops) => drops.Count(g => g.name == "MithrilOre");
}
