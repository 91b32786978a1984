// Stand-in for the game's characters: health, stamina, eitr, status effects, worn items, modes, skills, death and respawn.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public DamageTypes m_damage;
    public Skills.SkillType m_skill;

    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
}

/// <summary>The status effects on a character, by name.</summary>
public class SEMan
{
    private readonly Character m_character;
    internal readonly List<string> m_effects = new List<string>();

    public SEMan(Character character) => m_character = character;

    internal void AddStatusEffect(string name)
    {
        if (!m_effects.Contains(name)) m_effects.Add(name);
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_effects.RemoveAll(e => e.GetStableHashCode() == nameHash) > 0;

    /// <summary>Where the effects in force change an attack; none of the stand-in's effects does.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
    }
}

public class Skills
{
    public enum SkillType { None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Jump = 100, Sneak = 101, Run = 102, Swim = 103, All = 999 }

    internal readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    private static bool TryGet(string name, out SkillType skill) => Enum.TryParse(name, true, out skill) && skill != SkillType.None && skill != SkillType.All;

    public void CheatRaiseSkill(string name, float value, bool showMessage = true)
    {
        if (TryGet(name, out SkillType skill)) m_levels[skill] = Math.Min(100f, GetSkillLevel(skill) + value);
    }

    public void CheatResetSkill(string name)
    {
        if (TryGet(name, out SkillType skill)) m_levels.Remove(skill);
    }

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;
}

/// <summary>What the player sees in the middle of the screen, printed on the console.</summary>
public class MessageHud
{
    public static MessageHud instance;
    public enum MessageType { TopLeft = 1, Center = 2 }

    /// <summary>
    /// The type is ignored and the text is printed, while the game shows it on screen, at the top
    /// left or in the centre according to the type.
    /// </summary>
    public void ShowMessage(MessageType type, string text) => System.Console.WriteLine("[screen] " + text);
}

public class Character : MonoBehaviour
{
    protected float m_health = 100f;
    protected SEMan m_seman;

    protected Character() => m_seman = new SEMan(this);

    public virtual bool IsPlayer() => false;
    public SEMan GetSEMan() => m_seman;
    public float GetHealth() => m_health;
    /// <summary>
    /// Always 100 here, while the game reads the maximum from the character's state.
    /// </summary>
    public float GetMaxHealth() => 100f;
    /// <summary>
    /// showText is ignored here, while the game can show the healed amount as text.
    /// </summary>
    public void Heal(float hp, bool showText = true) => m_health = Math.Min(GetMaxHealth(), m_health + hp);
    public void Message(MessageHud.MessageType type, string msg) => MessageHud.instance?.ShowMessage(type, msg);
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_chestItem, m_legItem, m_ammoItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem;

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private readonly Skills m_skills = new Skills();
    private ZDOID m_zdoid;
    private float m_stamina = 100f, m_eitr = 50f;
    private bool m_godMode, m_ghostMode, m_debugFly;
    private static uint s_characters;

    public override bool IsPlayer() => true;
    public string GetPlayerName() => name;
    public ZDOID GetZDOID() => m_zdoid;
    public Skills GetSkills() => m_skills;
    /// <summary>
    /// Stamina and eitr maxima are fixed here, while the game works them out from base values and
    /// the food the character has eaten.
    /// </summary>
    public float GetMaxStamina() => 100f;
    public float GetMaxEitr() => 50f;
    public void AddStamina(float v) => m_stamina = Math.Min(GetMaxStamina(), m_stamina + v);
    public void AddEitr(float v) => m_eitr = Math.Min(GetMaxEitr(), m_eitr + v);
    public void SetGodMode(bool godMode) => m_godMode = godMode;
    public bool InGodMode() => m_godMode;
    public void SetGhostMode(bool ghostmode) => m_ghostMode = ghostmode;
    public bool InGhostMode() => m_ghostMode;
    public bool IsDebugFlying() => m_debugFly;
    public void ToggleDebugFly() => m_debugFly = !m_debugFly;

    private void Awake() => m_zdoid = new ZDOID(ZNet.GetUID(), 1000000u + ++s_characters);

