using RestaurantApp.Model;

namespace RestaurantApp
{
    /// <summary>
    /// What a scanned QR code points at: a store, a table of a store, or a kiosk transaction.
    /// </summary>
    public class QRCodeResult
    {
        public enum ErrorResult
        {
            Store_OK,
            Store_Invalid,
            QRCodeTable_OK,
            TransactionKiosque_OK,
            TransactionKiosque_needLogin
        }

        public enum TypeResult
        {
            Store,
            QRCodetable,
            TransactionKiosque
        }

        public ErrorResult Result { get; set; }
        public StoreObject Store { get; set; }
        public TypeResult Type { get; set; }
        public long? TransactionID { get; set; }
    }
}
