/*
 * The board's core data. Bounty is the live record the server changes, BountyView is the read-only
 * snapshot sent to clients, PlayerRef stands for each present player, and BoardSettings is the
 * settings snapshot the service reads on each call. Player names are cleaned on entry, both in
 * PlayerRef and in AddContributor, so later comparisons always match cleaned against cleaned.
 */
using System;
using System.Collections.Generic;

namespace PeldeBex.BountyBoard
{
    /// <summary>A live bounty on the board.</summary>
    internal sealed class Bounty
    {
        public long Id;
        public BountyKind Kind;
        public string Target;
        public int Required;
        public int Progress;
        public int Coins;

        public List<string> Contributors = new List<string>();

        /// <summary>
        /// Example: Required 10 with Progress 7 gives 3.
        /// </summary>
        public int Remaining { get { return Required - Progress; } }

        /// <summary>Records a participant once, under their cleaned name.</summary>
        public bool AddContributor(string name)
        {
            string clean = BountyRules.CleanPlayerName(name);
            // Returns false and records nothing for a name that cleans to empty, once 32 names are
            // held, or for a name already present. The match is exact and case-sensitive after
            // cleaning.
            if (clean.Length == 0 || Contributors.Count >= BountyRules.MaxContributors) return false;
            foreach (string have in Contributors)
                if (string.Equals(have, clean, StringComparison.Ordinal)) return false;
            Contributors.Add(clean);
            return true;
        }

        /// <summary>
        /// Contributors goes into a new list, so changing the copy's contributors never touches
        /// this bounty; the other fields are values or strings.
        /// </summary>
        public Bounty Copy()
        {
            return new Bounty
            {
                Id = Id,
                Kind = Kind,
                Target = Target,
                Required = Required,
                Progress = Progress,
                Coins = Coins,
                Contributors = new List<string>(Contributors)
            };
        }

        /// <summary>
        /// Contributors are left out, so clients see only the counts and the reward.
        /// </summary>
        public BountyView ToView() { return new BountyView(Id, Kind, Target, Required, Progress, Coins); }
    }

    /// <summary>What the board shows, sent to clients.</summary>
    internal sealed class BountyView
    {
        /// <summary>
        /// The setters are private, so a view cannot change after construction and one instance can
        /// be shared by several messages.
        /// </summary>
        public long Id { get; private set; }
        public BountyKind Kind { get; private set; }
        public string Target { get; private set; }
        public int Required { get; private set; }
        public int Progress { get; private set; }
        public int Coins { get; private set; }

        public BountyView(long id, BountyKind kind, string target, int required, int progress, int coins)
        {
            Id = id;
            Kind = kind;
            // A null target becomes empty, so Same and WriteView never see null.
            Target = target ?? "";
            Required = required;
            Progress = progress;
            Coins = coins;
        }

        public int Remaining { get { return Required - Progress; } }

        /// <summary>
        /// Compares every field, and the target must match exactly; unlike SameTarget, letter case
        /// counts here.
        /// </summary>
        public bool Same(BountyView other)
        {
            return other != null
                && Id == other.Id && Kind == other.Kind
                && string.Equals(Target, other.Target, StringComparison.Ordinal)
                && Required == other.Required && Progress == other.Progress && Coins == other.Coins;
        }
    }

    /// <summary>A player known to the server.</summary>
    internal sealed class PlayerRef
    {
        public long Id { get; private set; }
        public string Name { get; private set; }

        public PlayerRef(long id, string name)
        {
            Id = id;
            // The name is cleaned once here, so HandleKill can compare cleaned report names with
            // Name directly.
            Name = BountyRules.CleanPlayerName(name);
        }
    }

    /// <summary>A snapshot of the owning mod's settings, handed to the service each tick.</summary>
    internal sealed class BoardSettings
    {
        /// <summary>
        /// By default the board is on with three active bounties, daily rotation, a 500-coin cap
        /// and empty pools. The service clamps Active where it reads it.
        /// </summary>
        public bool Enabled = true;
        public int Active = BountyRules.DefaultActive;
        public bool RotateDaily = true;
        public int MaxCoins = BountyRules.DefaultMaxCoins;
        public RewardShare Share;
        public IReadOnlyList<PoolEntry> Kills = new List<PoolEntry>();
        public IReadOnlyList<PoolEntry> Delivers = new List<PoolEntry>();
    }
}
