/*
 * Checks how the patched shop UI shows cursed items. A card holding a cursed item gains added
 * objects, a tinted banner and new margins, and all of these revert when it holds an ordinary
 * item. Forge offers highlight while their buy button has focus, show a shortfall label when gold
 * is short, and get selected once when a gamepad is in use. The constructor makes sure the plugin
 * exists, and Forge builds a merchant opened through BuildingForge so its offer counts as a forge
 * offer.
 */
using System;
using System.Linq;
using CursedEquipment;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Tests.Scene;

namespace Tests;

public class ShopTests {
    /// <summary>
    /// The single 30-gold cost used by most offers here.
    /// </summary>
    static readonly ResourceAmount Gold30 = new(ResourceType.Gold, 30);

    /// <summary>
    /// Reading PluginObject ensures the plugin is loaded before each test runs; the value itself is
    /// discarded.
    /// </summary>
    public ShopTests() => _ = PluginObject;

    /// <summary>
    /// Opens a new merchant through BuildingForge.Open with one item and its costs; callers then
    /// find the card and Buy button by path in the returned merchant.
    /// </summary>
    static UIOverlayMerchant Forge(Item item, params ResourceAmount[] costs) {
        var merchant = new GameObject("Merchant", typeof(UIOverlayMerchant)).GetComponent<UIOverlayMerchant>();
        new GameObject("Forge", typeof(BuildingForge)).GetComponent<BuildingForge>().Open(merchant, item, costs);
        return merchant;
    }

    /// <summary>
    /// Reads the card's private default and highlight sprites so tests can tell which one is shown.
    /// </summary>
    static (Sprite Default, Sprite Highlight) Sprites(UICardItem card) =>
        (Traverse.Create(card).Field("spriteCardDefault").GetValue<Sprite>(), Traverse.Create(card).Field("spriteCardHighlight").GetValue<Sprite>());

    [Fact]
    public void CursedCardsWearTheFrameAndOrdinaryCardsGetTheirOwnLookBack() {
        var card = UICardItem.Create(null!);
        var surface = card.transform.Find("Card").GetComponent<Image>();
        var banner = surface.transform.Find("Banner").GetComponent<Image>();
        var description = surface.transform.Find("Description").GetComponent<TextMeshProUGUI>();
        var (normal, highlight) = Sprites(card);
        // These non-default values let the test check that the cursed look is built from the
        // card's current settings and that Init with Sword restores them exactly.
        surface.type = Image.Type.Sliced;
        surface.pixelsPerUnitMultiplier = 2;
        banner.color = new(.5f, .5f, .5f);
        description.margin = new(1, 1, 1, 1);
        description.transform.localScale = new(.5f, .5f, 1);

        card.Init(Cursed(Catalog.Lantern));
        // The clip is expected as the surface's first child; its shape copies the surface sprite,
        // type and multiplier.
        var clip = surface.transform.GetChild(0);
        var shape = clip.GetComponent<Image>();
        var added = new[] { "BG/Cursed Equipment Icon Field", "Cursed Equipment Sigil", "Banner/Cursed Equipment Ribbon" }
            .Select(path => surface.transform.Find(path).gameObject).Append(clip.gameObject).ToArray();
        Assert.Equal("Cursed Equipment Clip", clip.gameObject.name);
        Assert.False(clip.GetComponent<Mask>().showMaskGraphic);
        Assert.Equal((normal, Image.Type.Sliced, 2f), (shape.sprite, shape.type, shape.pixelsPerUnitMultiplier));
        Assert.Equal("shared-trim", clip.Find("Cursed Equipment Art").GetComponent<Image>().sprite.name);
        Assert.All(added, image => Assert.True(image.activeSelf));
        // The banner is tinted by multiplying its color: 0.5 gray times (.67, .68, .92) gives
        // (.335, .34, .46).
        Assert.Equal(new Color(.5f, .5f, .5f) * new Color(.67f, .68f, .92f), banner.color);
        Assert.Equal(new Vector4(17, 5, 25, 13), description.margin);
        Assert.Equal("Gift: <nobr>+40%</nobr> damage to lone targets.\n<color=#991F29>Curse: <nobr>-15%</nobr> if an ally hit the target in the last 2s.</color>", description.text);
        // Enter and select swap the clip shape to the highlight sprite, and deselect swaps it
        // back, so the frame follows card focus.
        foreach (var (change, sprite) in new (Action, Sprite)[] { (card.OnEnter, highlight), (card.OnDeselect, normal), (card.OnSelect, highlight) }) {
            change();
            Assert.Same(sprite, shape.sprite);
        }

        card.Init(Sword);
        Assert.Same(normal, surface.sprite);
        Assert.Equal(new Color(.5f, .5f, .5f), banner.color);
        Assert.Equal(new Vector4(1, 1, 1, 1), description.margin);
        // The added objects are kept but deactivated, so the same references are still found here.
        Assert.All(added, image => Assert.False(image.activeSelf));
    }

