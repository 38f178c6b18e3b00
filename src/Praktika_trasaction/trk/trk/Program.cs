/*
 * Starts the service: it loads the list of dispensers and their addresses from the HTTP API and
 * prepares each one's serial port. It then starts a one-second polling timer per dispenser. After
 * that, the main thread only waits on the console so that the timer callbacks keep running.
 */
using System;
using RestSharp;
using Newtonsoft.Json;

namespace trk
{
    class Program
    {
        static Trk[] trks;
        /// <summary>
        /// Kept in a static field so the timers stay referenced; an unreferenced
        /// System.Threading.Timer can be garbage-collected and stop firing.
        /// </summary>
        static System.Threading.Timer[] t;

        static void Main(string[] args)
        {
            createTrk();
            // Blocks the main thread; pressing Enter ends the process and with it every polling
            // timer.
            Console.ReadLine();
        }


        static void createTrk()
        {
            var client = new RestClient("http://api");
            var request = new RestRequest("trk", Method.GET);
            // "expand=addresses" asks the API to nest each dispenser's addresses, which Json.NET
            // fills into Trk.addresses.
            request.AddParameter("expand", "addresses");
            IRestResponse response = client.Execute(request);

            // Any failure, such as empty content, invalid JSON or a missing data array, lands in
            // the catch block, and then no timers are started.
            try
            {
                var data = JsonConvert.DeserializeObject<ApiResponseTrk>(response.Content);

                // A status other than 200 leaves trks null and starts nothing, without any
                // message.
                if (data.status == 200)
                {
                    trks = data.data;

                    t = new System.Threading.Timer[trks.Length];

                    for (int i = 0; i < trks.Length; i++)
                    {
                        // The serial port must be configured before the first tick, because the
                        // timer's due time of 0 fires the callback at once.
                        trks[i].install();
                        t[i] = new System.Threading.Timer(trks[i].sendRequestTrkAddressesStatus, null, 0, 1000);
                    }
                }
            }
            catch(Exception e)
            {
                Console.WriteLine("Проблемы с сервером!");
            }
        }
    }
}
