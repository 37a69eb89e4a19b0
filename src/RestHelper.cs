/*
 * Fetches a string by HTTP GET from the URL held in the KeyServerUrl app setting.
 */
using System.Configuration;
using System.Net.Http;
using System.Threading.Tasks;

namespace CallRestfulApiInWinform
{
    public class RestHelper
    {
        public static async Task<string> Key()
        {
            using (HttpClient client = new HttpClient())
            {
                // Awaiting inside the using keeps the client alive until the response arrives;
                // failure status codes throw instead of returning.
                return await client.GetStringAsync(ConfigurationManager.AppSettings["KeyServerUrl"]);
            }
        }
    }
}
