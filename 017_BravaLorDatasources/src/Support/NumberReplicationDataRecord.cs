/*
 * One replication row of six string fields, all of which may be null.
 */
using System;
using System.Collections.Generic;
using BravaLor.Datasources.DelphiComDll;

namespace BravaLor.Datasources.Support
{
    public class NumberReplicationDataRecord
    {
        public string PhoneNumber { get; set; }
        public string PhoneLabel { get; set; }
        public string Identifier { get; set; }
        public string DisplayName { get; set; }
        public string Type { get; set; }
        public string PopUpUri { get; set; }


        public string AsCommaText()
        {
            // Field order here must match the column order in NumberReplicationDataRecordSet, or
            // export headers and values would not line up.
            return DelphiSupport.listToCommaText(new List<string>() { PhoneNumber, PhoneLabel, Identifier, DisplayName, Type, PopUpUri });
        }
    }
}
