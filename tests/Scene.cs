using System;
using System.IO;
using CursedEquipment;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Status;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

// The game's stand-in with the mod loaded once for the run, as the mod loader loads it: the Plugin component on a
// GameObject of its own. The item registry wakes after the plugin.
static class Scene {
    internal static GameObject PluginObject = null!;
    internal static readonly Item Sword;

    static Scene() {
        new GameObject("Managers", typeof(DaytimeManager), typeof(CombatManager), typeof(UnitManager), typeof(GamepadManager), typeof(ResourceManager), typeof(EventSystem));
        Load();
        new GameObject("Addressables", typeof(AddressablesManager));
        Sword = GameItem(AddressablesManager.Instance, "SWORD");
    }

    // Returns what the mod loader's console shows meanwhile.
    internal static string Load() {
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try { PluginObject = new GameObject("Cursed Equipment", typeof(Plugin)); }
        finally { Console.SetOut(console); }
        return log.ToString();
    }

    internal static void Unload() => UnityEngine.Object.Destroy(PluginObject);

    // One of the game's own items, as its data would fill it.
    internal static Item GameItem(AddressablesManager registry, string identifier) {
        var item = new GameObject(identifier).AddComponent<Item>();
        Traverse.Create(item).Field("identifier").SetValue(identifier);
        Traverse.Create(item).Field("title").SetValue("Sword");
        Traverse.Create(item).Field("description").SetValue("A plain sword.");
        registry.GetAllItems().Add(identifier, item);
        registry.GetAllItemIdentifiers().Add(identifier);
        return item;
    }

    internal static Item Cursed(string identifier) => AddressablesManager.Instance.GetAllItems()[identifier];

    internal static UnitBase Unit(params string[] items) {
        var unit = new GameObject("Unit", typeof(UnitBase), typeof(UnitHealth), typeof(StatusManager)).GetComponent<UnitBase>();
        unit.SetItems([.. items]);
        return unit;
    }

    internal static Entity Monster(float hitpoints = 1000, float max = 1000) {
        var monster = new GameObject("Monster", typeof(Entity), typeof(MonsterBaseHealth), typeof(StatusManager)).GetComponent<Entity>();
        monster.GetHealth().SetMaxHealth(max);
        monster.GetHealth().SetHitPoints(hitpoints);
        return monster;
    }

    // Delivers a hit as the game does and returns the hit points it took.
    internal static float Hit(Entity from, Entity to, float amount, bool status = false) {
        float before = to.GetHealth().GetHitpoints();
        to.GetHealth().ReceiveDamage(new Damage { damageAmount = amount, origin = from, isStatus = status }, false, false);
        return before - to.GetHealth().GetHitpoints();
    }

    internal static float Heal(Entity unit, float amount, HealType type = HealType.NORMAL) {
        float before = unit.GetHealth().GetHitpoints();
        unit.GetHealth().ReceiveHeal(new Heal { healAmount = amount, healType = type });
        return unit.GetHealth().GetHitpoints() - before;
    }
}
