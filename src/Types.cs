namespace HoleBuffs;

/// <summary>
/// Tier, mode and offer values are numbered explicitly, so existing numbers must stay fixed when
/// adding entries.
/// </summary>
public enum CardTier
{
    Common = 0,
    Uncommon = 1,
    Legendary = 2,
    Combo = 3,
    Challenge = 4,
}

public enum GameMode
{
    Regular = 0,
    Classes = 1,
}

public enum OfferKind
{
    Starter = 0,
    Normal = 1,
    Legendary = 2,
}

public enum StackMode
{
    Additive = 0,
    Compounding = 1,
    Flat = 2,
}

/// <summary>The bonus rounds; the value is the bit in RuleSet.MinigamesOff.</summary>
public enum MiniGame
{
    None = 0,
    ClosestToPin = 1,
    CartRace = 2,
    Frogger = 3,
    Showdown = 4,
    Sumo = 5,
    BumperCarts = 6,
    CoinRush = 7,
    LightningDodge = 8,
    TargetPractice = 9,
}

/// <summary>Where a ball lies, as the Focus checks read it.</summary>
public enum Lie
{
    Unknown = 0,
    Fairway = 1,
    NearFairway = 2,
    Green = 3,
    Other = 4,
}
