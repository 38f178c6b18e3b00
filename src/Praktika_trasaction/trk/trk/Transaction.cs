/*
 * Holds a transaction's id, price, status, start volume and dispensed volume as the API returns
 * them.
 */
namespace trk
{
    class Transaction
    {
        public int id;
        public float volumeStart;
        public float price;
        public int status;
        public float volume;
    }
}
