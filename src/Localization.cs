/*
 * Maps internal ids for stats, classes, blood types, weapons and section kinds to English or
 * Russian display text, and formats bonus values. Init picks the language from a config string or
 * from the UI culture. Every other member reads Current through Ru on each call, so a later change
 * to Current shows on the next lookup. An id missing from a table falls back to Humanize, which
 * splits it at case changes. Numbers use the selected language's culture, so Russian output uses a
 * comma decimal separator.
 */
using System.Collections.Generic;
using System.Globalization;

namespace UniversalCooldownUI;

/// <summary>
/// UI display strings (row labels, section titles, stat/class/blood/weapon names).
/// English keys map to English and Russian string tables.
/// </summary>
internal static class Localization
{
    /// <summary>
    /// Only two languages exist; any configured value that is not Russian ends up as English unless
    /// the UI culture is Russian.
    /// </summary>
    internal enum Lang { English, Russian }

    /// <summary>
    /// Stays English until Init runs; every getter below reads it on each call.
    /// </summary>
    internal static Lang Current = Lang.English;

    /// <summary>
    /// A null setting counts as "auto". The value is trimmed and lower-cased, so " RU " selects
    /// Russian, while "auto" or any unknown value falls to the culture check.
    /// </summary>
    internal static void Init(string configured)
    {
        // An explicit language forces it; otherwise follow the client locale.
        switch ((configured ?? "auto").Trim().ToLowerInvariant())
        {
            case "en": case "english": Current = Lang.English; break;
            case "ru": case "russian": Current = Lang.Russian; break;
            default:
                try
                {
                    // Only the two-letter code is compared, so cultures such as "ru-RU" and
                    // "ru-UA" both give Russian. If reading the culture throws, the language falls
                    // back to English.
                    Current = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ru"
                        ? Lang.Russian : Lang.English;
                }
                catch { Current = Lang.English; }
                break;
        }
    }
    /// <summary>
    /// Evaluated on every access rather than cached, so it always reflects the current value of
    /// Current.
    /// </summary>
    private static bool Ru => Current == Lang.Russian;

    /// <summary>
    /// This title is the same in both languages.
    /// </summary>
    internal static string TabTitle => "Blood";

    /// <summary>
    /// The arg is passed through the matching name lookup. For example, class "none" renders as
    /// "Class: none (synergies)", and an unknown kind is returned verbatim with arg ignored.
    /// </summary>
    internal static string SectionTitle(string kind, string arg)
    {
        switch (kind)
        {
            case "general": return Ru ? "Общие" : "General";
            case "class": return Ru ? $"Класс: {ClassName(arg)} (синергии)"
                                    : $"Class: {ClassName(arg)} (synergies)";
            case "blood": return Ru ? $"Кровь: {BloodName(arg)}" : $"Blood: {BloodName(arg)}";
            case "weapon": return Ru ? $"Оружие: {WeaponName(arg)}" : $"Weapon: {WeaponName(arg)}";
            default: return kind;
        }
    }

    /// <summary>
    /// Any kind outside the four known ones gets the generic "No data" hint.
    /// </summary>
    internal static string EmptyHint(string kind)
    {
        switch (kind)
        {
            case "general": return Ru ? "Постоянных баффов нет" : "No permanent buffs";
            case "class": return Ru ? "Класс не выбран" : "No class selected";
            case "blood": return Ru ? "Бонусы крови не выбраны" : "No blood bonuses selected";
            case "weapon": return Ru ? "Опыт оружия не выбран" : "No weapon stats selected";
            default: return Ru ? "Нет данных" : "No data";
        }
    }

    internal static string Loading => Ru ? "Данные загружаются…" : "Loading server data…";

    internal static string LoadingHint => Ru ? "подождите пару секунд" : "a few seconds";

    internal static string Shroud => Ru ? "Плащ крови" : "Blood shroud";

    internal static string ShroudOn => Ru ? "включён" : "enabled";

