namespace PeldeBex.BountyBoard
{
    /// <summary>Wire byte 0..1.</summary>
    internal enum BountyKind : byte
    {
        Kill = 0,
        Deliver = 1
    }

    /// <summary>Who a finished bounty pays. Everyone is the default.</summary>
    internal enum RewardShare
    {
        Everyone,
        Contributors
    }

    /// <summary>Why a delivery request was refused; None when it was accepted. Wire byte 0..8.</summary>
    internal enum DeliverReason : byte
    {
        None = 0,
        Disabled = 1,
        RateLimited = 2,
        NoBounty = 3,
        WrongKind = 4,
        Full = 5,
        TooMany = 6,
        Used = 7,
        Invalid = 8
    }

    /// <summary>The server's answer to a confirm. Wire byte 0..2.</summary>
    internal enum DoneStatus : byte
    {
        Applied = 0,
        Late = 1,
        Unknown = 2
    }
}
