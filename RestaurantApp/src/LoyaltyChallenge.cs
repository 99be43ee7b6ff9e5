/*
 * Describes one loyalty challenge and its nested details. LoyaltyChallenge carries counts, points,
 * trophy fields and invite settings as plain values. It also links to three collections: targets
 * to reach, targets already met with a Qtd, and trophies earned. Nothing in these classes checks
 * one value against another, so any limits must be applied by the code that reads them.
 */
using System;
using System.Collections.Generic;

namespace RestaurantApp
{
    public class LoyaltyChallenge
    {
        public long Id { get; set; }
        public string External_Tag { get; set; }
        public string Title { get; set; }
        public string ShortDescription { get; set; }
        public string Description { get; set; }
        public string CompletedInfo { get; set; }
        /// <summary>
        /// TargetCount and TargetProgress are independent ints, and nothing here stops progress
        /// from exceeding or lagging the count.
        /// </summary>
        public int TargetCount { get; set; }
        public int TargetProgress { get; set; }
        public int NrTimesCompleted { get; set; }
        public string Image { get; set; }
        public bool IsCompleted { get; set; }
        public int PrizePoints { get; set; }
        public int ChallengeType { get; set; }
        public long PointsToTop { get; set; }
        public int RankKevel { get; set; }
        public bool Trophie { get; set; }
        public string TrophiesImage { get; set; }
        public string TrophiesDescription { get; set; }
        public string TrophiesTag { get; set; }

        public int invite_max { get; set; }

        public int invite_min_points { get; set; }

        public bool invite_allowed { get; set; }

        /// <summary>
        /// The nullable ints keep an unset value as null rather than 0.
        /// </summary>
        public int? available_vouchers { get; set; }
        public int? brand_id { get; set; }

        /// <summary>
        /// The three collections are null when not assigned, so readers must test for null before
        /// enumerating them.
        /// </summary>
        public IEnumerable<LoyaltyChallengesTargets> ChallengesTargets { get; set; }
        public IEnumerable<LoyaltyChallengesTargetCompleted> ChallengesTargetsCompleted { get; set; }
        public IEnumerable<LoyaltyChallengesTrophies> ChallengesTrophies { get; set; }
    }

    public class LoyaltyChallengesTargets
    {
        public int Target_Type { get; set; }
        public string Target_Description { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string FriendlyName { get; set; }
    }

    public class LoyaltyChallengesTargetCompleted
    {
        public int Target_Type { get; set; }
        public string Target_Description { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string FriendlyName { get; set; }
        public int Qtd { get; set; }
    }

    public class LoyaltyChallengesTrophies
    {
        public long TrophieUniqueId { get; set; }
        public long TrophieId { get; set; }
        public long TransactionCode { get; set; }
        public int Points { get; set; }
        /// <summary>
        /// DateCompleted is nullable, so a trophy may carry no completion date.
        /// </summary>
        public DateTime? DateCompleted { get; set; }
    }
}