    /// <summary>
    /// The move is instant and always succeeds here, while the game returns false when a teleport
    /// is already under way and otherwise moves the character over the following frames.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        System.Console.WriteLine($"Teleported to {pos}.");
        return true;
    }

    /// <summary>Called once the character stands in the world, at the first join and after each death.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() => System.Console.WriteLine($"{name} spawned at {transform.position}.");

    /// <summary>The tombstone takes the inventory where the player fell; the game brings a new character a few seconds later.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        ZDOMan.instance.Create("Player_tombstone", transform.position, transform.rotation, (ZDOVars.s_ownerName, name));
        m_inventory.RemoveAll();
        m_rightItem = m_chestItem = null;
        m_seman.m_effects.Clear();
        Message(MessageHud.MessageType.Center, "You died");
        Game.instance.OnLocalPlayerDied(this);
        if (m_localPlayer == this) m_localPlayer = null;
        Destroy(gameObject);
    }

    // ------------------------------------------ the stand-in's own game actions, typed in the console ----

    internal void Hurt(float amount, string effect)
    {
        if (m_godMode)
        {
            System.Console.WriteLine("No harm done: god mode.");
            return;
        }
        m_health -= amount;
        m_stamina = Math.Max(0f, m_stamina - amount);
        m_eitr = Math.Max(0f, m_eitr - amount);
        if (effect != null) m_seman.AddStatusEffect(effect);
        System.Console.WriteLine($"Hurt: health {m_health:0}/{GetMaxHealth():0}.");
        if (m_health <= 0f) OnDeath();
    }

    internal void Equip(string prefab)
    {
        ItemDrop.ItemData item = m_inventory.GetAllItems().FirstOrDefault(i => i.m_dropPrefab?.name == prefab && i.m_shared.m_itemType != ItemDrop.ItemType.Material);
        if (item == null)
        {
            System.Console.WriteLine($"No {prefab} to equip.");
            return;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemType.Chest) m_chestItem = item;
        else m_rightItem = item;
        System.Console.WriteLine($"Equipped {prefab}.");
    }

    /// <summary>One hit with the item in hand, or the fists; the item wears by one.</summary>
    internal void Attack()
    {
        HitData hit = new HitData { m_skill = m_rightItem?.m_shared.m_skillType ?? Skills.SkillType.Unarmed };
        hit.m_damage = m_rightItem?.m_shared.m_damages ?? new HitData.DamageTypes { m_blunt = 5f };
        m_seman.ModifyAttack(hit.m_skill, ref hit);
        if (m_rightItem != null && m_rightItem.m_shared.m_useDurability) m_rightItem.m_durability = Math.Max(0f, m_rightItem.m_durability - 1f);
        System.Console.WriteLine($"Hit: {hit.m_damage.GetTotalDamage().ToString("0.##", CultureInfo.InvariantCulture)} damage.");
    }

    internal void Status()
    {
        static string Item(ItemDrop.ItemData i) => (i.m_dropPrefab?.name ?? i.m_shared.m_name) + (i.m_stack > 1 ? " x" + i.m_stack : "")
            + (i.m_quality > 1 ? " q" + i.m_quality : "") + (i.m_shared.m_useDurability ? $" ({i.m_durability:0}/{i.GetMaxDurability():0})" : "");
        List<string> modes = new List<string>();
        if (m_godMode) modes.Add("god");
        if (m_ghostMode) modes.Add("ghost");
        if (m_debugFly) modes.Add("fly");
        System.Console.WriteLine($"{name} at {transform.position}");
        System.Console.WriteLine($"Health {m_health:0}/{GetMaxHealth():0}, stamina {m_stamina:0}/{GetMaxStamina():0}, eitr {m_eitr:0}/{GetMaxEitr():0}");
        System.Console.WriteLine("Effects: " + (m_seman.m_effects.Count > 0 ? string.Join(", ", m_seman.m_effects) : "none"));
        System.Console.WriteLine("Modes: " + (modes.Count > 0 ? string.Join(", ", modes) : "none"));
        System.Console.WriteLine("In hand: " + (m_rightItem != null ? Item(m_rightItem) : "nothing") + "; worn: " + (m_chestItem != null ? Item(m_chestItem) : "nothing"));
        System.Console.WriteLine("Inventory: " + (m_inventory.GetAllItems().Count > 0 ? string.Join(", ", m_inventory.GetAllItems().Select(Item)) : "empty"));
        System.Console.WriteLine("Skills: " + (m_skills.m_levels.Count > 0 ? string.Join(", ", m_skills.m_levels.Select(kv => $"{kv.Key} {kv.Value:0.#}")) : "none"));
    }

    internal void BuildPortal(string tag)
    {
        Vector3 at = transform.position + transform.forward * 2f;
        ZDOMan.instance.Create("portal_wood", at, transform.rotation, (ZDOVars.s_tag, tag));
        System.Console.WriteLine($"Portal {tag} built at {at}.");
    }

    // ------------------------------------------ kept in the character file ----

    internal void Load(PlayerProfile.Data data)
    {
        transform.position = data.Position;
        foreach (ItemDrop.ItemData i in data.Items) m_inventory.GetAllItems().Add(i);
        m_rightItem = data.Right;
        m_chestItem = data.Chest;
        foreach (KeyValuePair<string, string> kv in data.Custom) m_customData[kv.Key] = kv.Value;
        foreach (KeyValuePair<Skills.SkillType, float> kv in data.Skills) m_skills.m_levels[kv.Key] = kv.Value;
    }

    internal void Save(PlayerProfile.Data data)
    {
        data.Position = transform.position;
        data.Items = m_inventory.GetAllItems().ToList();
        data.Right = m_rightItem;
        data.Chest = m_chestItem;
        data.Custom = new Dictionary<string, string>(m_customData);
        data.Skills = new Dictionary<Skills.SkillType, float>(m_skills.m_levels);
    }
}
