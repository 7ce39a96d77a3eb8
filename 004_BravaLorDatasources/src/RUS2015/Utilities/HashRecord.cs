/*
 * Pairs a hash string with untyped data, and the event args expose a sequence of them as a public
 * field.
 */
using System;
using System.Collections.Generic;

namespace BravaLor.Datasources.RUS2015.Utilities
{
    public class HashRecordEventArgs : EventArgs
    {
        public IEnumerable<HashRecord> HashData;
    }

    public class HashRecord
    {
        public string Hash { get; set; }
        public object Data { get; set; }
    }
}