    /// <summary>
    /// Prestige names are not translated; they are only split into words, so "SwordMastery" becomes
    /// "Sword Mastery".
    /// </summary>
    internal static string PrestigeName(string prefab) => Humanize(prefab);

    internal static string PrestigeLevel(int level) => Ru ? $"ур. {level}" : $"lvl {level}";

    /// <summary>Stats that are a flat point bonus (no percent sign).</summary>
    private static readonly HashSet<string> FlatStats = new HashSet<string>
    {
        "MaxHealth",
        "PhysicalPower",
        "SpellPower",
    };

    /// <summary>Percent-style stats (rendered as +N%).</summary>
    internal static bool IsPercent(string key) => !FlatStats.Contains(key);

    /// <summary>Format a bonus for display, honouring flat (pts) vs percent.</summary>
    internal static string FormatStat(string key, float value)
    {
        // Percent stats arrive as fractions and are scaled by 100. For example, 0.15 renders as
        // "+15%" and 0.1234 as "+12.3%", because "0.#" keeps at most one decimal. A flat stat such
        // as 250 renders as "+250".
        if (IsPercent(key))
            return "+" + (value * 100f).ToString("0.#", NumberFormat) + "%";
        return "+" + value.ToString("0.#", NumberFormat);
    }

    /// <summary>A multiplier bonus, rendered as ×N.</summary>
    internal static string FormatMultiplier(float value)
        => "×" + value.ToString("0.##", NumberFormat);

    /// <summary>
    /// In Russian, 12.3 prints as "12,3". GetCultureInfo returns a cached read-only culture, so
    /// calling it on each format is cheap.
    /// </summary>
    private static CultureInfo NumberFormat => Ru ? CultureInfo.GetCultureInfo("ru-RU") : CultureInfo.InvariantCulture;

    internal static string Stat(string key)
    {
        // A key missing from the table is humanized, so "FireDamage" shows as "Fire Damage" in
        // either language.
        if (Ru) { return StatRu.TryGetValue(key, out var n) ? n : Humanize(key); }
        return StatEn.TryGetValue(key, out var e) ? e : Humanize(key);
    }

    internal static string ClassName(string key)
    {
        // Empty input and the exact lowercase "none" both map to the localized "none". The
        // comparison is case-sensitive.
        if (string.IsNullOrEmpty(key) || key == "none") return Ru ? "не выбран" : "none";
        return (Ru ? ClassRu : ClassEn).TryGetValue(key, out var n) ? n : Humanize(key);
    }

    internal static string BloodName(string key)
    {
        // Lowercase "none" is handled here, but "None" with a capital letter reaches the table's
        // "None" entry instead.
        if (string.IsNullOrEmpty(key) || key == "none") return Ru ? "нет" : "none";
        return (Ru ? BloodRu : BloodEn).TryGetValue(key, out var n) ? n : Humanize(key);
    }

    internal static string WeaponName(string key)
    {
        // Unlike the class and blood lookups, "none" is not special-cased here, so it is humanized
        // and shown unchanged as "none".
        if (string.IsNullOrEmpty(key)) return Ru ? "нет" : "none";
        return (Ru ? WeaponRu : WeaponEn).TryGetValue(key, out var n) ? n : Humanize(key);
    }

