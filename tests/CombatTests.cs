using System.Collections.Generic;
using CursedEquipment;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Projectile;
using UnityEngine;
using Xunit;
using static Tests.Scene;

namespace Tests;

public class CombatTests {
    /// <summary>
    /// xUnit builds a new instance for every test, so this setup runs before each one. PluginObject
    /// is read only for the effect that reading it has.
    /// </summary>
    public CombatTests() {
        _ = PluginObject;
        // Combat stays on for every test unless the test turns it off; the Halo test does so for
        // its last unit.
        CombatManager.Instance.combat = true;
    }

    [Fact]
    public void SpellglassWidensDamagingCirclesAndWeakensTheirDamage() {
        var wearer = Unit(Catalog.Glass);
        var near = Monster();
        var far = Monster();
        var projectile = new GameObject("Bolt", typeof(ProjectileBase)).GetComponent<ProjectileBase>();
        projectile.transform.position = new(500, 0);
        near.transform.position = new(502, 0);
        far.transform.position = new(503, 0);
        projectile.combatEffects.Add(new CombatEffectRealDamage { damage = 10 });
        var action = new ProjectileActionFindTargets { radius = 2.5f, combatEffects = { new CombatEffectDamage { damage = 50 } } };

        projectile.origin = wearer;
        action.Trigger(projectile);
        // With the wearer as origin, the circle also reaches far, beyond 2.5, and both foes lose
        // the same reduced amount.
        Assert.Equal((960f, 960f), (near.GetHealth().GetHitpoints(), far.GetHealth().GetHitpoints()));

        projectile.origin = Unit();
        action.Trigger(projectile);
        // A plain origin keeps the 2.5 radius, so only near takes the full 50: 960 becomes 910.
        Assert.Equal((910f, 960f), (near.GetHealth().GetHitpoints(), far.GetHealth().GetHitpoints()));

        var scripted = ScriptableObject.CreateInstance<ProjectileSActionFindTargets>();
        scripted.radius = 2.5f;
        projectile.origin = wearer;
        // This action has no effects, so it falls back to the projectile's true damage of 10. The
        // wearer widens it too, and cuts it to 8 on both foes (910 to 902, 960 to 952).
        scripted.Trigger(projectile);
        Assert.Equal((902f, 952f), (near.GetHealth().GetHitpoints(), far.GetHealth().GetHitpoints()));
    }

    [Fact]
    public void ChaliceDeliversHalfAgainAsMuchThreeSecondsLate() {
        foreach (var type in new[] { HealType.Health, HealType.PercentageMax }) {
            var unit = Unit(Catalog.Cup);
            unit.GetHealth().SetHitPoints(50);
            // The heal is queued rather than applied, so nothing is healed now. At 2.9 s the unit
            // is still at 50. After 3.1 s it is at 65, which is half again of 10. For
            // PercentageMax the 10 percent of this unit's maximum also came to 10.
            Assert.Equal(0, Heal(unit, 10, type));
            Engine.Frame(2.9f);
            Assert.Equal(50, unit.GetHealth().GetHitpoints());
            Engine.Frame(.2f);
            Assert.Equal(65, unit.GetHealth().GetHitpoints(), 3);
        }
    }

    [Fact]
    public void ChaliceDropsTheQueuedHealWhenTheUnitDiesLeavesOrLosesItsLastChalice() {
        // Each case queues a 10 heal at 50 hit points and then acts before the 3 s delay. Dying
        // and reviving, unregistering, losing the last Cup (even if it is added back) and
        // resetting the item list all drop the heal. Keeping one of two Cups still delivers 15.
        var cases = new (string[] Items, System.Action<UnitBase> Act, float Healed)[] {
            ([Catalog.Cup], unit => { unit.GetHealth().TakeHealthDamage(new Damage(), 100); unit.GetHealth().SetHitPoints(50); }, 0),
            ([Catalog.Cup], unit => unit.Unregister(), 0),
            ([Catalog.Cup], unit => { unit.RemoveItem(0); unit.GetItems().Add(Catalog.Cup); }, 0),
            ([Catalog.Cup, Catalog.Cup], unit => unit.RemoveItem(0), 15),
            ([Catalog.Cup], unit => { unit.SetItems([]); unit.SetItems([Catalog.Cup]); }, 0),
        };
        foreach (var (items, act, healed) in cases) {
            var unit = Unit(items);
            unit.GetHealth().SetHitPoints(50);
            Heal(unit, 10, HealType.Health);
            act(unit);
            Engine.Frame(3.1f);
            Assert.Equal(50 + healed, unit.GetHealth().GetHitpoints(), 3);
        }
    }

    [Fact]
    public void MirrorDoublesTheFirstHitOnEachMonsterAndWeakensTheRest() {
        var monster = Monster();
        var wearer = Unit(Catalog.Mirror);
        // The first hit on this monster doubles 20 to 40 and the next gives 15. A plain unit then
        // deals the full 20. That unit gets only 15 after equipping the Mirror, because this
        // monster's first hit is already spent.
        Assert.Equal(40, Hit(wearer, monster, 20));
        Assert.Equal(15, Hit(wearer, monster, 20));
        var later = Unit();
        Assert.Equal(20, Hit(later, monster, 20));
        later.GetItems().Add(Catalog.Mirror);
        Assert.Equal(15, Hit(later, monster, 20));
    }

