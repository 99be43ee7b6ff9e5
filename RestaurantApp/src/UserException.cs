namespace RestaurantApp
{
    using System;

    /// <summary>
    /// Raised when an operation needs a logged-in user and there is none.
    /// </summary>
    public class UserException : Exception
    {
        public UserException(string message)
            : base(message)
        {
        }
    }
}
