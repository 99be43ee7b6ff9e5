/*
 * Wraps an array of PrizeResponse items under Prizes.
 */
namespace RestaurantApp
{
    public class ListPrizesResponse
    {
        public PrizeResponse[] Prizes { get; set; }
    }
}
