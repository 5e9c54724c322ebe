/*
 * Defines the item identifiers the other classes check, with one title, gift, curse and icon entry
 * per item in a single table. When the game's addressables manager wakes, each missing item is
 * built as an Item component and added to its item and identifier collections, and title and
 * description lookups for these identifiers are answered from the same table. Sprites for items
 * and card trim come from PNG resources embedded in the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using SuperFantasyKingdom;
using UnityEngine;

namespace CursedEquipment;

[HarmonyPatch]
internal static class Catalog {
    internal const string Glass = "CALSATRO_CE_CrackedSpellglass";
    internal const string Cup = "CALSATRO_CE_BitterChalice";
    internal const string Mirror = "CALSATRO_CE_CrackedDuelistsMirror";
    internal const string Fang = "CALSATRO_CE_DuelistsFang";
    internal const string Plate = "CALSATRO_CE_MartyrsPlate";
    internal const string Lantern = "CALSATRO_CE_GravediggersLantern";
    internal const string Quarrel = "CALSATRO_CE_HangmansQuarrel";
    internal const string Blade = "CALSATRO_CE_EmberwakeBlade";
    internal const string Locket = "CALSATRO_CE_LeadheartLocket";
    internal const string Halo = "CALSATRO_CE_BorrowedHalo";
    /// <summary>
    /// Only units can wear items; a null item list counts as not wearing.
    /// </summary>
    internal static bool Wears(Entity entity, string id) =>
        entity is UnitBase && entity.GetItems()?.Contains(id) == true;
    /// <summary>
    /// A null identifier is replaced before lookup, since a Dictionary throws on a null key.
    /// </summary>
    internal static bool IsCursed(Item item) => Cards.ContainsKey(item.GetIdentifier() ?? "");
    static readonly Dictionary<string, (string Title, string Gift, string Curse, string Icon)> Cards = new() {
        [Glass] = ("Cracked Spellglass", "Damaging circles gain 40% radius.", "Each target takes 20% less damage.", "glass"),
        [Cup] = ("Bitter Chalice", "Receive 50% more healing.", "Heals arrive 3 seconds late.", "chalice"),
        [Mirror] = ("Cracked Duelist's Mirror", "Double the first hit to each monster's health.", "Later hits deal 25% less.", "mirror"),
        [Fang] = ("Duelist's Fang", "+10% damage per repeat hit, up to +50%.", "Switching targets costs 30% damage on that hit.", "fang"),
        [Plate] = ("Martyr's Plate", "Take 30% less Health damage.", "Receive 50% less healing.", "plate"),
        [Lantern] = ("Gravedigger's Lantern", "+40% damage to lone targets.", "-15% if an ally hit the target in the last 2s.", "lantern"),
        [Quarrel] = ("Hangman's Quarrel", "+60% damage to foes below 20% Health.", "-15% against healthier foes.", "quarrel"),
        [Blade] = ("Emberwake Blade", "Every 4th hit on a surviving foe applies Burn.", "Each Burn costs 5% max Health, down to 1 HP.", "emberwake"),
        [Locket] = ("Leadheart Locket", "Below half Health, take 35% less Health damage.", "Heals stop at 75% Health.", "locket"),
        [Halo] = ("The Borrowed Halo", "Survive 1 lethal hit per battle. Block Health hits for 2s.", "Deal half damage for 8s.", "halo")
    };
    [HarmonyPatch(typeof(AddressablesManager), "Awake"), HarmonyPostfix]
    internal static void Register(AddressablesManager __instance) {
        var items = __instance.GetAllItems();
        var identifiers = __instance.GetAllItemIdentifiers();
        foreach (var entry in Cards) {
            // Already registered identifiers are skipped, so a second Awake adds no duplicates.
            if (items.ContainsKey(entry.Key)) continue;
            var holder = new GameObject(entry.Key);
            // Each item lives on its own inactive GameObject under the manager, named after its
            // identifier.
            holder.SetActive(false);
            holder.transform.SetParent(__instance.transform, false);
            var item = holder.AddComponent<Item>();
            var traverse = Traverse.Create(item);
            // Fields are written by name through Traverse; the attack gets an empty effect list
            // and the item no keywords.
            traverse.Field("identifier").SetValue(entry.Key);
            // Item icons use 16 pixels per unit instead of the default 32.
            traverse.Field("icon").SetValue(LoadSprite("items", entry.Value.Icon, 16));
            traverse.Field("soldAtBlacksmith").SetValue(true);
            traverse.Field("rarity").SetValue(Rarity.COMMON);
            traverse.Field("kingdom").SetValue(Races.NONE);
            traverse.Field("keywords").SetValue(Array.Empty<EffectKeywordType>());
            traverse.Field("attack").SetValue(new Attack { combatEffects = new List<CombatEffect>() });
            traverse.Field("cooldown").SetValue(9999999f);
            items.Add(entry.Key, item);
            // The identifier list is checked on its own, so an identifier already listed there is
            // not added twice.
            if (!identifiers.Contains(entry.Key)) identifiers.Add(entry.Key);
        }
    }
    internal static Sprite LoadSprite(string group, string name, float pixelsPerUnit = 32) {
        // Resources are named group.name.png, e.g. items.glass.png for the Glass entry.
        using var stream = typeof(Plugin).Assembly.GetManifestResourceStream($"{group}.{name}.png");
        using var bytes = new MemoryStream(); stream.CopyTo(bytes);
        // LoadImage resizes the 2×2 texture to the decoded image; point filtering and clamping
        // keep the pixel art sharp at its edges.
        var texture = new Texture2D(2, 2) {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp
        };
        // Undecodable data throws with the sprite name.
        if (!ImageConversion.LoadImage(texture, bytes.ToArray())) throw new InvalidDataException(name);
        // The sprite covers the whole texture with its pivot at the center.
        var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
            new Vector2(.5f, .5f), pixelsPerUnit);
        sprite.name = name;
        return sprite;
    }
    [HarmonyPatch(typeof(Item), nameof(Item.GetTitle)), HarmonyPrefix]
    static bool Title(Item __instance, ref string __result) {
        // Returning false skips the original method, so the table's title is used instead.
        if (!Cards.TryGetValue(__instance.GetIdentifier() ?? "", out var card)) return true;
        __result = card.Title; return false;
    }
    [HarmonyPatch(typeof(Item), nameof(Item.GetDescription)), HarmonyPrefix]
    static bool Description(Item __instance, ref string __result) {
        if (!Cards.TryGetValue(__instance.GetIdentifier() ?? "", out var card)) return true;
        // The curse line is wrapped in a color tag so it shows in a different color from the gift
        // line.
        __result = $"Gift: {card.Gift}\n<color=#991F29>Curse: {card.Curse}</color>"; return false;
    }
}