    /// <summary>Simple camel/Pascal splitter for unknown ids.</summary>
    internal static string Humanize(string name)
    {
        // A null or empty name is returned as is. The extra capacity of 6 leaves room for the
        // inserted spaces.
        if (string.IsNullOrEmpty(name)) return name;
        var sb = new System.Text.StringBuilder(name.Length + 6);
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            // A space goes before an uppercase letter only if the previous character is not
            // uppercase. So "MaxHealth" becomes "Max Health", "Tier2Boss" becomes "Tier2 Boss",
            // and capital runs like "VBlood" stay joined.
            if (i > 0 && char.IsUpper(c) && !char.IsUpper(name[i - 1])) sb.Append(' ');
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Keys are the server's stat ids. Each English key has a Russian twin in StatRu, and any key
    /// missing from either table falls back to Humanize.
    /// </summary>
    private static readonly Dictionary<string, string> StatEn = new Dictionary<string, string>
    {
        ["MaxHealth"] = "Max health",
        ["MovementSpeed"] = "Movement speed",
        ["PrimaryAttackSpeed"] = "Attack speed",
        ["PhysicalLifeLeech"] = "Physical life leech",
        ["SpellLifeLeech"] = "Spell life leech",
        ["PrimaryLifeLeech"] = "Primary attack leech",
        ["PhysicalPower"] = "Physical power",
        ["SpellPower"] = "Spell power",
        ["PhysicalCritChance"] = "Physical crit chance",
        ["PhysicalCritDamage"] = "Physical crit damage",
        ["SpellCritChance"] = "Spell crit chance",
        ["SpellCritDamage"] = "Spell crit damage",
        ["HealingReceived"] = "Healing received",
        ["DamageReduction"] = "Damage reduction",
        ["PhysicalResistance"] = "Physical resistance",
        ["SpellResistance"] = "Spell resistance",
        ["ResourceYield"] = "Resource yield",
        ["ReducedBloodDrain"] = "Blood drain reduction",
        ["SpellCooldownRecoveryRate"] = "Spell cooldown rate",
        ["WeaponCooldownRecoveryRate"] = "Weapon cooldown rate",
        ["UltimateCooldownRecoveryRate"] = "Ultimate cooldown rate",
        ["MinionDamage"] = "Minion damage",
        ["AbilityAttackSpeed"] = "Ability attack speed",
        ["CorruptionDamageReduction"] = "Corruption resistance",
    };

    /// <summary>
    /// Keep these keys identical to StatEn so both languages resolve the same ids.
    /// </summary>
    private static readonly Dictionary<string, string> StatRu = new Dictionary<string, string>
    {
        ["MaxHealth"] = "Макс. здоровье",
        ["MovementSpeed"] = "Скорость движения",
        ["PrimaryAttackSpeed"] = "Скорость атаки",
        ["PhysicalLifeLeech"] = "Вампиризм (физ.)",
        ["SpellLifeLeech"] = "Вампиризм (маг.)",
        ["PrimaryLifeLeech"] = "Вампиризм осн. атаки",
        ["PhysicalPower"] = "Физическая сила",
        ["SpellPower"] = "Сила магии",
        ["PhysicalCritChance"] = "Шанс крит. удара (физ.)",
        ["PhysicalCritDamage"] = "Крит. урон (физ.)",
        ["SpellCritChance"] = "Шанс крит. удара (маг.)",
        ["SpellCritDamage"] = "Крит. урон (маг.)",
        ["HealingReceived"] = "Исцеление",
        ["DamageReduction"] = "Снижение урона",
        ["PhysicalResistance"] = "Сопротивление физ.",
        ["SpellResistance"] = "Сопротивление маг.",
        ["ResourceYield"] = "Добыча",
        ["ReducedBloodDrain"] = "Расход крови",
        ["SpellCooldownRecoveryRate"] = "КД заклинаний",
        ["WeaponCooldownRecoveryRate"] = "КД оружия",
        ["UltimateCooldownRecoveryRate"] = "КД ультимейта",
        ["MinionDamage"] = "Урон приспешников",
        ["AbilityAttackSpeed"] = "Скорость способностей",
        ["CorruptionDamageReduction"] = "Сопротивление порче",
    };

    /// <summary>
    /// The class tables share the same six keys. Adding a class to one language without the other
    /// leaves that language showing the humanized id.
    /// </summary>
    private static readonly Dictionary<string, string> ClassEn = new Dictionary<string, string>
    {
        ["BloodKnight"] = "Blood Knight",
        ["DemonHunter"] = "Demon Hunter",
        ["VampireLord"] = "Vampire Lord",
        ["ShadowBlade"] = "Shadow Blade",
        ["ArcaneSorcerer"] = "Arcane Sorcerer",
        ["DeathMage"] = "Death Mage",
    };

    private static readonly Dictionary<string, string> ClassRu = new Dictionary<string, string>
    {
        ["BloodKnight"] = "Кровавый рыцарь",
        ["DemonHunter"] = "Охотник на демонов",
        ["VampireLord"] = "Владыка вампиров",
        ["ShadowBlade"] = "Теневая грань",
        ["ArcaneSorcerer"] = "Тайный чародей",
        ["DeathMage"] = "Маг смерти",
    };

    /// <summary>
    /// The blood tables use the same keys in both languages. "None" is reachable only with exact
    /// casing, because lowercase "none" returns earlier in BloodName.
    /// </summary>
    private static readonly Dictionary<string, string> BloodEn = new Dictionary<string, string>
    {
        ["Worker"] = "Worker",
        ["Warrior"] = "Warrior",
        ["Scholar"] = "Scholar",
        ["Rogue"] = "Rogue",
        ["Mutant"] = "Mutant",
        ["VBlood"] = "V Blood",
        ["None"] = "None",
        ["GateBoss"] = "Gate boss",
        ["Draculin"] = "Draculin",
        ["Immortal"] = "Immortal",
        ["Creature"] = "Creature",
        ["Brute"] = "Brute",
        ["Corruption"] = "Corruption",
    };

    private static readonly Dictionary<string, string> BloodRu = new Dictionary<string, string>
    {
        ["Worker"] = "Рабочая",
        ["Warrior"] = "Воительская",
        ["Scholar"] = "Учёная",
        ["Rogue"] = "Разбойничья",
        ["Mutant"] = "Мутантская",
        ["VBlood"] = "Кровь V",
        ["None"] = "Нет",
        ["GateBoss"] = "Кровь стража",
        ["Draculin"] = "Дракулинская",
        ["Immortal"] = "Бессмертная",
        ["Creature"] = "Звериная",
        ["Brute"] = "Грубая",
        ["Corruption"] = "Порченая",
    };

    /// <summary>
    /// The weapon keys must match WeaponRu. "GreatSword" shows as "Greatsword" here, which differs
    /// from what Humanize would produce.
    /// </summary>
    private static readonly Dictionary<string, string> WeaponEn = new Dictionary<string, string>
    {
        ["Sword"] = "Sword",
        ["Axe"] = "Axe",
        ["Mace"] = "Mace",
        ["Spear"] = "Spear",
        ["Crossbow"] = "Crossbow",
        ["GreatSword"] = "Greatsword",
        ["Slashers"] = "Slashers",
        ["Pistols"] = "Pistols",
        ["Reaper"] = "Reaper",
        ["Longbow"] = "Longbow",
        ["Whip"] = "Whip",
        ["Unarmed"] = "Unarmed",
        ["FishingPole"] = "Fishing pole",
        ["TwinBlades"] = "Twin blades",
        ["Daggers"] = "Daggers",
        ["Claws"] = "Claws",
    };

    private static readonly Dictionary<string, string> WeaponRu = new Dictionary<string, string>
    {
        ["Sword"] = "Меч",
        ["Axe"] = "Топор",
        ["Mace"] = "Булава",
        ["Spear"] = "Копьё",
        ["Crossbow"] = "Арбалет",
        ["GreatSword"] = "Двуручный меч",
        ["Slashers"] = "Клинки",
        ["Pistols"] = "Пистолеты",
        ["Reaper"] = "Коса",
        ["Longbow"] = "Длинный лук",
        ["Whip"] = "Хлыст",
        ["Unarmed"] = "Без оружия",
        ["FishingPole"] = "Удочка",
        ["TwinBlades"] = "Парные клинки",
        ["Daggers"] = "Кинжалы",
        ["Claws"] = "Когти",
    };
}
