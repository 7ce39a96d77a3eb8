/*
 * Holds a user name, password and site as three settable strings.
 */
using Newtonsoft.Json;

namespace TelteBex {
    public class TSoldeDexDatasourceSettings {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Site { get; set; }
    }
}
