/*
 * Exception that carries an HTTP status code and its own message text; that text is kept in
 * MessageException, since the base Exception receives no message.
 */
namespace RestaurantApp {
    using System;
    using System.Net;

    public class HTTPException : Exception
    {
        String _message;
        HttpStatusCode _code;

        public String MessageException
        {
            get { return _message; }
            set { _message = value; }
        }

        public HttpStatusCode Code
        {
            get { return _code; }
            set { _code = value; }
        }

        public HTTPException(String message, HttpStatusCode code)
        {
            _message = message;
            _code = code;
        }
    }
}
