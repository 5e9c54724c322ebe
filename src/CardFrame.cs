/*
 * Decorates cards of cursed items with overlay art, a sigil, an icon field, a tinted ribbon and
 * extra description padding. One Trim of created images is built per card on its first cursed Init
 * and reused, and an active clip object is what marks a card as currently decorated. Around each
 * Init the prefix restores the card's native look and the postfix decorates again if the new item
 * is cursed, so a recycled card keeps no stale trim. Focus changes and the shop hooks then keep
 * the clip matched to the sprite the card shows.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CursedEquipment;

[HarmonyPatch]
internal static class CardFrame {
    /// <summary>
    /// Holds the created images, the card values that decoration overwrites so Reset can restore
    /// them, the sprites to switch between, and the shop display flags.
    /// </summary>
    sealed class Trim {
        internal Image Surface, Clip, IconField, Sigil, Ribbon, Banner;
        internal Color BannerColor;
        internal Vector4 DescriptionMargin;
        internal Sprite NativeSprite, DefaultSprite, HighlightSprite;
        internal bool PricedOffer, BuyFocused;
    }
    static readonly ConditionalWeakTable<UICardItem, Trim> trims = new();
    /// <summary>
    /// Matches a sign, digits and a percent sign, as in "+40%" or "-15%".
    /// </summary>
    static readonly Regex signedPercent = new(@"[+-][0-9]+%");
    static Sprite frame, iconField, sigil, ribbon;
    [HarmonyPrefix, HarmonyPatch(typeof(UICardItem), nameof(UICardItem.Init))]
    static void Reset(UICardItem __instance, TMPro.TextMeshProUGUI ___description) {
        if (!trims.TryGetValue(__instance, out var trim) || !trim.Clip.gameObject.activeSelf) return;
        trim.Surface.sprite = trim.NativeSprite; trim.PricedOffer = false; trim.BuyFocused = false; trim.Clip.gameObject.SetActive(false);
        if (trim.IconField) trim.IconField.gameObject.SetActive(false);
        trim.Sigil.gameObject.SetActive(false);
        // The banner is only found together with the ribbon, so its color is restored under the
        // same check.
        if (trim.Ribbon) { trim.Ribbon.gameObject.SetActive(false); trim.Banner.color = trim.BannerColor; }
        ___description.margin = trim.DescriptionMargin;
    }
    [HarmonyPostfix, HarmonyPatch(typeof(UICardItem), nameof(UICardItem.Init))]
    static void Apply(UICardItem __instance, Item item, Image ___card, TMPro.TextMeshProUGUI ___title, TMPro.TextMeshProUGUI ___description, Sprite ___spriteCardDefault, Sprite ___spriteCardHighlight) {
        if (!Catalog.IsCursed(item) || !___card) return;
        var trim = trims.GetValue(__instance, _ => CreateTrim(___card, ___title));
        // Sprites are captured after the original Init has set them; the default falls back to
        // this one when the card has no default sprite.
        trim.NativeSprite = ___card.sprite;
        trim.DefaultSprite = ___spriteCardDefault ? ___spriteCardDefault : trim.NativeSprite;
        trim.HighlightSprite = ___spriteCardHighlight;
        if (trim.IconField) { trim.IconField.color = Color.white; trim.IconField.gameObject.SetActive(true); }
        trim.Sigil.gameObject.SetActive(true);
        if (trim.Ribbon) {
            // The original color is saved before the per-channel tint so Reset can undo it
            // exactly.
            trim.BannerColor = trim.Banner.color;
            trim.Banner.color *= new Color(.67f, .68f, .92f);
            trim.Ribbon.gameObject.SetActive(true);
        }
        trim.DescriptionMargin = ___description.margin;
        // One card unit on each axis expressed in the description's local units, so the padding
        // keeps its size on the card whatever scaling lies between them; with a scale of 2 the
        // left margin grows by 16.
        var scale = ___description.rectTransform.InverseTransformVector(___card.rectTransform.TransformVector(new Vector3(1, 1)));
        ___description.margin += new Vector4(8 * scale.x, 2 * scale.y, 12 * scale.x, 6 * scale.y);
        // The nobr tag stops TextMeshPro from splitting a value such as "+10%" across lines in the
        // narrowed text area.
        ___description.text = signedPercent.Replace(___description.text, "<nobr>$0</nobr>");
        CopyShape(___card, trim.Clip);
        trim.Clip.gameObject.SetActive(true);
    }
    [HarmonyPostfix, HarmonyPatch(typeof(UICardItem), nameof(UICardItem.OnEnter))]
    static void Hover(UICardItem __instance, Image ___card) => Change(__instance, ___card);
    [HarmonyPostfix, HarmonyPatch(typeof(UICardItem), nameof(UICardItem.OnSelect))]
    static void Select(UICardItem __instance, Image ___card) => Change(__instance, ___card);
    [HarmonyPostfix, HarmonyPatch(typeof(UICardItem), nameof(UICardItem.OnDeselect))]
    static void Deselect(UICardItem __instance, Image ___card) => Change(__instance, ___card);
    /// <summary>
    /// Keeps NativeSprite current after the card swaps its own sprite on focus changes, then
    /// refreshes the clip.
    /// </summary>
    static void Change(UICardItem card, Image surface) {
        if (trims.TryGetValue(card, out var trim) && trim.Clip.gameObject.activeSelf) {
            trim.NativeSprite = surface.sprite; RenderFocus(trim);
        }
    }
    /// <summary>
    /// Returns whether the card is decorated; an unaffordable offer gets a grey icon field, which
    /// Apply sets back to white on the next decoration.
    /// </summary>
    internal static bool ShowAsPricedOffer(UICardItem card, bool unaffordable) {
        if (!trims.TryGetValue(card, out var trim) || !trim.Clip.gameObject.activeSelf) return false;
        trim.PricedOffer = true;
        if (unaffordable && trim.IconField) trim.IconField.color = new Color(.78f, .78f, .78f);
        RenderFocus(trim);
        return true;
    }
    internal static void SetBuyFocus(UICardItem card, bool focused) {
        // Repeated calls with the same focus do nothing.
        if (!card || !trims.TryGetValue(card, out var trim) || !trim.Clip.gameObject.activeSelf
            || trim.BuyFocused == focused) return;
        trim.BuyFocused = focused;
        RenderFocus(trim);
    }
    static void RenderFocus(Trim trim) {
        // Only priced offers swap the card sprite: the highlight when buy-focused and one exists,
        // else the default.
        if (trim.PricedOffer) trim.Surface.sprite = trim.BuyFocused && trim.HighlightSprite
            ? trim.HighlightSprite : trim.DefaultSprite;
        CopyShape(trim.Surface, trim.Clip);
    }
    /// <summary>
    /// Matches the clip's sprite and fill settings to the card so the mask cuts the art to the
    /// card's visible outline.
    /// </summary>
    static void CopyShape(Image surface, Image clip) {
        clip.sprite = surface.overrideSprite; clip.type = surface.type;
        clip.fillCenter = surface.fillCenter;
        clip.pixelsPerUnitMultiplier = surface.pixelsPerUnitMultiplier;
        clip.preserveAspect = surface.preserveAspect;
        clip.useSpriteMesh = surface.useSpriteMesh;
        clip.fillMethod = surface.fillMethod; clip.fillOrigin = surface.fillOrigin;
        clip.fillClockwise = surface.fillClockwise;
        clip.fillAmount = surface.fillAmount;
    }
    static Trim CreateTrim(Image surface, TMPro.TextMeshProUGUI title) {
        var clip = CreateImage("Cursed Equipment Clip", surface.rectTransform);
        // As first child it draws before the card's other children, so the trim sits under the
        // icon and text.
        clip.transform.SetAsFirstSibling();
        // The clip's own graphic only shapes the mask and is not drawn.
        clip.gameObject.AddComponent<Mask>().showMaskGraphic = false;
        // Each shared sprite is loaded once and cached in a static field for all cards.
        CreateImage("Cursed Equipment Art", clip.rectTransform).sprite = frame ??= Catalog.LoadSprite("frames", "shared-trim");
        var trim = new Trim { Surface = surface, Clip = clip };
        // The icon field is added only when the card has a child named BG.
        if (surface.transform.Find("BG") is RectTransform background) {
            trim.IconField = CreateImage("Cursed Equipment Icon Field", background);
            trim.IconField.sprite = iconField ??= Catalog.LoadSprite("frames", "shared-icon-field");
        }
        trim.Sigil = CreateImage("Cursed Equipment Sigil", surface.rectTransform,
            new Vector2(.81f, .76f), new Vector2(.90f, .85f));
        trim.Sigil.sprite = sigil ??= Catalog.LoadSprite("frames", "shared-sigil");
        // The ribbon needs the title's parent to carry an Image, which becomes the tinted banner;
        // placed first so it draws behind the title.
        if (title && title.transform.parent is RectTransform banner && banner.TryGetComponent(out trim.Banner)) {
            trim.Ribbon = CreateImage("Cursed Equipment Ribbon", banner,
                new Vector2(.025f, .355f), new Vector2(.975f, .786f));
            trim.Ribbon.sprite = ribbon ??= Catalog.LoadSprite("frames", "shared-banner");
            trim.Ribbon.transform.SetAsFirstSibling();
        }
        return trim;
    }
    static Image CreateImage(string name, RectTransform parent)
        => CreateImage(name, parent, Vector2.zero, Vector2.one);
    static Image CreateImage(string name, RectTransform parent, Vector2 from, Vector2 to) {
        var image = new GameObject(name, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        var rect = image.rectTransform;
        // Parented without keeping world position, then stretched over the anchor box with zero
        // offsets, so it fills exactly that fraction of the parent.
        rect.SetParent(parent, false);
        rect.pivot = parent.pivot;
        rect.anchorMin = from; rect.anchorMax = to;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        // Overlays are not raycast targets, so they never take pointer events from the card.
        image.raycastTarget = false;
        return image;
    }
}
