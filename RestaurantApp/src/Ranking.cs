/*
 * Holds a position, a points total and PointsToTop for one ranking.
 */
namespace RestaurantApp
{
    public class Ranking
    {
        public long Position { get; set; }
        public int Points { get; set; }
        public int PointsToTop { get; set; }
    }
}
