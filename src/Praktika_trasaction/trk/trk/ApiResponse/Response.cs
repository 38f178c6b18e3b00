/*
 * Holds the base API reply, which has only an integer status code.
 */
namespace trk.ApiResponse
{
    class Response
    {
        public int status = 0;
    }
}
