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
