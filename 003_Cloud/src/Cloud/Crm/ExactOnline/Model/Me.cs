/*
 * Wraps the d.results list of SessionInfo entries in the same nested layout.
 */
using System.Collections.Generic;

namespace Cloud.Crm.ExactOnline.Model
{
    public class Me
    {
        public class Data
        {
            public List<SessionInfo> results { get; set; }
        }

        public Data d { get; set; }

    }
}
