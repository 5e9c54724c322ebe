/*
 * Harmony hooks and helpers that rescale combat numbers for units wearing particular items:
 * outgoing damage in ScaleHit, damage taken and heals received in two prefixes, and a burn on
 * every fourth hit in a postfix. Per-unit state and per-monster hit times sit in weak tables keyed
 * by the game objects, so entries go away with them. All timing windows compare against Now, which
 * this class only reads, and both tables are replaced whenever game data loads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Status;
using UnityEngine;

namespace CursedEquipment;

[HarmonyPatch]
internal static class Arsenal {
    /// <summary>
    /// Per-unit state: the last non-status target and its repeat count, hits counted toward the
    /// next burn, and the end times and day of the last lethal-hit save.
    /// </summary>
    sealed class Wearer {
        internal MonsterBaseHealth PreviousTarget;
        internal int Followups;
        internal int EmberHits;
        internal float HaloBlockUntil, HaloPenaltyUntil;
        internal int HaloDay = -1;
    }
    static ConditionalWeakTable<UnitBase, Wearer> wearers = new();
    static ConditionalWeakTable<MonsterBaseHealth, Dictionary<int, float>> recentHits = new();
    static BurnStatusScriptableObject burn;
    internal static float Now { get; set; }
    internal static float ScaleHit(MonsterBaseHealth target, UnitBase source, bool status, float amount) {
        var state = wearers.GetOrCreateValue(source);
        // The half-damage window is checked before the status test, so it also halves status
        // damage.
        if (Catalog.Wears(source, Catalog.Halo) && Now < state.HaloPenaltyUntil) amount *= .5f;
        // Status damage stops here, skipping the hit log, target tracking and every later
        // multiplier.
        if (status) return amount;
        var hits = recentHits.GetOrCreateValue(target);
        int id = source.GetIdentifier();
        // Another source's hit within the last 2 seconds gives 0.85, otherwise 1.4; the check runs
        // before this hit is logged.
        if (Catalog.Wears(source, Catalog.Lantern))
            amount *= hits.Any(hit => hit.Key != id && Now - hit.Value < 2f) ? .85f : 1.4f;
        hits[id] = Now;
        float multiplier = 1;
        // Repeat tracking runs for every non-status hit, worn or not. Example: the first hit ever
        // gives 1, the next on the same monster 1.1, the sixth and later 1.5 as Followups caps at
        // 5, and switching monsters gives 0.7 and restarts the count.
        if (ReferenceEquals(state.PreviousTarget, target)) {
            state.Followups = Math.Min(5, state.Followups + 1);
            multiplier += .1f * state.Followups;
        } else {
            if (state.PreviousTarget != null) multiplier = .7f;
            state.PreviousTarget = target; state.Followups = 0;
        }
        if (Catalog.Wears(source, Catalog.Fang)) amount *= multiplier;
        // A health reading below 0.2 gives 1.6, any other gives 0.85.
        if (Catalog.Wears(source, Catalog.Quarrel))
            amount *= target.GetHealthPercentageAbs() < .2f ? 1.6f : .85f;
        return amount;
    }
    [HarmonyPrefix, HarmonyPatch(typeof(Health), nameof(Health.TakeHealthDamage))]
    static bool ProtectWearer(Health __instance, ref float takeDamage, ref float __result) {
        // Only living unit health taking positive damage is changed; anything else runs the
        // original untouched.
        if (__instance is not UnitHealth health || health.GetEntity() is not UnitBase wearer || health.GetHitpoints() <= 0 || takeDamage <= 0) return true;
        float hp = health.GetHitpoints();
        takeDamage = ReduceHealthDamage(wearer, health, hp, takeDamage);
        if (Catalog.Wears(wearer, Catalog.Halo)) {
            int day = DaytimeManager.Instance == null ? -1 : DaytimeManager.Instance.CurrentDay();
            bool inCombat = CombatManager.Instance != null && CombatManager.Instance.IsCombat();
            takeDamage = ApplyHalo(wearer, hp, takeDamage, day, inCombat);
        }
        // When the damage reaches zero, the original method is skipped and reports 0 damage.
        if (takeDamage > 0) return true;
        __result = 0;
        return false;
    }
    static float ReduceHealthDamage(UnitBase wearer, UnitHealth health, float hp, float amount) {
        if (Catalog.Wears(wearer, Catalog.Plate)) amount *= .7f;
        // Both reductions stack: a wearer of both below half health takes 0.7 × 0.65 = 0.455 of
        // the damage.
        if (Catalog.Wears(wearer, Catalog.Locket) && hp < health.GetMaxHealth() * .5f) amount *= .65f;
        return amount;
    }
    internal static float ApplyHalo(UnitBase wearer, float hp, float amount, int day, bool inCombat) {
        var state = wearers.GetOrCreateValue(wearer);
        // While the block window is open every hit is zeroed, whatever the day or combat state.
        if (Now < state.HaloBlockUntil) return 0;
        // A save needs a known day, combat, a day not used yet, and a hit at least equal to
        // current HP; e.g. 30 HP and a 50 damage hit returns 29, leaving 1 HP.
        if (day < 0 || !inCombat || day == state.HaloDay || amount < hp) return amount;
        state.HaloDay = day;
        state.HaloBlockUntil = Now + 2;
        state.HaloPenaltyUntil = Now + 8;
        return Math.Max(0, hp - 1);
    }
    [HarmonyPrefix, HarmonyPatch(typeof(Health), nameof(Health.ReceiveHeal))]
    static bool LimitHeal(Health __instance, ref Heal heal, ref float __result) {
        if (__instance is not UnitHealth health || heal.healAmount <= 0 || (heal.healType != HealType.NORMAL && heal.healType != HealType.STEAL)) return true;
        var wearer = health.GetEntity();
        if (Catalog.Wears(wearer, Catalog.Plate)) heal.healAmount *= .5f;
        if (!Catalog.Wears(wearer, Catalog.Locket)) return true;
        heal.healAmount = CapHeal(health.GetHitpoints(), health.GetMaxHealth(), heal.healAmount);
        if (heal.healAmount > 0) return true;
        __result = 0;
        return false;
    }
    /// <summary>
    /// With max 100, current 60 and 30 requested, 15 is returned; at 75 or more it returns 0, which
    /// makes LimitHeal skip the heal. A non-positive max leaves the request unchanged.
    /// </summary>
    internal static float CapHeal(float current, float maximum, float requested) =>
        maximum <= 0 ? requested : Math.Min(requested, Math.Max(0, maximum * .75f - current));
    [HarmonyPostfix, HarmonyPatch(typeof(Health), nameof(Health.TakeHealthDamage))]
    static void Emberwake(Health __instance, Damage dmg, float __result) {
        if (__instance is not MonsterBaseHealth target || __result <= 0 || !target.IsAlive() || dmg.isStatus
            || dmg.origin is not UnitBase wearer || !Catalog.Wears(wearer, Catalog.Blade)) return;
        var health = wearer.GetHealth();
        if (health == null || !health.IsAlive() || health.GetHitpoints() <= 0) return;
        var state = wearers.GetOrCreateValue(wearer);
        // The count is per unit, not per monster; only hits that damaged a still-living monster
        // while the unit is alive advance it.
        if (++state.EmberHits != 4) return;
        state.EmberHits = 0;
        float hp = health.GetHitpoints();
        // At 1 HP or less the health cost is skipped, but the burn still applies.
        if (hp > 1) {
            health.SetHitPoints(Math.Max(1, hp - health.GetMaxHealth() * .05f));
            health.SetCurrentHealth(); UnitManager.Instance?.UnitChange(wearer);
        }
        target.GetEntity().GetStatusManager().AddStatus(BurnAsset(), 1, 1, wearer.GetIdentifier(), wearer);
    }
    static BurnStatusScriptableObject BurnAsset() {
        // One burn asset is built lazily and shared by every burn this class applies; it survives
        // the table reset on load.
        if (burn != null) return burn;
        burn = ScriptableObject.CreateInstance<BurnStatusScriptableObject>();
        Traverse.Create(burn).Field("amount").SetValue(1f);
        Traverse.Create(burn).Field("duration").SetValue(4f);
        return burn;
    }
    [HarmonyPrefix, HarmonyPatch(typeof(GameDataManager), nameof(GameDataManager.Load))]
    static void Clear() {
        wearers = new ConditionalWeakTable<UnitBase, Wearer>();
        recentHits = new ConditionalWeakTable<MonsterBaseHealth, Dictionary<int, float>>();
    }
}
