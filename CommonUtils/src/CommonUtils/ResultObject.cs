namespace CommonUtils {
    public class ResultObject<T> {
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
        public string ErrorDetail { get; set; }
        public T Result { get; set; }

        // Helper property to quickly check whether the request was successful
        public bool IsSuccess => this.ErrorCode == 0;
        // Helper property to create 1 string for the error and the detail
        public string FullErrorMessage {
            get {
                // Gives "message (code)", followed by " >> detail" only when a detail is present.
                var result = $"{this.ErrorMessage} ({this.ErrorCode})";
                if (!string.IsNullOrWhiteSpace(this.ErrorDetail))
                    result += $" >> {this.ErrorDetail}";
                return result;
            }
        }
    }
}
