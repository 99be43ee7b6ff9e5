/*
 * Holds two nullable flags, so null stays distinct from false.
 */
namespace RestaurantApp
{
    public class CardPaymentInformation
    {
        public bool? mbway { get; set; }
        public bool? qrcoderansom { get; set; }
    }
}
