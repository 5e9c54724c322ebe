/*
 * A BepInEx plugin that uses Harmony patches to add shop UI behaviour for cursed items, delayed
 * and boosted heals for units wearing Catalog.Cup, per-attacker damage scaling against monsters,
 * and wider projectile target circles with weaker damage for wearers of Catalog.Glass. Awake
 * applies every patch in the assembly and registers the catalog. Update copies Time.time into
 * Arsenal.Now and then drains Chalice's heal queue each frame. Chalice keeps a static heal queue,
 * which patches on death, unregistering, item changes and save loading prune. Mirror keeps a weak
 * per-monster set of attacker identifiers. Spellglass and CircleDelivery share the thread-static
 * CircleDelivery.Current to mark which damage effect is being delivered through a widened circle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Clickable;
using SuperFantasyKingdom.Projectile;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CursedEquipment;

[BepInPlugin("calsatro.sfk.cursedequipment", "Cursed Equipment", "0.2.8")]
public sealed class Plugin : BaseUnityPlugin
{
    private Harmony? patches;

    private void Awake()
    {
        string version = Application.version;
        // A version that fails to parse, or is newer than the last tested one, only logs a
        // warning, and loading continues.
        if (!Version.TryParse(version, out Version? sfk) || sfk > new Version("0.8.071")) Logger.LogWarning($"Super Fantasy Kingdom {version} is untested for this mod. Last tested on 0.8.071. If you encounter an issue while playing with this mod, report it at https://issues.example/cursed-equipment/issues");

        patches = new("calsatro.sfk.cursedequipment");
        try
        {
            patches.PatchAll(typeof(Plugin).Assembly);
            if (AddressablesManager.Instance != null) Catalog.Register(AddressablesManager.Instance);
            Logger.LogInfo($"Cursed Equipment {Info.Metadata.Version} loaded.");
        }
        catch
        {
            patches.UnpatchSelf();
            throw;
        }
    }

    private void Update()
    {
        // Arsenal.Now is set before Chalice.Tick, so both see the same frame time.
        Arsenal.Now = Time.time;
        Chalice.Tick(Arsenal.Now);
    }

    private void OnDestroy()
    {
        Chalice.Clear();
        patches?.UnpatchSelf();
    }
}

/// <summary>
/// The postfix runs after each AddItem. Only a cursed item with at least one cost arms a ShopFocus
/// on the merchant overlay, and that component then makes a single gamepad selection attempt.
/// </summary>
[HarmonyPatch(typeof(UIOverlayMerchant), nameof(UIOverlayMerchant.AddItem))]
internal sealed class ShopFocus : MonoBehaviour
{
    private Transform? purchases;

    private static void Postfix(UIOverlayMerchant __instance, Item item, ResourceAmount[] costs)
    {
        if (costs == null || costs.Length == 0 || !Catalog.IsCursed(item)) return;

        // Reusing an existing component keeps repeated AddItem calls from stacking several
        // ShopFocus instances on one overlay.
        ShopFocus focus = __instance.GetComponent<ShopFocus>() ?? __instance.gameObject.AddComponent<ShopFocus>();
        focus.purchases = __instance.transform.Find("Panel/BuyButtons");
        // Re-enabling rearms the one-shot LateUpdate, even if an earlier attempt already disabled
        // it.
        focus.enabled = true;
    }

    private void LateUpdate()
    {
        GamepadManager? gamepad = GamepadManager.Instance;
        EventSystem? events = EventSystem.current;
        // Returning while still enabled makes the check retry every frame until the gamepad is in
        // use and the buy panel is visible.
        if (gamepad == null || !gamepad.IsGamepadInUse() || events == null || purchases == null || !purchases.gameObject.activeInHierarchy) return;

        GameObject? target = gamepad.GetGameObjectToSelect();
        if (target == null || !target.transform.IsChildOf(purchases)) return;

        var option = target.GetComponent<Button>();
        if (option == null || !option.isActiveAndEnabled || !option.IsInteractable()) return;
        // A selection is forced only when nothing is selected yet. The component disables itself
        // once a usable buy button is found, whether or not it selected it.
        if (!events.currentSelectedGameObject) gamepad.SetGameObjectToSelect(target, true);
        enabled = false;
    }

    private void OnDisable() => enabled = false;
}

[HarmonyPatch(typeof(UIOverlayMerchant), nameof(UIOverlayMerchant.AddBuyButton))]
internal sealed class OfferFeedback :
    MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, ISelectHandler, IDeselectHandler
{
    private Button? buy;
    private UICardItem? card;
    private Image? edge;
    private bool hovered;
    private bool pressed;
    private bool keyboardSelected;
    private bool pointerSelected;

    /// <summary>
    /// Feedback is attached only for forge purchase callbacks on UICardItem cards that are active
    /// (no inactive reason) and have exactly one positive cost.
    /// </summary>
    private static void Postfix(UICard spawned, ResourceAmount[] costs, string? inactiveReason,
        Action<int, ResourceAmount[]>? ___m_Callback, Transform? __result)
    {
        if (___m_Callback?.Target is not BuildingForge || spawned is not UICardItem card || !__result ||
            inactiveReason != null || costs is not { Length: 1 } || costs[0].amount <= 0 ||
            !ResourceManager.Instance) return;

        ResourceAmount cost = costs[0];
        bool unaffordable = !ResourceManager.Instance.CanBeBuilt(costs);
        var button = __result.GetComponent<Button>();
        // If CardFrame.ShowAsPricedOffer returns false, no shortfall text or feedback component is
        // added.
        if (!button || !CardFrame.ShowAsPricedOffer(card, unaffordable)) return;
        if (unaffordable)
        {
            // For example, a cost of 10 with 4 available gives missing = 6, shown as "Need 6
            // more".
            int missing = cost.amount - ResourceManager.Instance.GetResourceAvailableAmount(cost.type, true);
            ShowShortfall(button, missing);
        }

        var feedback = button.gameObject.AddComponent<OfferFeedback>();
        feedback.card = card;
        feedback.buy = button;
        feedback.edge = CreateEdge(button);
    }

    private static Image? CreateEdge(Button button)
    {
        // The outline reuses the button's selected sprite as a hollow sliced frame. Without a
        // button image, a selected sprite, or a nine-slice border on that sprite there is nothing
        // to outline, so null is returned.
        if (!button.image || !button.spriteState.selectedSprite || button.spriteState.selectedSprite.border == Vector4.zero) return null;

        var go = new GameObject("Cursed Equipment Buy Edge",
            typeof(RectTransform), typeof(LayoutElement), typeof(Image));
        // The edge starts hidden; LateUpdate shows it only while the button is focused.
        go.SetActive(false);
        go.GetComponent<LayoutElement>().ignoreLayout = true;
        var image = go.GetComponent<Image>();
        image.sprite = button.spriteState.selectedSprite;
        image.type = Image.Type.Sliced;
        image.fillCenter = false;
        image.pixelsPerUnitMultiplier = button.image.pixelsPerUnitMultiplier;
        image.raycastTarget = false;

        RectTransform rect = image.rectTransform;
        rect.SetParent(button.image.rectTransform, false);
        // As the first child stretched over the button image, the edge renders before the image's
        // other children and matches its size.
        rect.SetAsFirstSibling();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        return image;
    }

    private static void ShowShortfall(Button button, int missing)
    {
        // The shortfall label copies its font from the button's "Amount" label, so without that
        // label, or with nothing missing, nothing is added.
        if (button.transform.Find("Amount")?.GetComponent<TextMeshProUGUI>() is not { } existing || missing <= 0) return;

        var go = new GameObject("Cursed Equipment Shortfall", typeof(RectTransform), typeof(LayoutElement), typeof(TextMeshProUGUI));
        go.GetComponent<LayoutElement>().ignoreLayout = true;
        var text = go.GetComponent<TextMeshProUGUI>();
        RectTransform rect = text.rectTransform;
        rect.SetParent(button.transform, false);
        // The anchors widen the label 12% past each side of the button and place it below the
        // button, from 57% to 4% of its height under its bottom edge.
        rect.anchorMin = new(-0.12f, -0.57f);
        rect.anchorMax = new(1.12f, -0.04f);
        rect.offsetMin = rect.offsetMax = Vector2.zero;

        text.font = existing.font;
        text.fontSharedMaterial = existing.fontSharedMaterial;
        text.fontSize = existing.fontSize * 0.72f;
        text.alignment = TextAlignmentOptions.Center;
        text.enableWordWrapping = false;
        text.raycastTarget = false;
        text.color = new Color32(0xff, 0xc5, 0xad, 0xff);
        text.text = $"Need {missing} more";
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        hovered = true;
        // Hovering takes over from keyboard-origin selection, so the highlight follows the mouse.
        keyboardSelected = false;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        hovered = false;
        // Leaving while pressed keeps the selection; OnPointerUp releases it later if the pointer
        // is no longer over the button.
        if (!pressed) ReleasePointerSelection();
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // Only left presses on an interactable button count as pressed.
        if (eventData.button != PointerEventData.InputButton.Left || !buy || !buy.IsInteractable()) return;
        pressed = true;
        keyboardSelected = false;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left) return;
        pressed = false;
        if (!hovered) ReleasePointerSelection();
    }

    public void OnSelect(BaseEventData eventData)
    {
        // AxisEventData marks selection by directional navigation and PointerEventData marks
        // selection by a click; the two flags decide later whether the selection may be dropped.
        keyboardSelected = eventData is AxisEventData;
        pointerSelected = eventData is PointerEventData;
    }

    public void OnDeselect(BaseEventData eventData)
    {
        keyboardSelected = false;
        pointerSelected = false;
    }

    /// <summary>
    /// Clears the selection only when this button holds it because of a pointer and no gamepad is
    /// in use, so a mouse click leaves no lingering highlight while navigation selection stays.
    /// </summary>
    private void ReleasePointerSelection()
    {
        EventSystem? events = EventSystem.current;
        GamepadManager? gamepad = GamepadManager.Instance;
        if (pointerSelected && events && events.currentSelectedGameObject == gameObject &&
            (!gamepad || !gamepad.IsGamepadInUse())) events.SetSelectedGameObject(null);
    }

    private void LateUpdate()
    {
        GamepadManager? gamepad = GamepadManager.Instance;
        EventSystem? events = EventSystem.current;
        bool selected = events && events.currentSelectedGameObject == gameObject;
        // With a gamepad in use, focus equals selection. Otherwise it is hover, press, or
        // navigation selection. In every case the button must be active and interactable.
        bool focused = buy && buy!.isActiveAndEnabled && buy.IsInteractable() && (gamepad && gamepad.IsGamepadInUse() ? selected :
            hovered || pressed || (selected && keyboardSelected));
        // The edge's active state is touched only when it differs from the desired one.
        if (edge && edge!.gameObject.activeSelf != focused) edge.gameObject.SetActive(focused);
        CardFrame.SetBuyFocus(card, focused);
    }

    private void OnDisable()
    {
        // Resetting all flags means the button starts unfocused when it is enabled again.
        hovered = pressed = keyboardSelected = pointerSelected = false;
        if (edge) edge!.gameObject.SetActive(false);
        CardFrame.SetBuyFocus(card, false);
    }
}

[HarmonyPatch]
internal static class Chalice
{
    /// <summary>
    /// A queued heal: the target health component, the already-boosted heal and the time it is due.
    /// </summary>
    private struct Pending
    {
        internal UnitHealth Health;
        internal Heal Heal;
        internal float Due;
    }

    /// <summary>
    /// Marks the health currently receiving a queued heal, so the prefix lets that one call reach
    /// the original method instead of queueing it again.
    /// </summary>
    private static UnitHealth? delivering;
    private static readonly List<Pending> Queue = [];

    [HarmonyPatch(typeof(UnitHealth), nameof(UnitHealth.ReceiveHeal))]
    [HarmonyPrefix]
    private static bool Receive(UnitHealth __instance, Heal heal, ref float __result) =>
        ReceiveAt(__instance, heal, Time.time, ref __result);

    internal static bool ReceiveAt(UnitHealth health, Heal heal, float now, ref float result)
    {
        // The pass-through flag is consumed here, and Tick's finally also clears it, so it never
        // lingers past one delivery.
        if (ReferenceEquals(delivering, health)) { delivering = null; return true; }
        if (!CanDelay(health, heal)) return true;
        Enqueue(health, heal, now);
        // Returning false skips the original ReceiveHeal, and the caller sees 0 healed for now.
        result = 0f;
        return false;
    }

    /// <summary>
    /// Only positive Health or PercentageMax heals on a living unit with hitpoints above zero whose
    /// entity wears Catalog.Cup are delayed.
    /// </summary>
    internal static bool CanDelay(UnitHealth health, Heal heal) => heal.healAmount > 0f &&
        heal.healType is HealType.Health or HealType.PercentageMax && health.IsAlive() && health.GetHitpoints() > 0f &&
        Catalog.Wears(health.GetEntity(), Catalog.Cup);

    internal static void Enqueue(UnitHealth health, Heal heal, float now)
    {
        // For example, a 20-point heal is queued as 30 and arrives 3 seconds later.
        heal.healAmount *= 1.5f;
        // With a fixed delay and a non-decreasing now, as Time.time gives, entries stay ordered by
        // Due, which lets Tick stop at the first entry that is not yet due.
        Queue.Add(new Pending { Health = health, Heal = heal, Due = now + 3f });
    }

    internal static void Tick(float now)
    {
        while (Queue.Count > 0 && Queue[0].Due <= now)
        {
            Pending pending = Queue[0];
            Queue.RemoveAt(0);
            UnitHealth health = pending.Health;
            Entity entity = health.GetEntity();
            // An entry is dropped when its health no longer belongs to its entity or no longer
            // qualifies, so the unit must still be alive and still wear the cup when the heal
            // lands.
            if (entity == null || !ReferenceEquals(entity.GetHealth(), health) || !CanDelay(health, pending.Heal)) continue;

            delivering = health;
            try
            {
                // This call passes through the Receive prefix, which sees delivering and lets the
                // original heal run.
                health.ReceiveHeal(pending.Heal);
            }
            finally
            {
                delivering = null;
            }
        }
    }

    [HarmonyPatch(typeof(UnitHealth), nameof(UnitHealth.Death))]
    [HarmonyPrefix]
    private static void Death(UnitHealth __instance) => Cancel(__instance);

    [HarmonyPatch(typeof(UnitBase), nameof(UnitBase.Unregister))]
    [HarmonyPrefix]
    private static void Unregister(UnitBase __instance) => Cancel(__instance.GetHealth());

    [HarmonyPatch(typeof(Entity), nameof(Entity.RemoveItem))]
    [HarmonyPrefix]
    private static void Remove(Entity __instance, int index)
    {
        List<string> items = __instance.GetItems();
        // Heals are cancelled only when the last Cup copy is removed. For example, removing index
        // 0 from [Cup, Sword, Cup] finds the first copy at 0 and the last at 2, so the heals stay
        // queued.
        if (items[index] == Catalog.Cup && items.IndexOf(Catalog.Cup) == items.LastIndexOf(Catalog.Cup)) Cancel(__instance.GetHealth());
    }

    [HarmonyPatch(typeof(Entity), nameof(Entity.SetItems))]
    [HarmonyPrefix]
    private static void Replace(Entity __instance, List<string> items)
    {
        // A null item list, or one without the cup, cancels that unit's queued heals.
        if (Queue.Count > 0 && items?.Contains(Catalog.Cup) != true) Cancel(__instance.GetHealth());
    }

    private static void Cancel(IHealth? health)
    {
        if (Queue.Count == 0) return;
        // Matching is by reference, so only entries for this exact health component are removed.
        Queue.RemoveAll(pending => ReferenceEquals(pending.Health, health));
    }

    /// <summary>
    /// Clearing on load keeps heals queued in one session from landing in another.
    /// </summary>
    [HarmonyPatch(typeof(GameDataManager), nameof(GameDataManager.Load))]
    [HarmonyPrefix]
    internal static void Clear() => Queue.Clear();
}

[HarmonyPatch(typeof(Health), nameof(Health.ReceiveDamage))]
internal static class Mirror
{
    /// <summary>
    /// Monsters are weakly keyed, so a monster's attacker history goes away with it; each set
    /// records attacker identifiers that have already hit that monster.
    /// </summary>
    private static readonly ConditionalWeakTable<MonsterBaseHealth, HashSet<int>> History = new();

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
    {
        var instructions = source.ToList();
        var identifier = AccessTools.Method(typeof(Entity), nameof(Entity.GetIdentifier));
        // The insertion point is the instruction just before the sole call to
        // Entity.GetIdentifier. The surrounding opcode checks throw when the method body has a
        // different shape, which makes Awake unpatch and rethrow.
        int epilogue = instructions.FindIndex(op => op.Calls(identifier)) - 1;
        if (epilogue < 5 || instructions[epilogue - 5].opcode != OpCodes.Ldloc_2 ||
            instructions[epilogue - 1].opcode != OpCodes.Ret ||
            instructions[epilogue - 3].opcode != OpCodes.Bgt_Un && instructions[epilogue - 3].opcode != OpCodes.Bgt_Un_S ||
            instructions.Count(op => op.Calls(identifier)) != 1) throw new InvalidOperationException("Unexpected health damage branch.");

        // The inserted code passes this, the damage argument and local 2 to Scale, then stores the
        // result back into local 2. The moved labels make jumps to this point run Scale as well.
        instructions.InsertRange(epilogue,
        [
            new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instructions[epilogue]),
            new(OpCodes.Ldarg_1),
            new(OpCodes.Ldloc_2),
            CodeInstruction.Call(typeof(Mirror), nameof(Scale)),
            new(OpCodes.Stloc_2)
        ]);
        return instructions;
    }

    internal static float Scale(Health health, Damage dmg, float takeDamage)
    {
        // Non-monster targets, non-unit origins, non-positive damage and monsters at zero
        // hitpoints pass through unchanged and are not recorded.
        if (health is not MonsterBaseHealth monster || dmg.origin is not UnitBase attacker ||
            takeDamage <= 0f || monster.GetHitpoints() == 0f) return takeDamage;
        // Add returns true only for this attacker identifier's first hit on this monster.
        bool first = History.GetOrCreateValue(monster).Add(attacker.GetIdentifier());

        // A Mirror wearer's 40 damage becomes 80 on the first hit and 30 afterwards.
        // Arsenal.ScaleHit then applies to every counted hit.
        float amount = Catalog.Wears(attacker, Catalog.Mirror) ? takeDamage * (first ? 2f : 0.75f) : takeDamage;
        return Arsenal.ScaleHit(monster, attacker, dmg.isStatus, amount);
    }
}

[HarmonyPatch]
internal static class Spellglass
{
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ProjectileActionFindTargets), nameof(ProjectileActionFindTargets.Trigger));
        yield return AccessTools.Method(typeof(ProjectileSActionFindTargets), nameof(ProjectileSActionFindTargets.Trigger));
    }

    /// <summary>
    /// Wraps a damage effect so that CircleDelivery.Current names it for the duration of Apply. The
    /// previous value is restored afterwards, which keeps nested applications correct.
    /// </summary>
    private sealed class CircleDamage : CombatEffect
    {
        private readonly CombatEffect source;

        internal CircleDamage(CombatEffect source)
        {
            this.source = source;
            this.originRequirements = source.originRequirements;
            this.targetRequirements = source.targetRequirements;
        }

        public override void Apply(List<Entity> targets, Entity target, AbilityBase origin, int originIdentifier,
            Entity self, StatContainer stats, float amount, Transform position = null)
        {
            CombatEffect? effect = CircleDelivery.Current;
            CircleDelivery.Current = source;
            try { source.Apply(targets, target, origin, originIdentifier, self, stats, amount, position); }
            finally { CircleDelivery.Current = effect; }
        }
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator,
        System.Reflection.MethodBase original)
    {
        System.Reflection.FieldInfo effects = AccessTools.Field(original.DeclaringType!, nameof(ProjectileActionFindTargets.combatEffects));
        System.Reflection.FieldInfo radius = AccessTools.Field(original.DeclaringType!, nameof(ProjectileActionFindTargets.radius));
        var hit = AccessTools.Method(typeof(ProjectileBase), nameof(ProjectileBase.Hit));
        var scoped = generator.DeclareLocal(typeof(List<CombatEffect>));

        // The prologue computes the circle-specific effect list once per Trigger, from the
        // projectile argument and this action's combatEffects, and stores it in a new local.
        yield return new(OpCodes.Ldarg_1);
        yield return new(OpCodes.Ldarg_0);
        yield return new(OpCodes.Ldfld, effects);
        yield return CodeInstruction.Call(typeof(Spellglass), nameof(ForCircle));
        yield return new(OpCodes.Stloc, scoped);

        int radii = 0, hits = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(hit))
            {
                // Hit's arguments are already on the stack; pushing the scoped list and calling
                // the static CircleHit consumes them in the same order plus one.
                yield return new CodeInstruction(OpCodes.Ldloc, scoped).MoveLabelsFrom(instruction);
                yield return CodeInstruction.Call(typeof(Spellglass), nameof(CircleHit));
                hits++;
                continue;
            }

            yield return instruction;
            if (instruction.LoadsField(radius))
            {
                yield return new CodeInstruction(OpCodes.Ldloc, scoped);
                // Each load of the radius field is passed through Radius, so every use of the
                // radius is widened consistently.
                yield return CodeInstruction.Call(typeof(Spellglass), nameof(Radius));
                radii++;
            }
        }
        // At least one radius load and exactly one Hit call are required, otherwise patching
        // fails.
        if (radii == 0 || hits != 1) throw new InvalidOperationException($"Unexpected circle query in {original}");
    }

    internal static List<CombatEffect>? ForCircle(ProjectileBase projectile, List<CombatEffect>? overrides)
    {
        if (!Catalog.Wears(projectile.GetOriginEntity(), Catalog.Glass)) return null;
        // A null result means the origin does not wear Glass or no damage effect was found, and
        // Radius and CircleHit then leave the query unchanged. Non-empty overrides take precedence
        // over the projectile's own effects.
        return WrapDamage(overrides is { Count: > 0 } ? overrides : projectile.combatEffects);
    }

    internal static List<CombatEffect>? WrapDamage(List<CombatEffect>? effects)
    {
        List<CombatEffect>? wrapped = null;
        if (effects == null) return null;

        for (int i = 0; i < effects.Count; i++)
        {
            CombatEffect original = effects[i];
            if (original is not CombatEffectDamage and not CombatEffectRealDamage) continue;
            // The list is copied only when the first damage effect is found, so a list without
            // damage effects is never copied.
            wrapped ??= [.. effects];
            wrapped[i] = new CircleDamage(original);
        }
        return wrapped;
    }

    /// <summary>
    /// For example, a radius of 5 becomes 7 for a Glass wearer.
    /// </summary>
    internal static float Radius(float radius, List<CombatEffect>? scoped) =>
        scoped == null ? radius : radius * 1.4f;

    private static void CircleHit(ProjectileBase projectile, Entity target, List<CombatEffect> effects,
        bool setTarget, List<CombatEffect>? scoped) =>
        projectile.Hit(target, scoped ?? effects, setTarget);
}

[HarmonyPatch]
internal static class CircleDelivery
{
    [ThreadStatic]
    internal static CombatEffect? Current;

    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(CombatEffectDamage), nameof(CombatEffectDamage.Trigger));
        yield return AccessTools.Method(typeof(CombatEffectRealDamage), nameof(CombatEffectRealDamage.Trigger));
    }

    /// <summary>
    /// Replaces the single IHealth.ReceiveDamage call with Receive, adding the effect itself
    /// (argument 0) as the last parameter.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var receive = AccessTools.Method(typeof(IHealth), nameof(IHealth.ReceiveDamage));
        int calls = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (!instruction.Calls(receive)) { yield return instruction; continue; }

            yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction);
            yield return CodeInstruction.Call(typeof(CircleDelivery), nameof(Receive));
            calls++;
        }
        if (calls != 1) throw new InvalidOperationException("Unexpected damage delivery signature.");
    }

    internal static float Receive(IHealth health, Damage damage, bool direct, bool trueDamage, CombatEffect source)
    {
        CombatEffect? delivery = Current;
        // Damage from the effect that is currently being delivered through a widened circle is cut
        // to 80%, so 50 becomes 40.
        if (ReferenceEquals(delivery, source)) damage.damageAmount *= 0.8f;
        // Current is cleared during the damage call, so effects triggered by the hit itself are
        // not reduced. The finally restores it afterwards.
        Current = null;
        try { return health.ReceiveDamage(damage, direct, trueDamage); }
        finally { Current = delivery; }
    }
}
