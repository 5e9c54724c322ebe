// Stand-in for the game (SuperFantasyKingdom and its .Status, .Projectile, .UI and .Clickable namespaces): the members
// the mod calls, doing their work on plain objects (hit points, item lists, statuses, cards and buy buttons), and the
// few a host needs to set up a scene. Not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using SuperFantasyKingdom.Status;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SuperFantasyKingdom {
public class Singleton<T> : MonoBehaviour where T : Singleton<T> {
    public static T Instance { get; protected set; }
    void Awake() => Instance = (T)this;
}

public class DaytimeManager : Singleton<DaytimeManager> {
    public int day;
    public int CurrentDay() => day;
}

public class CombatManager : Singleton<CombatManager> {
    public bool combat;
    public bool IsCombat() => combat;
}

public class UnitManager : Singleton<UnitManager> {
    public readonly List<UnitBase> units = new();
    // The game refreshes the unit's panels here; the stand-in has none.
    public void UnitChange(UnitBase unit) { }
}

public class GamepadManager : Singleton<GamepadManager> {
    public bool gamepadInUse;
    GameObject toSelect;
    public bool IsGamepadInUse() => gamepadInUse;
    public GameObject GetGameObjectToSelect() => toSelect;
    public void SetGameObjectToSelect(GameObject target, bool select) {
        toSelect = target;
        if (select && EventSystem.current) EventSystem.current.SetSelectedGameObject(target);
    }
}

public enum ResourceType { Gold, Wood }

public struct ResourceAmount {
    public ResourceType type;
    public int amount;
    public ResourceAmount(ResourceType type, int amount) { this.type = type; this.amount = amount; }
}

public class ResourceManager : Singleton<ResourceManager> {
    public readonly Dictionary<ResourceType, int> resources = new();
    public int GetResourceAvailableAmount(ResourceType type, bool includeReserved) => resources.TryGetValue(type, out int held) ? held : 0;
    public bool CanBeBuilt(ResourceAmount[] costs) => costs.All(cost => GetResourceAvailableAmount(cost.type, true) >= cost.amount);
}

public class AddressablesManager : MonoBehaviour {
    public static AddressablesManager Instance { get; private set; }
    readonly Dictionary<string, Item> items = new();
    readonly List<string> identifiers = new();
    void Awake() => Instance = this;
    public Dictionary<string, Item> GetAllItems() => items;
    public List<string> GetAllItemIdentifiers() => identifiers;
}

public static class GameDataManager {
    // The game reads its save here; the stand-in has no save to read.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Load() { }
}

public enum Rarity { COMMON }
public enum Races { NONE }
public enum EffectKeywordType { NONE }
public class Attack { public List<CombatEffect> combatEffects; }
public class AbilityBase { }
public class StatContainer { }

public class Item : MonoBehaviour {
    string identifier, title, description;
    Sprite icon;
    bool soldAtBlacksmith;
    Rarity rarity;
    Races kingdom;
    EffectKeywordType[] keywords;
    Attack attack;
    float cooldown;
    public string GetIdentifier() => identifier;
    public virtual string GetTitle() => title;
    public virtual string GetDescription() => description;
}

public class Entity : MonoBehaviour {
    static int count;
    readonly int identifier = ++count;
    List<string> items = new();
    public int GetIdentifier() => identifier;
    public List<string> GetItems() => items;
    public virtual void SetItems(List<string> items) => this.items = items;
    public virtual void RemoveItem(int index) => items.RemoveAt(index);
    public Health GetHealth() => GetComponent<Health>();
    public StatusManager GetStatusManager() => GetComponent<StatusManager>();
}

public class UnitBase : Entity {
    void Awake() { if (UnitManager.Instance) UnitManager.Instance.units.Add(this); }
    public virtual void Unregister() { if (UnitManager.Instance) UnitManager.Instance.units.Remove(this); }
}

public class Damage {
    public float damageAmount;
    public Entity origin;
    public bool isStatus;
}

public enum HealType { NORMAL, STEAL, Health, PercentageMax }

public struct Heal {
    public float healAmount;
    public HealType healType;
}

public interface IHealth { float ReceiveDamage(Damage dmg, bool direct, bool trueDamage); }

public class Health : MonoBehaviour, IHealth {
    public float armor;
    float hitpoints = 100, maxHealth = 100;
    int lastHitBy;
    public Entity GetEntity() => GetComponent<Entity>();
    public float GetHitpoints() => hitpoints;
    public float GetMaxHealth() => maxHealth;
    public void SetMaxHealth(float max) => maxHealth = hitpoints = max;
    public void SetHitPoints(float value) => hitpoints = value;
    public void SetCurrentHealth() => hitpoints = Math.Max(0, Math.Min(hitpoints, maxHealth));
    public bool IsAlive() => hitpoints > 0;

