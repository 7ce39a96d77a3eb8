/*
 * Shared comma-text helper: each item is quoted with inner quotes doubled, null becomes "", and
 * items are joined by commas, so x"y and null give "x""y","".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaLor.Datasources.DelphiComDll
{
    public static class DelphiSupport
    {
        public static string listToCommaText(IEnumerable<string> record)
        {
            var stringList = new List<string>();
            foreach (var item in record)
            {
                if (item != null)
                {
                    stringList.Add("\"" + item.Replace("\"", "\"\"") + "\"");
                }
                else
                {
                    stringList.Add("\"\"");
                }
            }

            return string.Join(",", stringList);
        }
    }
}
