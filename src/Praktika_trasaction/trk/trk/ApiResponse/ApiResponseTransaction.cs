/*
 * Holds the API reply that carries a single transaction record.
 */
namespace trk.ApiResponse
{
    class ApiResponseTransaction : Response
    {
        public Transaction data;
    }
}
