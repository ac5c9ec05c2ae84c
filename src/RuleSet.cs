using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace HoleBuffs;

/// <summary>
/// The rules a course is played with. The settings screen edits a clone, Settings keeps this
/// player's copy in the config file, and the host's copy (with the course seed) is what every
/// machine plays by.
/// </summary>
public class RuleSet
{
    public GameMode Mode = GameMode.Classes;
    public int CardPower = 1;
    public int CardsOffered = 3;
    public int PicksPerOffer = 1;
    public int Rerolls = 1;                 // 99 = unlimited
    public int PickTime = 30;               // seconds
    public int ClassCount = 2;
    public int ClassesOffered = 3;
    public int CommonItemPct = 10;
    public int UncommonItemPct = 5;
    public bool AutoSchedule = true;
    public int UncommonFrom = 4;
    public int LegendaryAt1 = 7;            // 0 = none
    public int LegendaryAt2 = 14;
    public int ComboFrom = 5;
    public int ComboChance = 50;            // percent
    public int FirstPlacePoints = 0;        // 0 = the game's own points
    public bool Minigames = false;
    public int MinigameEvery = 3;
    public int MinigamesOff = 0;            // bit (int)MiniGame set = that bonus round is off
    public int FocusPct = 10;
    public bool FocusGrowth = false;
    public int CourseHoles = 0;             // 0 = the course's own length
    public HashSet<string> Disabled = new HashSet<string>();
    public int Seed;                        // the course seed, set when a course is captured

    internal static readonly FieldInfo[] Fields = typeof(RuleSet).GetFields(BindingFlags.Public | BindingFlags.Instance);

    public RuleSet Clone()
    {
        var r = (RuleSet)MemberwiseClone();
        r.Disabled = new HashSet<string>(Disabled);
        return r;
    }

    public bool MinigameOn(MiniGame g) => (MinigamesOff & (1 << (int)g)) == 0;

    /// <summary>Keeps every value inside the range the settings screen offers.</summary>
    public void Clamp()
    {
        CardPower = Math.Clamp(CardPower, 1, 3);
        CardsOffered = Math.Clamp(CardsOffered, 1, 6);
        PicksPerOffer = Math.Clamp(PicksPerOffer, 1, CardsOffered);
        Rerolls = Rerolls >= 11 ? 99 : Math.Max(0, Rerolls);
        PickTime = Math.Clamp(PickTime, 15, 120);
        ClassCount = Math.Clamp(ClassCount, 1, 3);
        ClassesOffered = Math.Clamp(ClassesOffered, 2, 5);
        CommonItemPct = Math.Clamp(CommonItemPct, 0, 30);
        UncommonItemPct = Math.Clamp(UncommonItemPct, 0, 30);
        UncommonFrom = Math.Clamp(UncommonFrom, 1, 18);
        LegendaryAt1 = Math.Clamp(LegendaryAt1, 0, 18);
        LegendaryAt2 = Math.Clamp(LegendaryAt2, 0, 18);
        ComboFrom = Math.Clamp(ComboFrom, 1, 18);
        ComboChance = Math.Clamp(ComboChance, 0, 100);
        FirstPlacePoints = Math.Clamp(FirstPlacePoints, 0, 200);
        MinigameEvery = Math.Clamp(MinigameEvery, 2, 9);
    }

    /// <summary>"Name=value;..." over every field, in declaration order.</summary>
    public string Serialize() => string.Join(";", Fields.Select(f => f.Name + "=" + Format(f.GetValue(this))));

    public static RuleSet Parse(string text)
    {
        var r = new RuleSet();
        foreach (string part in (text ?? "").Split(';'))
        {
            int eq = part.IndexOf('=');
            FieldInfo f = eq > 0 ? Fields.FirstOrDefault(x => x.Name == part.Substring(0, eq)) : null;
            if (f != null) r.Set(f, part.Substring(eq + 1));
        }
        return r;
    }

    internal static string Format(object v) => v is HashSet<string> set ? string.Join(",", set.OrderBy(s => s))
        : v is bool b ? (b ? "1" : "0") : Convert.ToString(v is Enum ? (int)v : v, CultureInfo.InvariantCulture);

    /// <summary>A value that doesn't parse leaves the field as it is.</summary>
    internal void Set(FieldInfo f, string value)
    {
        if (f.FieldType == typeof(HashSet<string>))
            f.SetValue(this, new HashSet<string>(value.Split(',').Where(s => s.Length > 0)));
        else if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
            f.SetValue(this, f.FieldType == typeof(bool) ? n != 0 : f.FieldType.IsEnum ? Enum.ToObject(f.FieldType, n) : n);
    }
}
