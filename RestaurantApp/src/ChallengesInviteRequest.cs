/*
 * Carries one challenge invite: challenge and guest codes, phone, URL, proposed card and
 * Invite_Name.
 */
namespace RestaurantApp
{
    public class ChallengesInviteRequest
    {
        public long ChallengeCode { get; set; }

        public string MobilePhone { get; set; }

        public string URLString { get; set; }

        public string ProposedCardCode { get; set; }

        public long GuestClientCode { get; set; }

        public string Invite_Name { get; set; }
    }
}