    // The mod's transpiler pins this shape: the damage in local 2, the early return, then the only GetIdentifier call.
    public virtual float ReceiveDamage(Damage dmg, bool direct, bool trueDamage) {
        Entity source = dmg.origin ?? GetEntity();
        float reduction = trueDamage ? 0f : armor;
        float takeDamage = dmg.damageAmount;
        if (reduction > 0f) takeDamage -= reduction;
        if (takeDamage <= 0f) return 0f;
        int attacker = source.GetIdentifier();
        float taken = TakeHealthDamage(dmg, takeDamage);
        lastHitBy = attacker;
        return taken;
    }

    public virtual float TakeHealthDamage(Damage dmg, float takeDamage) {
        float taken = Math.Min(takeDamage, hitpoints);
        hitpoints -= taken;
        if (hitpoints <= 0) Death();
        return taken;
    }

    // PercentageMax heals that percent of max health; the rest heal their amount. Never past max, never the dead.
    public virtual float ReceiveHeal(Heal heal) {
        float amount = heal.healType == HealType.PercentageMax ? maxHealth * heal.healAmount / 100 : heal.healAmount;
        float healed = Math.Max(0, Math.Min(amount, maxHealth - hitpoints));
        if (IsAlive()) hitpoints += healed; else healed = 0;
        return healed;
    }

    public virtual void Death() => gameObject.SetActive(false);
}

public class UnitHealth : Health {
    public override float ReceiveHeal(Heal heal) {
        float healed = base.ReceiveHeal(heal);
        if (UnitManager.Instance) UnitManager.Instance.UnitChange(GetEntity() as UnitBase);
        return healed;
    }

    public override void Death() {
        base.Death();
        if (UnitManager.Instance) UnitManager.Instance.UnitChange(GetEntity() as UnitBase);
    }
}

public class MonsterBaseHealth : Health {
    public float GetHealthPercentageAbs() => GetHitpoints() / GetMaxHealth();
}

public class CombatEffect {
    public List<string> originRequirements = new(), targetRequirements = new();
    public virtual void Apply(List<Entity> targets, Entity target, AbilityBase origin, int originIdentifier, Entity self, StatContainer stats, float amount, Transform position = null) =>
        Trigger(target, self, amount);
    public virtual void Trigger(Entity target, Entity self, float amount) { }
}

// The mod's transpiler pins one IHealth.ReceiveDamage call through the interface in each Trigger.
public class CombatEffectDamage : CombatEffect {
    public float damage;
    public override void Trigger(Entity target, Entity self, float amount) {
        IHealth health = target.GetHealth();
        health.ReceiveDamage(new Damage { damageAmount = damage * amount, origin = self }, false, false);
    }
}

public class CombatEffectRealDamage : CombatEffectDamage {
    public override void Trigger(Entity target, Entity self, float amount) {
        IHealth health = target.GetHealth();
        health.ReceiveDamage(new Damage { damageAmount = damage * amount, origin = self }, true, true);
    }
}
}

namespace SuperFantasyKingdom.Status {
public class StatusScriptableObject : ScriptableObject { }

public class BurnStatusScriptableObject : StatusScriptableObject {
    float amount, duration;
}

public class StatusManager : MonoBehaviour {
    public readonly List<(StatusScriptableObject status, float amount, float duration, int originIdentifier, Entity origin)> statuses = new();
    public void AddStatus(StatusScriptableObject status, float amount, float duration, int originIdentifier, Entity origin) =>
        statuses.Add((status, amount, duration, originIdentifier, origin));
}
}

namespace SuperFantasyKingdom.Projectile {
public class ProjectileBase : MonoBehaviour {
    public List<CombatEffect> combatEffects = new();
    public Entity origin;
    Entity target;
    public Entity GetOriginEntity() => origin;
    public void Hit(Entity target, List<CombatEffect> effects, bool setTarget) {
        if (setTarget) this.target = target;
        foreach (var effect in effects) effect.Apply(new List<Entity> { target }, target, null, origin ? origin.GetIdentifier() : 0, origin, null, 1f, transform);
    }
    internal List<Entity> Around(float radius) => UnityEngine.Object.FindObjectsOfType<Entity>()
        .Where(e => e != origin && Vector3.Distance(e.transform.position, transform.position) <= radius).ToList();
}

// Both actions hit every entity within radius with their own effects, or the projectile's when they have none.
public class ProjectileActionFindTargets {
    public List<CombatEffect> combatEffects = new();
    public float radius;
    public virtual void Trigger(ProjectileBase projectile) {
        foreach (var target in projectile.Around(radius)) projectile.Hit(target, combatEffects.Count > 0 ? combatEffects : projectile.combatEffects, false);
    }
}

public class ProjectileSActionFindTargets : ScriptableObject {
    public List<CombatEffect> combatEffects = new();
    public float radius;
    public virtual void Trigger(ProjectileBase projectile) {
        foreach (var target in projectile.Around(radius)) projectile.Hit(target, combatEffects.Count > 0 ? combatEffects : projectile.combatEffects, true);
    }
}
}