    [Fact]
    public void FangRewardsRepeatHitsAndPunishesSwitchingTargets() {
        var wearer = Unit(Catalog.Fang);
        var first = Monster();
        // Each repeat hit on the same foe adds 1 to the 10, stopping at 15. Switching to a new foe
        // then gives 7.
        foreach (float expected in new[] { 10, 11, 12, 13, 14, 15, 15 }) Assert.Equal(expected, Hit(wearer, first, 10), 3);
        Assert.Equal(7, Hit(wearer, Monster(), 10), 3);
    }

    [Fact]
    public void PlateTakesLessHealthDamageAndHalvesNormalHeals() {
        var wearer = Unit(Catalog.Plate);
        wearer.GetHealth().SetMaxHealth(1000);
        // The maximum is raised to 1000 so the 100 hit is not clipped by hit points. The wearer
        // takes 70. NORMAL and STEAL heals of 20 give 10, and a Health heal gives the full 20.
        Assert.Equal(70, Hit(Monster(), wearer, 100), 3);
        Assert.Equal(10, Heal(wearer, 20, HealType.NORMAL), 3);
        Assert.Equal(10, Heal(wearer, 20, HealType.STEAL), 3);
        Assert.Equal(20, Heal(wearer, 20, HealType.Health), 3);
    }

    [Fact]
    public void LanternFavoursTargetsNoOneElseHitInTheLastTwoSeconds() {
        var wearer = Unit(Catalog.Lantern);
        var monster = Monster();
        // An untouched foe takes 14 from 10. A foe another unit has just hit takes 8.5. Once 2.1 s
        // have passed the earlier hit is forgotten and the damage is 14 again.
        Assert.Equal(14, Hit(wearer, Monster(), 10), 3);
        Hit(Unit(), monster, 10);
        Assert.Equal(8.5f, Hit(wearer, monster, 10), 3);
        Engine.Frame(2.1f);
        Assert.Equal(14, Hit(wearer, monster, 10), 3);
    }

    [Fact]
    public void QuarrelFavoursFoesBelowAFifthOfTheirHealth() {
        var wearer = Unit(Catalog.Quarrel);
        // The foe built with 15 of 100 turns 5 into 8. The full-health foe turns 10 into 8.5.
        Assert.Equal(8, Hit(wearer, Monster(15, 100), 5), 3);
        Assert.Equal(8.5f, Hit(wearer, Monster(100, 100), 10), 3);
    }

    [Fact]
    public void EmberwakeBurnsEveryFourthLandedHitAtTheWearersCost() {
        var wearer = Unit(Catalog.Blade);
        var monster = Monster();
        var statuses = monster.GetStatusManager().statuses;
        // Status hits do not count, so three landed hits bring no burn. The fourth landed hit adds
        // one burn of amount 1 for 4 s from the wearer, and costs the wearer 5 of its 100.
        for (int i = 0; i < 3; i++) { Hit(wearer, monster, 1); Hit(wearer, monster, 1, status: true); }
        Assert.Empty(statuses);
        Hit(wearer, monster, 1);
        var (burn, _, _, originIdentifier, origin) = Assert.Single(statuses);
        Assert.Equal((1f, 4f), (Traverse.Create(burn).Field("amount").GetValue<float>(), Traverse.Create(burn).Field("duration").GetValue<float>()));
        Assert.Equal((wearer.GetIdentifier(), wearer), (originIdentifier, origin));
        Assert.Equal(95, wearer.GetHealth().GetHitpoints(), 3);

        // At 3 and at 1 hit points the cost leaves the wearer at 1. Each round of four hits still
        // adds a burn, so the total reaches 3.
        foreach (float hitpoints in new[] { 3, 1 }) {
            wearer.GetHealth().SetHitPoints(hitpoints);
            for (int i = 0; i < 4; i++) Hit(wearer, monster, 1);
            Assert.Equal(1, wearer.GetHealth().GetHitpoints());
        }
        Assert.Equal(3, statuses.Count);
        // After a landed hit on another foe, the next three hits on monster add no burn, and the
        // count stays at 3.
        Hit(wearer, Monster(1, 100), 1);
        for (int i = 0; i < 3; i++) Hit(wearer, monster, 1);
        Assert.Equal(3, statuses.Count);
    }

