/*
 * A list of untyped objects that has only an empty constructor.
 */
using System.Collections.Generic;

namespace Cloud.Crm.ExactOnline.Model
{
    public class Results : List<object>
    {
        public Results() { }
    }
}
