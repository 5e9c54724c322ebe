/*
 * Checks the plugin's lifecycle and item registration against the test scene. Scene.Load and
 * Scene.Unload toggle the mod, and the Harmony id "calsatro.sfk.cursedequipment" shows whether
 * patches are in place. The tests also check the version warning in the load log, the item
 * registry after either wake order, and the text of cursed cards. Tests share the loaded scene, so
 * each one that unloads must load again before it ends.
 */
using System.Linq;
using CursedEquipment;
using HarmonyLib;
using SuperFantasyKingdom;
using UnityEngine;
using Xunit;

namespace Tests;

public class PluginTests {
    /// <summary>
    /// Pairs each cursed catalog identifier with the sprite name its icon must have; the registry
    /// test walks this table, and its count of 11 is these ten plus the SWORD item.
    /// </summary>
    static readonly (string Identifier, string Icon)[] Items = [(Catalog.Glass, "glass"), (Catalog.Cup, "chalice"), (Catalog.Mirror, "mirror"),
        (Catalog.Fang, "fang"), (Catalog.Plate, "plate"), (Catalog.Lantern, "lantern"), (Catalog.Quarrel, "quarrel"),
        (Catalog.Blade, "emberwake"), (Catalog.Locket, "locket"), (Catalog.Halo, "halo")];

    [Fact]
    public void LoadWarnsOnUntestedVersionsAndUnloadRemovesEveryPatch() {
        var plate = Scene.Cursed(Catalog.Plate);
        // The private title is set directly, so once every patch is gone GetTitle must return this
        // raw value unchanged.
        Traverse.Create(plate).Field("title").SetValue("the game's title");
        Scene.Unload();
        Assert.False(Harmony.HasAnyPatches("calsatro.sfk.cursedequipment"));
        Assert.Equal("the game's title", plate.GetTitle());

        foreach (var version in new[] { "0.8.072", "0.8.x", "0.8.071" }) {
            Application.version = version;
            string log = Scene.Load();
            // Only 0.8.071 loads without the untested-version warning; the other two, including
            // the non-numeric "0.8.x", must log it.
            Assert.Equal(version != "0.8.071", log.Contains($"[Warning:Cursed Equipment] Super Fantasy Kingdom {version} is untested for this mod."));
            Assert.EndsWith("[Info   :Cursed Equipment] Cursed Equipment 0.2.8 loaded.\n", log);
            Assert.Equal(22, new Harmony("calsatro.sfk.cursedequipment").GetPatchedMethods().Count());
            // Untested versions are unloaded so the next pass loads fresh, while the final pass on
            // 0.8.071 leaves the mod loaded for the checks below.
            if (version != "0.8.071") Scene.Unload();
        }
        Assert.Equal("Martyr's Plate", plate.GetTitle());
        Engine.Frame(.25f);
        // After one frame, Arsenal.Now must match Unity's Time.time.
        Assert.Equal(Time.time, Arsenal.Now);
    }

    [Fact]
    public void RegistersTheCursedItemsWhetherTheRegistryWakesAfterOrBeforeThePlugin() {
        // This registry exists before the unload, while the one below is created and wakes with
        // the mod absent; both must end up with the cursed items.
        var after = AddressablesManager.Instance;
        Scene.Unload();
        var before = new GameObject("Addressables (awake first)", typeof(AddressablesManager)).GetComponent<AddressablesManager>();
        var sword = Scene.GameItem(before, "SWORD");
        Scene.Load();
        foreach (var registry in new[] { after, before }) {
            // Awake is invoked again on each registry, so the count of 11 and the Distinct check
            // prove that repeat registration adds no duplicates and keeps SWORD.
            Traverse.Create(registry).Method("Awake").GetValue();
            Assert.Equal(11, registry.GetAllItems().Count);
            Assert.Equal(11, registry.GetAllItemIdentifiers().Distinct().Count());
            Assert.Equal("Sword", registry.GetAllItems()["SWORD"].GetTitle());
            foreach (var (identifier, icon) in Items) {
                var item = registry.GetAllItems()[identifier];
                var fields = Traverse.Create(item);
                Assert.Equal(identifier, item.GetIdentifier());
                Assert.Contains(identifier, registry.GetAllItemIdentifiers());
                var sprite = fields.Field("icon").GetValue<Sprite>();
                // Each icon must be the named sprite at 16 pixels per unit on a 16-pixel-wide
                // texture.
                Assert.Equal((icon, 16f, 16), (sprite.name, sprite.pixelsPerUnit, sprite.texture.width));
                Assert.True(fields.Field("soldAtBlacksmith").GetValue<bool>());
                Assert.Equal(Rarity.COMMON, fields.Field("rarity").GetValue<Rarity>());
                Assert.Empty(fields.Field("attack").GetValue<Attack>().combatEffects);
            }
        }
    }

    [Fact]
    public void CursedCardsShowTheirTitleGiftAndCurse() {
        var plate = Scene.Cursed(Catalog.Plate);
        Assert.Equal("Martyr's Plate", plate.GetTitle());
        // The gift line comes first, then the curse wrapped in a color tag; the ordinary Sword
        // keeps the game's title and text.
        Assert.Equal("Gift: Take 30% less Health damage.\n<color=#991F29>Curse: Receive 50% less healing.</color>", plate.GetDescription());
        Assert.Equal("Sword", Scene.Sword.GetTitle());
        Assert.Equal("A plain sword.", Scene.Sword.GetDescription());
    }
}
