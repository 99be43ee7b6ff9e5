namespace RestaurantApp.Model
{
    /// <summary>
    /// The open order of a table or accumulator, with the process id it runs under.
    /// </summary>
    public class AccumulatorDetails
    {
        public long? SymeLioProcessID { get; set; }
    }
}
