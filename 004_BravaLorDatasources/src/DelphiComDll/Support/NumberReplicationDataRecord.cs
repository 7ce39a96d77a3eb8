/*
 * Holds one phone-number record and writes it as quoted comma text: the five fixed fields in
 * order, then each pop-up item's value in list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BravaLor.Datasources.DelphiComDll.Support
{
    public class NumberReplicationDataRecord
    {
        protected List<PopUpItem> popUpItems = new List<PopUpItem>();
        public string PhoneNumber
        {
            get;
            set;
        }
        public string PhoneLabel
        {
            get;
            set;
        }
        public string Identifier
        {
            get;
            set;
        }
        public string DisplayName
        {
            get;
            set;
        }
        public string Type
        {
            get;
            set;
        }
        public IEnumerable<PopUpItem> PopUpItems
        {
            get
            {
                return popUpItems;
            }
        }
        public string GetPopupItem(String Item)
        {
            // First throws InvalidOperationException when no item has this name; if names repeat,
            // the first match wins.
            return popUpItems.First(x => x.Name == Item).Value;
        }
        public void SetPopUpItem(String Name, String Value)
        {
            // Only updates an existing item; nothing here adds one, so the item must already be in
            // the protected list.
            popUpItems.First(x => x.Name == Name).Value = Value;
        }
        /// <summary>
        /// Field order matches the header from NumberReplicationDataRecordSet, which lists the same
        /// five fields first; null fields become empty quoted values.
        /// </summary>
        public string AsCommaText()
        {
            List<string> record = new List<string>();
            record.Add(PhoneNumber);
            record.Add(PhoneLabel);
            record.Add(Identifier);
            record.Add(DisplayName);
            record.Add(Type);
            foreach (PopUpItem popUpItem in PopUpItems)
            {
                record.Add(popUpItem.Value);
            }
            return DelphiSupport.listToCommaText(record);
        }

    }
}
