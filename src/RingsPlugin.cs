/*
 * Loads an embedded JSON description at startup and turns it into Valheim content through Jotunn:
 * status effects, items, recipes, cloned materials, a mithril deposit and pickable, and a blast
 * furnace conversion. Awake parses the JSON once into data, and every later callback reads from
 * that object. RegisterItems is subscribed before RegisterWorld on the same event, so prefabs
 * created from the JSON exist when RegisterWorld looks prefabs up by name. Three Harmony patches
 * add mithril ore as a rare golem drop and as a rare extra drop from silver rocks.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

[BepInPlugin("MelverixTheMad.MadRingsOfPower", "Melverix's Mad Rings of Power", "2.0.0")]
[BepInDependency(Jotunn.Main.ModGuid)]
public class RingsPlugin : BaseUnityPlugin
{
    /// <summary>
    /// Set in Awake to the running plugin instance.
    /// </summary>
    internal static RingsPlugin Self;
    /// <summary>
    /// Names of items whose JSON has m_itemType "Utility" and m_maxQuality 1, collected in Awake
    /// before any registration runs.
    /// </summary>
    internal static readonly HashSet<string> RingIds = new HashSet<string>();
    /// <summary>
    /// The parsed content.json. It is filled in Awake, before the vanilla-prefabs event can fire.
    /// </summary>
    private JObject data;
    /// <summary>
    /// Effects built from the JSON, keyed by name, so items can link to them by EffectName; Add
    /// throws on a duplicate name.
    /// </summary>
    private readonly Dictionary<string, StatusEffect> effects = new Dictionary<string, StatusEffect>();
    /// <summary>
    /// Decoded textures keyed by resource path, so icons and materials that use the same image
    /// decode it once.
    /// </summary>
    private readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    /// <summary>
    /// Guards that make each registration callback do its work only once, even if its event fires
    /// again.
    /// </summary>
    private bool registered;
    private bool worldRegistered;
    /// <summary>
    /// Maps JSON keys to game field names where they differ. Keys not listed here go through
    /// Populate's exact and "m_" fallbacks instead.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
    {
        {"m_percentDamageModifiers","m_percentigeDamageModifiers"},{"TimeToLive","m_ttl"},{"Damage","m_damages"},
        {"Damage_Per_Level","m_damagesPerLevel"},{"m_armorAdd","m_addArmor"},{"armor","m_armor"},{"armorPerLevel","m_armorPerLevel"},
        {"AttackType","m_attackType"},{"Attack_Animation","m_attackAnimation"},{"Chain_Attacks","m_attackChainLevels"},
        {"Hit_Terrain","m_hitTerrain"},{"SpeedFactor","m_speedFactor"},{"DmgMultiplier","m_damageMultiplier"},
        {"ForceMultiplier","m_forceMultiplier"},{"StaggerMultiplier","m_staggerMultiplier"},{"AttackRange","m_attackRange"},
        {"AttackHeight","m_attackHeight"},{"Attack_Angle","m_attackAngle"},{"Attack_Ray_Width","m_attackRayWidth"},
        {"Multi_Hit","m_multiHit"},{"Lower_Dmg_Per_Hit","m_lowerDamagePerHit"},{"Last_Chain_Dmg_Multiplier","m_lastChainDamageMultiplier"},
        {"Bow_Draw","m_bowDraw"},{"Bow_Duration_Min","m_drawDurationMin"},{"Bow_Stamina_Drain","m_drawStaminaDrain"},
        {"m_eitrCost","m_attackEitr"},{"blockable","m_blockable"},{"m_canBeReparied","m_canBeReparied"}
    };
    /// <summary>
    /// Drop table of the silver-bearing MineRock5 currently inside DamageArea, or null. It is
    /// ThreadStatic, so each thread sees its own value.
    /// </summary>
    [ThreadStatic] private static DropTable silverTable;

    private void Awake()
    {
        Self = this;
        // Loading fails with an exception if the content.json resource is absent.
        using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("content.json")))
            data = JObject.Parse(reader.ReadToEnd());
        // The null-conditional means an item without m_maxQuality compares null to 1 and is not
        // counted as a ring.
        foreach (JObject item in data["Items"].OfType<JObject>())
            if ((string)item["m_itemType"] == "Utility" && item["m_maxQuality"]?.Value<int>() == 1)
                RingIds.Add((string)item["name"]);
        // Delegates run in subscription order, so RegisterItems runs before RegisterWorld.
        PrefabManager.OnVanillaPrefabsAvailable += RegisterItems;
        PrefabManager.OnVanillaPrefabsAvailable += RegisterWorld;
        // Runs once ObjectDB holds the items, which Smelting needs for GetItemPrefab.
        ItemManager.OnItemsRegistered += Smelting;
        new Harmony(Info.Metadata.GUID).PatchAll();
    }

    /// <summary>
    /// Adds one MithrilOre to a stone golem's drop list with a 5% chance, but only for golems
    /// standing in the Mountain biome.
    /// </summary>
    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
    private static class GolemMithril
    {
        private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
        {
            // StartsWith also matches instance names such as "StoneGolem(Clone)".
            if (__instance.name.StartsWith("StoneGolem", StringComparison.Ordinal) && Heightmap.FindBiome(__instance.transform.position) == Heightmap.Biome.Mountain && UnityEngine.Random.value < .05f)
                __result.Add(new KeyValuePair<GameObject, int>(ObjectDB.instance.GetItemPrefab("MithrilOre"), 1));
        }
    }
    /// <summary>
    /// Brackets MineRock5.DamageArea so SilverBonus can tell which DropTable belongs to a silver
    /// rock.
    /// </summary>
    [HarmonyPatch(typeof(MineRock5), "DamageArea")]
    private static class SilverContext
    {
        /// <summary>
        /// The previous value is saved in __state first, so a nested DamageArea call restores its
        /// caller's table. The table is kept only if some entry is SilverOre; the Unity truth check
        /// skips entries with no item.
        /// </summary>
        private static void Prefix(MineRock5 __instance, out DropTable __state)
        {
            __state = silverTable;
            silverTable = __instance.m_dropItems.m_drops.Any(d => d.m_item && d.m_item.name == "SilverOre") ? __instance.m_dropItems : null;
        }
        /// <summary>
        /// Runs even when DamageArea throws. It restores the saved table and returns the exception
        /// unchanged, so it still propagates.
        /// </summary>
        private static Exception Finalizer(Exception __exception, DropTable __state) { silverTable = __state; return __exception; }
    }
    /// <summary>
    /// Patches the parameterless GetDropList overload.
    /// </summary>
    [HarmonyPatch(typeof(DropTable), "GetDropList", new Type[] { })]
    private static class SilverBonus
    {
        private static void Postfix(DropTable __instance, List<GameObject> __result)
        {
            // Fires only during a silver rock's DamageArea and only for that exact table instance.
            // It has a 0.5% chance per drop list, so about one extra ore per 200 lists.
            if (silverTable != null && ReferenceEquals(__instance, silverTable) && UnityEngine.Random.value < .005f)
                __result.Add(ObjectDB.instance.GetItemPrefab("MithrilOre"));
        }
    }

    /// <summary>
    /// Copies JSON properties onto matching public instance fields by reflection and recurses into
    /// nested objects. It returns the target because a struct field is changed on a boxed copy,
    /// which must then be written back with SetValue.
    /// </summary>
    private static object Populate(object target, JObject values)
    {
        foreach (JProperty p in values.Properties())
        {
            // These keys are handled separately by RegisterItems; the Armor group is applied as
            // its own pass and effects are linked by name.
            if (p.Name == "Armor" || p.Name == "SE_Equip" || p.Name == "SE_SET_Equip" || p.Value.Type == JTokenType.Null) continue;
            string key = Names.TryGetValue(p.Name, out string alias) ? alias : p.Name;
            // Within a DamageTypes object, "Damage" means m_damage rather than the m_damages alias
            // used on shared item data.
            if (target is HitData.DamageTypes && p.Name == "Damage") key = "m_damage";
            // An exact name is tried first, then "m_" plus a lowercased first letter, so "Weight"
            // becomes "m_weight". Keys that match no field are ignored.
            FieldInfo field = target.GetType().GetField(key, BindingFlags.Instance | BindingFlags.Public) ??
                target.GetType().GetField("m_" + char.ToLowerInvariant(key[0]) + key.Substring(1), BindingFlags.Instance | BindingFlags.Public);
            if (field == null) continue;
            Type t = field.FieldType;
            // Unity object references and effect lists cannot be built from JSON values, so they
            // keep the clone's values.
            if (typeof(UnityEngine.Object).IsAssignableFrom(t) || t == typeof(EffectList)) continue;
            // Enums are parsed by name ignoring case. A JSON object fills the existing field
            // value, or a new instance if it is null. Any other field type is left unchanged.
            if (t.IsEnum) field.SetValue(target, Enum.Parse(t, p.Value.ToString(), true));
            else if (t.IsPrimitive || t == typeof(string)) field.SetValue(target, p.Value.ToObject(t));
            else if (p.Value is JObject o) field.SetValue(target, Populate(field.GetValue(target) ?? Activator.CreateInstance(t), o));
            else if (t == typeof(List<HitData.DamageModPair>)) field.SetValue(target, p.Value.Select(x => {
                // A damage modifier may be a legacy string such as "Fire:Resistant", split into
                // type and modifier, or an object with m_type and m_modifier.
                string[] legacy = x.Type == JTokenType.String ? x.ToString().Split(':') : null;
                return new HitData.DamageModPair { m_type = (HitData.DamageType)Enum.Parse(typeof(HitData.DamageType), legacy != null ? legacy[0] : (string)x["m_type"], true),
                    m_modifier = (HitData.DamageModifier)Enum.Parse(typeof(HitData.DamageModifier), legacy != null ? legacy[1] : (string)x["m_modifier"], true) };
            }).ToList());
        }
        return target;
    }

    /// <summary>
    /// Loads an embedded image and caches it by resource path. A missing resource throws
    /// FileNotFoundException with that name.
    /// </summary>
    private Texture2D Texture(string resource)
    {
        if (textures.TryGetValue(resource, out Texture2D cached)) return cached;
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
        {
            if (s == null) throw new FileNotFoundException(resource);
            byte[] bytes = new byte[s.Length]; s.Read(bytes, 0, bytes.Length);
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded image.
            Texture2D t = new Texture2D(2, 2); t.LoadImage(bytes); t.name = resource; textures[resource] = t; return t;
        }
    }
    /// <summary>
    /// Each call makes a new sprite covering the whole cached texture, with a centred pivot.
    /// </summary>
    private Sprite Icon(string name)
    {
        Texture2D t = Texture("Icons." + name);
        return Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(.5f, .5f));
    }

    /// <summary>
    /// Effects are registered first so the item loop can find them by name, then items, then
    /// recipes.
    /// </summary>
    private void RegisterItems()
    {
        if (registered) return;
        foreach (JObject e in data["Effects"].OfType<JObject>())
        {
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            // m_ttl is reset to 0 before Populate, so a TimeToLive value in SeData still overrides
            // it.
            se.name = (string)e["Name"]; se.m_name = (string)e["Status_m_name"]; se.m_tooltip = (string)e["Tooltip"]; se.m_ttl = 0;
            Populate(se, (JObject)e["SeData"]);
            if (!string.IsNullOrEmpty((string)e["CustomIcon"])) se.m_icon = Icon((string)e["CustomIcon"]);
            effects.Add(se.name, se);
            if (!ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false))) throw new Exception("Effect registration: " + se.name);
        }
        foreach (JObject i in data["Items"].OfType<JObject>())
        {
            CustomItem item = new CustomItem((string)i["name"], (string)i["clonePrefabName"]);
            // Changes are written directly into the shared data of the cloned prefab.
            ItemDrop.ItemData.SharedData shared = item.ItemPrefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            Populate(shared, i);
            // Each group is merged onto the same shared object; later groups win on overlapping
            // fields.
            foreach (string group in new[] { "Armor", "ShieldStats", "Moddifiers", "FoodStats", "AdrenalineStats" })
                if (i[group] is JObject values) Populate(shared, values);
            if (i["Primary_Attack"] is JObject primary) Populate(shared.m_attack, primary);
            if (i["Secondary_Attack"] is JObject secondary) Populate(shared.m_secondaryAttack, secondary);
            string effectName = (string)(i["SE_Equip"] as JObject)?["EffectName"];
            if (!string.IsNullOrEmpty(effectName))
            {
                // The equip effect is taken from this file's effects first, then from the effect
                // already on the clone, then from any loaded StatusEffect with that name. If none
                // is found, registration throws.
                StatusEffect se = effects.TryGetValue(effectName, out var own) ? own : shared.m_equipStatusEffect && shared.m_equipStatusEffect.name == effectName ? shared.m_equipStatusEffect :
                    Resources.FindObjectsOfTypeAll<StatusEffect>().FirstOrDefault(e => e.name == effectName);
                if (!se) throw new InvalidOperationException("Missing native equip effect: " + effectName);
                shared.m_equipStatusEffect = se;
            }
            string setEffectName = (string)(i["SE_SET_Equip"] as JObject)?["EffectName"];
            // Set effects come only from this file's effects; an unknown name is skipped. SetName
            // defaults to "Mithril" and Size to 3.
            if (!string.IsNullOrEmpty(setEffectName) && effects.TryGetValue(setEffectName, out var setEffect))
            {
                shared.m_setStatusEffect = setEffect;
                shared.m_setName = (string)i["SE_SET_Equip"]["SetName"] ?? "Mithril";
                shared.m_setSize = i["SE_SET_Equip"]["Size"]?.Value<int>() ?? 3;
            }
            if (!string.IsNullOrEmpty((string)i["customIcon"])) shared.m_icons = new[] { Icon((string)i["customIcon"]) };
            float scale = i["sizeMultiplier"]?.Value<float>() ?? 1f;
            // Only the "attach" child is scaled; a prefab without it keeps its size.
            Transform attach = item.ItemPrefab.transform.Find("attach"); if (attach) attach.localScale *= scale;
            ApplyMaterial(item.ItemPrefab, (string)i["material"]);
            if (!ItemManager.Instance.AddItem(item)) throw new Exception("Item registration: " + item.ItemPrefab.name);
        }
        foreach (JObject r in data["Recipes"].OfType<JObject>())
        {
            // Each requirement string is "item:amount:amountPerLevel:recover", for example
            // "Iron:10:5:true", parsed in that order into RequirementConfig. Missing
            // minStationLevel and amount default to 1.
            RecipeConfig cfg = new RecipeConfig {
                Name = "Recipe_" + (string)r["name"], Item = (string)r["name"], CraftingStation = (string)r["craftingStation"],
                MinStationLevel = r["minStationLevel"]?.Value<int>() ?? 1, Amount = r["amount"]?.Value<int>() ?? 1,
                Requirements = r["reqs"].Select(x => { string[] p = x.ToString().Split(':'); return new RequirementConfig(p[0], int.Parse(p[1]), int.Parse(p[2]), bool.Parse(p[3])); }).ToArray()
            };
            ItemManager.Instance.AddRecipe(new CustomRecipe(cfg));
        }
        // Set only after all three loops have finished without throwing.
        registered = true;
        Logger.LogInfo("Registered 30 items, 20 rings, status effects and recipes without WackysDatabase or Spawn That.");
    }

    /// <summary>
    /// Replaces every material slot on all renderers, inactive ones included, with a clone named
    /// after the JSON material and edited as it describes. A null or empty name does nothing; a
    /// name missing from the JSON throws.
    /// </summary>
    private void ApplyMaterial(GameObject prefab, string name)
    {
        if (string.IsNullOrEmpty(name)) return;
        JToken m = data["Materials"].FirstOrDefault(x => (string)x["name"] == name);
        if (m == null) throw new Exception("Unknown material " + name);
        JToken changes = m["changes"];
        foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
        {
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; ++i)
            {
                if (!mats[i]) continue;
                Material source = mats[i];
                // The mithril deposit is cloned from an obsidian rock, so its base material is
                // replaced with the first non-null material found on the SilverOre prefab.
                if (name == "MithrilOre_Mat" && prefab.name == "MineRock_Mithril")
                    source = PrefabManager.Instance.GetPrefab("SilverOre").GetComponentsInChildren<Renderer>(true).SelectMany(sr => sr.sharedMaterials).First(mat => mat);
                Material clone = new Material(source) { name = name };
                if (changes["colors"] is JObject colors)
                    foreach (JProperty color in colors.Properties())
                        if (clone.HasProperty(color.Name)) { float[] v = color.Value.Select(x => (float)x).ToArray(); clone.SetColor(color.Name, new Color(v[0], v[1], v[2], v[3])); }
                if (changes["floats"] is JObject floats)
                    foreach (JProperty f in floats.Properties()) if (clone.HasProperty(f.Name)) clone.SetFloat(f.Name, (float)f.Value);
                if (changes["textures"] is JObject textures)
                    foreach (JProperty t in textures.Properties())
                    {
                        // A texture entry is either a plain name or an object with a name, loaded
                        // from "Textures.<name>.png".
                        string texture = t.Value is JObject v ? (string)v["name"] : (string)t.Value;
                        if (!string.IsNullOrEmpty(texture) && clone.HasProperty(t.Name)) clone.SetTexture(t.Name, Texture("Textures." + texture + ".png"));
                    }
                // Runs after the JSON changes, so the fixed pale-blue tint and the high gloss and
                // metallic values override them.
                if (name == "Mithril_Mat" || name == "MithrilOre_Mat")
                {
                    if (clone.HasProperty("_Color")) clone.SetColor("_Color", new Color(.86f, .95f, 1f, 1f));
                    foreach (string prop in new[] { "_Glossiness", "_MetalGloss" }) if (clone.HasProperty(prop)) clone.SetFloat(prop, .85f);
                    if (clone.HasProperty("_Metallic")) clone.SetFloat("_Metallic", .95f);
                }
                mats[i] = clone;
            }
            // sharedMaterials returns a copy of the array, so the edited array must be assigned
            // back.
            r.sharedMaterials = mats;
        }
    }
    /// <summary>
    /// Builds a mithril deposit and a pickable by cloning obsidian prefabs. It relies on MithrilOre
    /// already being registered.
    /// </summary>
    private void RegisterWorld()
    {
        if (worldRegistered) return;
        GameObject rock = PrefabManager.Instance.CreateClonedPrefab("MineRock_Mithril", "MineRock_Obsidian");
        Destructible dest = rock.GetComponent<Destructible>(); DropOnDestroyed drop = rock.GetComponent<DropOnDestroyed>();
        if (!dest || !drop) throw new Exception("Expected native destructible and drops on obsidian deposit");
        // The deposit needs tool tier 2 and has 80 health.
        dest.m_minToolTier = 2; dest.m_health = 80;
        HoverText hover = rock.GetComponent<HoverText>(); if (hover) hover.m_text = "Mithril Deposit";
        // Replaces the obsidian drops: a destroyed deposit always drops 3 to 6 single MithrilOre
        // stacks.
        drop.m_dropWhenDestroyed = new DropTable { m_dropMin = 3, m_dropMax = 6, m_dropChance = 1, m_drops = new List<DropTable.DropData> {
            new DropTable.DropData { m_item = PrefabManager.Instance.GetPrefab("MithrilOre"), m_stackMin = 1, m_stackMax = 1, m_weight = 1 } } };
        ApplyMaterial(rock, "MithrilOre_Mat");
        // Spawns the deposit only in DeepNorth, scaled 1 to 1.3 and sunk 0.1 into the ground.
        ZoneManager.Instance.AddCustomVegetation(new CustomVegetation(rock, false, new VegetationConfig {
            Biome = Heightmap.Biome.DeepNorth, Min = 0, Max = .01f, MinAltitude = 1, MaxTilt = 35, ScaleMin = 1, ScaleMax = 1.3f, GroupSizeMin = 1, GroupSizeMax = 1, GroundOffset = -.1f }));
        GameObject pickable = PrefabManager.Instance.CreateClonedPrefab("Pickable_MithrilOre", "Pickable_Obsidian");
        // The pickable gives one MithrilOre and shows "Mithril Ore" as its name.
        Pickable p = pickable.GetComponent<Pickable>(); p.m_itemPrefab = PrefabManager.Instance.GetPrefab("MithrilOre"); p.m_amount = 1; p.m_respawnTimeMinutes = 0; p.m_overrideName = "Mithril Ore";
        ApplyMaterial(pickable, "MithrilOre_Mat");
        worldRegistered = true;
    }
    /// <summary>
    /// Adds a MithrilOre to Mithril conversion to the blast furnace prefab. The check keeps a
    /// repeated call from adding a second entry.
    /// </summary>
    private void Smelting()
    {
        Smelter s = PrefabManager.Instance.GetPrefab("blastfurnace").GetComponent<Smelter>();
        if (!s.m_conversion.Any(x => x.m_from && x.m_from.name == "MithrilOre"))
            s.m_conversion.Add(new Smelter.ItemConversion { m_from = ObjectDB.instance.GetItemPrefab("MithrilOre").GetComponent<ItemDrop>(), m_to = ObjectDB.instance.GetItemPrefab("Mithril").GetComponent<ItemDrop>() });
    }
}