namespace SuperFantasyKingdom.UI {
static class Ui {
    internal static T Add<T>(Transform parent, string name) where T : Component {
        var go = new GameObject(name, typeof(RectTransform), typeof(T));
        go.transform.SetParent(parent, false);
        return go.GetComponent<T>();
    }
    // A blank placeholder for the game's art.
    internal static Sprite Blank(string name, Vector4 border = default) {
        var sprite = Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), new Vector2(.5f, .5f), 100, border);
        sprite.name = name;
        return sprite;
    }
}

public class UICard : MonoBehaviour { }

// Card Item > Card (the card image) > BG, Banner (its Image) > Title, and Description.
public class UICardItem : UICard {
    Image card;
    TextMeshProUGUI title, description;
    Sprite spriteCardDefault, spriteCardHighlight;

    public static UICardItem Create(Transform parent) {
        var item = Ui.Add<UICardItem>(parent, "Card Item");
        item.card = Ui.Add<Image>(item.transform, "Card");
        Ui.Add<Image>(item.card.transform, "BG");
        item.title = Ui.Add<TextMeshProUGUI>(Ui.Add<Image>(item.card.transform, "Banner").transform, "Title");
        item.description = Ui.Add<TextMeshProUGUI>(item.card.transform, "Description");
        item.card.sprite = item.spriteCardDefault = Ui.Blank("card-default", new Vector4(6, 6, 6, 6));
        item.spriteCardHighlight = Ui.Blank("card-highlight", new Vector4(6, 6, 6, 6));
        return item;
    }

    public virtual void Init(Item item) {
        card.sprite = spriteCardDefault;
        title.text = item.GetTitle();
        description.text = item.GetDescription();
    }
    public virtual void OnEnter() => card.sprite = spriteCardHighlight;
    public virtual void OnSelect() => card.sprite = spriteCardHighlight;
    public virtual void OnDeselect() => card.sprite = spriteCardDefault;
}

// Panel > Cards and BuyButtons; each offer is a card and a buy button.
public class UIOverlayMerchant : MonoBehaviour {
    Action<int, ResourceAmount[]> m_Callback;

    void Awake() {
        var panel = Ui.Add<RectTransform>(transform, "Panel");
        Ui.Add<RectTransform>(panel, "Cards");
        Ui.Add<RectTransform>(panel, "BuyButtons");
    }

    public void Open(Action<int, ResourceAmount[]> callback) { m_Callback = callback; gameObject.SetActive(true); }

    public virtual void AddItem(Item item, ResourceAmount[] costs) {
        var card = UICardItem.Create(transform.Find("Panel/Cards"));
        card.Init(item);
        AddBuyButton(card, costs, null);
    }

    // The Amount label shows the price, or why the offer can't be bought.
    public virtual Transform AddBuyButton(UICard spawned, ResourceAmount[] costs, string inactiveReason) {
        var button = Ui.Add<Button>(transform.Find("Panel/BuyButtons"), "Buy");
        button.image = button.gameObject.AddComponent<Image>();
        button.spriteState = new SpriteState { selectedSprite = Ui.Blank("button-selected", new Vector4(4, 4, 4, 4)) };
        button.interactable = inactiveReason == null;
        var amount = Ui.Add<TextMeshProUGUI>(button.transform, "Amount");
        amount.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        amount.text = inactiveReason ?? string.Join(" ", costs.Select(cost => $"{cost.amount} {cost.type}"));
        return button.transform;
    }
}
}

namespace SuperFantasyKingdom.Clickable {
public class BuildingForge : MonoBehaviour {
    public void Open(UIOverlayMerchant merchant, Item item, params ResourceAmount[] costs) {
        merchant.Open(Buy);
        merchant.AddItem(item, costs);
    }

    void Buy(int index, ResourceAmount[] costs) {
        foreach (var cost in costs) ResourceManager.Instance.resources[cost.type] -= cost.amount;
    }
}
}
