/*
 * Load reads these settings from NewPayConfig.json beside the plugin assembly: the service
 * address, a manual-payment switch and a payment lifetime in seconds. A missing file throws.
 */
using System.IO;
using Newtonsoft.Json;

namespace Plugin.NewPay
{
    public class NewPayConfig
    {
        public string Address { get; set; }
        public bool ManualPayment { get; set; }
        public int PayLifetimeInSecond { get; set; }

        public static NewPayConfig Load()
        {
            var path = Path.Combine(Path.GetDirectoryName(typeof(NewPayConfig).Assembly.Location), "NewPayConfig.json");
            return JsonConvert.DeserializeObject<NewPayConfig>(File.ReadAllText(path));
        }
    }
}