    [Fact]
    public void ForgeOffersOfCursedItemsLightUpWhileTheirBuyButtonHasFocus() {
        // 100 gold covers the 30-gold cost, so this offer gets focus lighting without a shortfall.
        ResourceManager.Instance.resources[ResourceType.Gold] = 100;
        var merchant = Forge(Cursed(Catalog.Plate), Gold30);
        var card = merchant.transform.Find("Panel/Cards/Card Item").GetComponent<UICardItem>();
        var surface = card.transform.Find("Card").GetComponent<Image>();
        var (normal, highlight) = Sprites(card);
        var button = merchant.transform.Find("Panel/BuyButtons/Buy").gameObject;
        var edge = button.transform.Find("Cursed Equipment Buy Edge").gameObject;
        var pointer = new PointerEventData();
        var events = EventSystem.current;
        void Shows(bool focused) {
            // Focus effects are checked only after a frame advances.
            Engine.Frame(.1f);
            Assert.Equal(focused, edge.activeSelf);
            Assert.Same(focused ? highlight : normal, surface.sprite);
        }

        Shows(false);
        button.GetComponent<IPointerEnterHandler>().OnPointerEnter(pointer);
        Shows(true);
        button.GetComponent<IPointerDownHandler>().OnPointerDown(pointer);
        button.GetComponent<IPointerExitHandler>().OnPointerExit(pointer);
        // Pressing and then leaving keeps the highlight while the button is held; releasing it
        // outside clears the highlight.
        Shows(true);
        button.GetComponent<IPointerUpHandler>().OnPointerUp(pointer);
        Shows(false);
        events.SetSelectedGameObject(button, new AxisEventData());
        Shows(true);
        events.SetSelectedGameObject(null);
        Shows(false);

        // With a gamepad in use, pointer hover no longer lights the offer, and only event-system
        // selection does; finally resets the shared singletons for other tests.
        GamepadManager.Instance.gamepadInUse = true;
        try {
            button.GetComponent<IPointerEnterHandler>().OnPointerEnter(pointer);
            Shows(false);
            events.SetSelectedGameObject(button);
            Shows(true);
        } finally {
            GamepadManager.Instance.gamepadInUse = false;
            events.SetSelectedGameObject(null);
        }
    }

    [Fact]
    public void UnaffordableForgeOffersShowTheShortfallAndOtherOffersStayAsTheGameShowsThem() {
        ResourceManager.Instance.resources[ResourceType.Gold] = 12;
        var short18 = Forge(Cursed(Catalog.Fang), Gold30);
        Assert.Equal(new Color(.78f, .78f, .78f), short18.transform.Find("Panel/Cards/Card Item/Card/BG/Cursed Equipment Icon Field").GetComponent<Image>().color);
        // With 12 gold against a 30 cost the label shows 30 - 12 = 18, and the icon field is
        // dimmed to .78 gray.
        Assert.Equal("Need 18 more", short18.transform.Find("Panel/BuyButtons/Buy/Cursed Equipment Shortfall").GetComponent<TextMeshProUGUI>().text);

        var elsewhere = new GameObject("Merchant", typeof(UIOverlayMerchant)).GetComponent<UIOverlayMerchant>();
        elsewhere.Open((_, _) => { });
        elsewhere.AddItem(Cursed(Catalog.Fang), [Gold30]);
        var several = Forge(Cursed(Catalog.Fang), Gold30, new ResourceAmount(ResourceType.Wood, 5));
        var locked = short18.AddBuyButton(short18.transform.Find("Panel/Cards/Card Item").GetComponent<UICardItem>(), [Gold30], "Sold out");
        // No hover handler and no shortfall label for a merchant not opened by a forge, an offer
        // with two costs, or an extra "Sold out" button, even on the short18 merchant.
        foreach (var button in new[] { elsewhere.transform.Find("Panel/BuyButtons/Buy"), several.transform.Find("Panel/BuyButtons/Buy"), locked }) {
            Assert.Null(button.GetComponent<IPointerEnterHandler>());
            Assert.Null(button.Find("Cursed Equipment Shortfall"));
        }
    }

    [Fact]
    public void WithAGamepadTheMerchantSelectsTheTargetedBuyButtonOnce() {
        var events = EventSystem.current;
        var gamepad = GamepadManager.Instance;
        GameObject Listed() {
            var button = Forge(Cursed(Catalog.Quarrel), Gold30).transform.Find("Panel/BuyButtons/Buy").gameObject;
            // Asks GamepadManager to select the new offer's Buy button, passing false.
            gamepad.SetGameObjectToSelect(button, false);
            return button;
        }

        var first = Listed();
        Engine.Frame(.1f);
        // Without a gamepad in use, the queued button is not selected even after a frame.
        Assert.Null(events.currentSelectedGameObject);
        gamepad.gamepadInUse = true;
        try {
            Engine.Frame(.1f);
            Assert.Same(first, events.currentSelectedGameObject);
            events.SetSelectedGameObject(null);
            Engine.Frame(.1f);
            // The request is used once: after the selection is cleared, later frames do not select
            // the button again.
            Assert.Null(events.currentSelectedGameObject);

            var chosen = new GameObject("Chosen");
            events.SetSelectedGameObject(chosen);
            Listed();
            Engine.Frame(.1f);
            // A new listing must not take selection away from an object that is already selected.
            Assert.Same(chosen, events.currentSelectedGameObject);
        } finally {
            gamepad.gamepadInUse = false;
            events.SetSelectedGameObject(null);
        }
    }
}
