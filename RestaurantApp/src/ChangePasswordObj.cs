/*
 * Carries the current and new password together with the card code.
 */
namespace RestaurantApp
{
    public class ChangePasswordObj
    {
        public string currentPassword { get; set; }
        public string newPassword { get; set; }
        public string codCard { get; set; }
    }
}
