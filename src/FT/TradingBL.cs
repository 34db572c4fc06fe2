/*
 * Trading-side types: the User object kept in the session under "User", a test for whether a cache
 * entry exists, and the broker table read from the data store.
 */
using System.Data;
using System.Web;

namespace FT.TradingBL {
    public class User {
        public string UserId { get; set; }
        public string GroupId { get; set; }
        public string UserCode { get; set; }
        public bool SSOEnabled { get; set; }
        public string SSOAPPId { get; set; }
        public string SSOInstanceId { get; set; }
        public bool LoginThroughOdin { get; set; }
    }

    public static class CommonMethods {
        public static bool CacheCheck(string strCacheName) {
            // True when any value is cached under the name.
            return HttpContext.Current.Cache[strCacheName] != null;
        }
    }

    public static class Reports {
        // Rows: NSE, BSE, a third exchange, MCX; columns: exchange, name, member id, registration no.
        public static DataTable GetBrokerInfo() {
            return GenericBL.DataStore.Table("broker");
        }
    }
}
