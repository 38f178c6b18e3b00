/*
 * Holds the API reply that carries the array of fuel dispensers.
 */
namespace trk
{
    class ApiResponseTrk : ApiResponse.Response
    {
        public Trk[] data { get; set; }
    }
}