    [Fact]
    public void LocketShieldsBelowHalfHealthAndCapsHealsAtThreeQuarters() {
        var wearer = Unit(Catalog.Locket);
        var both = Unit(Catalog.Locket, Catalog.Plate);
        wearer.GetHealth().SetMaxHealth(200);
        both.GetHealth().SetMaxHealth(200);
        wearer.GetHealth().SetHitPoints(90);
        both.GetHealth().SetHitPoints(90);
        // At 90 of 200, below half, a 20 hit takes 13. With Plate as well it takes 9.1, which is
        // 13 × 0.7. At 150 the full 20 lands.
        Assert.Equal(13, Hit(Monster(), wearer, 20), 3);
        Assert.Equal(9.1f, Hit(Monster(), both, 20), 3);
        wearer.GetHealth().SetHitPoints(150);
        Assert.Equal(20, Hit(Monster(), wearer, 20), 3);

        wearer.GetHealth().SetHitPoints(140);
        // From 140, a 30 heal stops at 150, three quarters of 200. A STEAL heal at that cap gives
        // 0.
        Assert.Equal(10, Heal(wearer, 30), 3);
        Assert.Equal(0, Heal(wearer, 30, HealType.STEAL));
    }

    [Fact]
    public void HaloSavesFromOneLethalHitADayInCombatThenBlocksAndWeakens() {
        var wearer = Unit(Catalog.Halo);
        var monster = Monster();
        wearer.GetHealth().SetHitPoints(30);
        // A lethal 50 hit against 30 hit points leaves the wearer at 1. After that, hits on the
        // wearer are blocked, and the wearer's own hits, status hits included, deal 5 of 10. After
        // 2.1 s a second lethal hit on the same day kills.
        Hit(monster, wearer, 50);
        Assert.Equal(1, wearer.GetHealth().GetHitpoints());
        Assert.Equal(0, Hit(monster, wearer, 5));
        Assert.Equal(5, Hit(wearer, monster, 10), 3);
        Assert.Equal(5, Hit(wearer, monster, 10, status: true), 3);
        Engine.Frame(2.1f);
        Hit(monster, wearer, 50);
        Assert.False(wearer.GetHealth().IsAlive());

        var outside = Unit(Catalog.Halo);
        CombatManager.Instance.combat = false;
        // Out of combat the save does not happen at all.
        Hit(monster, outside, 150);
        Assert.False(outside.GetHealth().IsAlive());
    }

    [Fact]
    public void LoadingAGameResetsStreaksHaloDaysEmberCountsLanternHitsAndQueuedHeals() {
        var fang = Unit(Catalog.Fang);
        var halo = Unit(Catalog.Halo);
        var blade = Unit(Catalog.Blade);
        var lantern = Unit(Catalog.Lantern);
        var cup = Unit(Catalog.Cup);
        var (fangTarget, emberTarget, lanternTarget) = (Monster(), Monster(), Monster());
        Hit(fang, fangTarget, 10);
        halo.GetHealth().SetHitPoints(10);
        Hit(Monster(), halo, 50);
        for (int i = 0; i < 3; i++) Hit(blade, emberTarget, 1);
        Hit(Unit(), lanternTarget, 10);
        cup.GetHealth().SetHitPoints(50);
        Heal(cup, 10, HealType.Health);

        GameDataManager.Load();

        Assert.Equal(10, Hit(fang, fangTarget, 10), 3);
        halo.GetHealth().SetHitPoints(10);
        Hit(Monster(), halo, 50);
        Assert.Equal(1, halo.GetHealth().GetHitpoints());
        Hit(blade, emberTarget, 1);
        Assert.Empty(emberTarget.GetStatusManager().statuses);
        Assert.Equal(14, Hit(lantern, lanternTarget, 10), 3);
        Engine.Frame(3.1f);
        Assert.Equal(50, cup.GetHealth().GetHitpoints());
    }

    [Fact]
    public void RulesTheJobsCannotReach() {
        // These calls reach the mod's helpers directly with inputs the scene-driven tests do not
        // produce.
        Assert.Equal(30, Arsenal.CapHeal(0, 0, 30));
        Assert.Equal(40, Arsenal.ApplyHalo(Unit(Catalog.Halo), 30, 40, -1, true));
        var plain = new List<CombatEffect> { new() };
        // WrapDamage returns null when there is no damage effect or no list. For a mixed list it
        // returns a new list that keeps the other effects as the same instances and replaces the
        // damage effect with another object, leaving the input list unchanged.
        Assert.Null(Spellglass.WrapDamage(plain));
        Assert.Null(Spellglass.WrapDamage(null));
        var damage = new CombatEffectDamage();
        var mixed = new List<CombatEffect> { plain[0], damage };
        var wrapped = Spellglass.WrapDamage(mixed)!;
        Assert.Same(plain[0], wrapped[0]);
        Assert.NotSame(damage, wrapped[1]);
        Assert.Same(damage, mixed[1]);
        var unit = Unit(Catalog.Cup);
        var health = (UnitHealth)unit.GetHealth();
        // A heal is not delayed when its amount is zero, when it is of type NORMAL, or when the
        // unit has no hit points left.
        Assert.False(Chalice.CanDelay(health, new Heal { healAmount = 0, healType = HealType.Health }));
        Assert.False(Chalice.CanDelay(health, new Heal { healAmount = 10, healType = HealType.NORMAL }));
        health.SetHitPoints(0);
        Assert.False(Chalice.CanDelay(health, new Heal { healAmount = 10, healType = HealType.Health }));
    }
}
