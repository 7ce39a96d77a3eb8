/*
 * Session entry holding the current division as text and the full name.
 */
using Newtonsoft.Json;

namespace Cloud.Crm.ExactOnline.Model
{
    public class SessionInfo
    {
        public string CurrentDivision { get; set; }
        public string FullName { get; set; }

    }
}
