/*
 * Reads a mailbox's Contacts folder through Exchange Web Services and turns each contact into a
 * row of quoted comma-separated text. Callers must first call GetServiceBinding, which builds the
 * ExchangeService from an explicit URL or from autodiscover and caches the service URL and a store
 * id. Next they call BindContactsFolder, which caches the folder and its item total. Then they
 * call GetRecords or GetCommaTextRecords. Every row has one column per CompleteName property, one
 * per PhoneNumberKey, then StoreId, EntryId and OwaUrl, and the label and map rows follow that
 * same order. Errors go to OnLog and come back as false or null instead of being thrown.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Web;
using System.Text;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Exchange.WebServices.Autodiscover;

namespace EWSDatasourceDll
{
    internal class ExchangeWebServicesInstance
    {
        private string _serviceurl = "";
        private string _autodiscoverurl = "";
        private string _username = "";
        private ExchangeService _service;
        private ContactsFolder _contactsfolder;
        /// <summary>
        /// Fixes the order of the name columns in the label and map rows, while
        /// getContactRecordValues repeats the same reflection call for each page, so columns line
        /// up only while both return the same order.
        /// </summary>
        private PropertyInfo[] _completename = typeof(CompleteName).GetProperties();
        /// <summary>
        /// Gives one phone column for each PhoneNumberKey value, in enum order.
        /// </summary>
        private Array _phonenumberkeys = Enum.GetValues(typeof(PhoneNumberKey));
        /// <summary>
        /// Is computed once per successful binding and written into every record's StoreId column,
        /// and is empty when the autodiscover lookup fails.
        /// </summary>
        private string _storeId;

        public event LogEventHandler OnLog;
        public event ProgressEventHandler OnProgress;

        public string ExchangeServiceUrl
        {
            get { return _serviceurl; }
        }

        /// <summary>
        /// An empty ExchangeServiceUrl makes getBinding use autodiscover from Username. Returns
        /// false when getBinding yields null or anything throws, and the message goes to OnLog.
        /// </summary>
        public bool GetServiceBinding(string Username, string Password, string ExchangeServiceUrl)
        {
            bool ret = false;

            try
            {
                _username = Username;
                _service = getBinding(Username, Password, ExchangeServiceUrl);
                if (_service != null)
                {
                    _serviceurl = _service.Url.ToString();  // Store the service url for later use
                    // This lookup swallows its own errors, so a failure here only blanks the
                    // StoreId column and does not fail the binding.
                    _storeId = GetStoreObjectEntryID(_username);
                    FireLog("Service URL: " + _serviceurl);
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                FireLog(ex.Message);
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Needs a successful GetServiceBinding first, because a null _service makes Bind throw and
        /// return false. The folder's TotalCount is captured now and drives the paging loop, so
        /// items added later are not counted until it is bound again.
        /// </summary>
        public bool BindContactsFolder()
        {
            bool ret = false;

            try
            {
                _contactsfolder = ContactsFolder.Bind(_service, WellKnownFolderName.Contacts, new PropertySet(BasePropertySet.IdOnly, FolderSchema.TotalCount));

                if (_contactsfolder != null)
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                FireLog(ex.Message);
                if (ex.InnerException != null)
                {
                    FireLog(ex.InnerException.Message);
                }
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Returns the single label row inside a list, and null on failure instead of an empty
        /// list.
        /// </summary>
        public List<string> GetFieldLabels()
        {
            List<string> result = new List<string>();

            try
            {
                result.Add(getContactRecordFieldLabels());
            }
            catch (Exception ex)
            {
                FireLog(ex.Message);
                return null;
            }

            return result;
        }

        public List<string> GetFieldMap()
        {
            List<string> result = new List<string>();

            try
            {
                result.Add(getContactRecordFieldMap());
            }
            catch (Exception ex)
            {
                FireLog(ex.Message);
                return null;
            }

            return result;
        }

        /// <summary>
        /// Puts the label row first, then one row per contact, with no field-map row. Any exception
        /// discards rows already read and returns null.
        /// </summary>
        public List<string> GetRecords(int Count)
        {
            List<string> result = new List<string>();

            try
            {
                result.Add(getContactRecordFieldLabels());
                result.AddRange(getContactRecordValues(Count));
            }
            catch (Exception ex)
            {
                FireLog(ex.Message);
                return null;
            }

            return result;
        }

        public string GetCommaTextRecords(int Count)
        {
            List<string> result = new List<string>();

            try
            {
                result.Add(getContactRecordFieldLabels());
                result.Add(getContactRecordFieldMap());
                result.AddRange(getContactRecordValues(Count));
            }
            catch (Exception ex)
            {
                FireLog(ex.Message);
                return null;
            }

            // Each element is already a quoted, comma-joined row, so this call quotes each row
            // again as one field and doubles its quotes. For example, the row "a","b" becomes
            // """a"",""b""", and rows are joined by commas rather than line breaks.
            return listToCommaText(result);
        }

        private string getContactRecordFieldLabels()
        {
            var result = new List<string>();

            foreach (var n in _completename)
            {
                result.Add(n.Name);
            }

            foreach (var n in _phonenumberkeys)
            {
                result.Add(n.ToString());
            }

            result.Add("StoreId");
            result.Add("EntryId");
            result.Add("OwaUrl");

            return listToCommaText(result);
        }

        /// <summary>
        /// Produces one code per label column in the same order: "C" for each CompleteName property
        /// and for the three trailing columns, and "S" for each phone column.
        /// </summary>
        private string getContactRecordFieldMap() {
            var result = new List<string>();
            
            foreach (var n in _completename)
            {
                result.Add("C");
            }

            foreach (var n in _phonenumberkeys)
            {
                result.Add("S");
            }

            result.Add("C");
            result.Add("C");
            result.Add("C");

            return listToCommaText(result);
        }

        /// <summary>
        /// Count of zero or less, or an empty folder (whose page size of zero ItemView refuses),
        /// returns an empty list without calling the server. Each page is added whole, so the
        /// result can exceed Count. For example, Count 1500 gives two pages of 1000.
        /// </summary>
        private List<string> getContactRecordValues(int Count)
        {
            var result = new List<string>();
            bool moreitems = true;
            int offset = 0;
            int progress = 0;

            while (moreitems && result.Count < Count && _contactsfolder.TotalCount > 0)
            {
                var propcompletename = typeof(CompleteName).GetProperties();
                var propPhoneNumbers = Enum.GetValues(typeof(PhoneNumberKey));
                // Sets the page size to the smallest of the folder total, Count and 1000. For
                // example, TotalCount 250 with Count 5000 gives 250, and TotalCount 4000 with
                // Count 1500 gives 1000.
                ItemView view = new ItemView((_contactsfolder.TotalCount < (Count >= 1000 ? 1000 : Count) ? _contactsfolder.TotalCount : (Count >= 1000 ? 1000 : Count)));
                view.Offset = offset;
                PropertySet propSet = new PropertySet(BasePropertySet.FirstClassProperties);
                ExtendedPropertyDefinition entryIdProperty = new ExtendedPropertyDefinition(0x0FFF, MapiPropertyType.Binary);
                propSet.Add(ItemSchema.StoreEntryId);
                // Requesting the entry-id property in the view lets TryGetProperty below read it
                // from the search results.
                propSet.Add(entryIdProperty);
                view.PropertySet = propSet;
                FindItemsResults<Item> contactItems = _service.FindItems(WellKnownFolderName.Contacts, view);

                // Items that are not contacts add no row, but they still advance the progress
                // count.
                foreach (Item itm in contactItems)
                {
                    // Verifying that the item is a contact
                    if (itm is Contact)
                    {
                        Contact contact = itm as Contact;
                        List<string> contactrecord = new List<string>();
                        
                        foreach (var c in propcompletename)
                        {
                            try
                            {
                                // A property that isn't a string, or a null CompleteName, throws
                                // here and becomes an empty field, which keeps the column count
                                // fixed.
                                contactrecord.Add((string)c.GetValue(contact.CompleteName, null));
                            }
                            catch {
                                contactrecord.Add("");
                            }
                        }

                        foreach (PhoneNumberKey n in propPhoneNumbers)
                        {
                            try
                            {
                                // A lookup that throws gives an empty field, so every row keeps
                                // one column per key.
                                contactrecord.Add(contact.PhoneNumbers[n]);
                            }
                            catch
                            {
                                contactrecord.Add("");
                            }
                        }
                        
                        contactrecord.Add(_storeId);
                        
                        byte[] bytes = null;

                        string entryId = "";
                        if (contact.TryGetProperty(entryIdProperty, out bytes))
                        {
                            // BitConverter yields dash-separated upper-case pairs, so bytes
                            // 0x0A,0x1B become "0A1B"; if the property is absent the field stays
                            // empty.
                            entryId = BitConverter.ToString(bytes).Replace("-", "");
                        }

                        contactrecord.Add(entryId);

                        // This costs two more server calls per contact, a bind and a load.
                        string owaurl = getOWAURLFromContact(contact);
                        contactrecord.Add(owaurl);

                        string resultrecord = listToCommaText(contactrecord);

                        FireLog("Add contactRecord: " + resultrecord);

                        result.Add(resultrecord);
                    }

                    // The progress index keeps counting across pages, while the total comes from
                    // the server's item count for the folder.
                    FireProgress(++progress, contactItems.TotalCount);
                }

                moreitems = contactItems.MoreAvailable;
                if (moreitems)
                {
                    // NextPageOffset is nullable and is cast only when MoreAvailable says another
                    // page exists.
                    offset = (int) contactItems.NextPageOffset;
                }
            }

            return result;
        }

        /// <summary>
        /// Concatenates the fixed header constants with the hex of the user's RPC server name and
        /// legacy DN, each followed by "00". Any exception, or a reply with fewer than two
        /// settings, gives "".
        /// </summary>
        private string GetStoreObjectEntryID(string UserName)
        {
            try
            {
                //using custom method to generate store ID
                string MSCopHexHeader = "00000000"; // Constant
                string ProviderId = "38A1BB1005E5101AA1BB08002B2A56C2"; //The identification number of the MAPI store provider
                string strFlags = "0000"; //Flags is a four-character string of 0s and 1s representing the store stub flags as a binary number
                string strVersion = "454D534D44422E444C4C00000000"; //Constant
                string Filler = "00000000"; // Constant
                string strMUIDString = "1B55FA20AA6611CD9BC800AA002FC45A"; //Constant
                string FolderTypeByte = "0C000000"; // Constant
                
                // find the Legacy Exchange DN and the RPC client server
                AutodiscoverService adService = new AutodiscoverService(_service.Url.Authority, ExchangeVersion.Exchange2013);
                adService.Credentials = _service.Credentials;
                adService.EnableScpLookup = false;
                adService.RedirectionUrlValidationCallback = new AutodiscoverRedirectionUrlValidationCallback(redirectionUrlValidationCallback);
                adService.PreAuthenticate = true;
                adService.KeepAlive = false;
                GetUserSettingsResponse response = adService.GetUserSettings(UserName, UserSettingName.UserDN, UserSettingName.InternalRpcClientServer);

                // Only two settings are requested, so a count of two means both are present.
                if (response.Settings.Count >= 2)
                {
                    // get LegacyExchange DN and server name
                    string LegacyExchangeDNString = (string)response.Settings[UserSettingName.UserDN];
                    string ServerName = (string)response.Settings[UserSettingName.InternalRpcClientServer];
                    
                    //Combine the constants with the server name and the Legacy Exchange DN
                    return MSCopHexHeader + ProviderId + strFlags + strVersion + Filler + strMUIDString + FolderTypeByte + StringToHex(ServerName) + "00" + StringToHex(LegacyExchangeDNString) + "00";
                }

                return ""; // If Settings does not have the required properties or fewer than 2 properties, return an empty string.
            }
            catch (AutodiscoverLocalException ex)
            {
                FireLog("AutodiscoverLocalException in GetStoreId() Message=" + ex.Message);
                return ""; // Return an empty string if an AutodiscoverLocalException is caught.
            }
            catch (Exception ex)
            {
                FireLog("Exception in GetStoreId() Message=" + ex.Message);
                return ""; // Return an empty string if an exception is caught.
            }
        }

        /// <summary>
        /// Turns each character into its code in lowercase hex with at least two digits, so "AB"
        /// gives "4142". Codes above 0xFF give more digits, and empty input gives "".
        /// </summary>
        private static string StringToHex(string asciiString)
        {

            string hex = "";
            // Convert character to integer. Then convert integer to hex equivalent
            foreach (var charValue in asciiString)
            {
                hex +=
                    string.Format("{0:x2}", Convert.ToUInt32(((int) charValue).ToString()));
            }

            return hex;

        }

        /// <summary>
        /// Wraps each value in double quotes, doubles any quotes inside it and turns null into "".
        /// For example, He said "hi" becomes "He said ""hi""". Values are joined by commas with no
        /// line ending.
        /// </summary>
        private string listToCommaText(List<string> record)
        {
            List<string> safeRecord = new List<string>();

            foreach (string n in record)
            {
                if (n != null)
                {
                    safeRecord.Add("\"" + n.Replace("\"", "\"\"") + "\"");
                }
                else
                {
                    safeRecord.Add("\"\"");
                }
            }
            return string.Join(",", safeRecord.ToArray());
        }

        private string contactPropertyAsString(string Property)
        {
            return Property;
        }

        #region ServiceBinding
        /// <summary>
        /// The local _service shadows the field and is assigned by the caller. Only
        /// AutodiscoverRemoteException turns into null; other exceptions, such as a malformed URL,
        /// reach GetServiceBinding's catch.
        /// </summary>
        private ExchangeService getBinding(string username, string password, string url)
        {
            ExchangeService _service = new ExchangeService(ExchangeVersion.Exchange2013);
            
            _service.Credentials = new WebCredentials(username, password);

            try
            {
                // A null url is not equal to "", so it reaches new Uri(null), which throws.
                if (url != "")
                {
                    _service.Url = new Uri(url);
                }
                else
                {
                    _service.AutodiscoverUrl(username, new AutodiscoverRedirectionUrlValidationCallback(redirectionUrlValidationCallback));
                }
            }
            catch (AutodiscoverRemoteException ex)
            {
                FireLog(ex.Message);
                return null;
            }

            return _service;
        }

        /// <summary>
        /// Accepts only absolute https redirection URLs and stores the last one accepted. Anything
        /// else is logged and refused, which stops that redirection.
        /// </summary>
        private bool redirectionUrlValidationCallback(string redirectionUrl)
        {
            Uri redirectionUri;
            if (!Uri.TryCreate(redirectionUrl, UriKind.Absolute, out redirectionUri)
                || !string.Equals(redirectionUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                FireLog("Autodiscover redirection rejected: " + redirectionUrl);
                return false;
            }

            _autodiscoverurl = redirectionUrl;
            return true;
        }
        #endregion

        /// <summary>
        /// Builds the link from the service URL's scheme and host, "/owa/" and the read-form query
        /// string, dropping the service URL's port and path.
        /// </summary>
        private string getOWAURLFromContact(Contact contact)
        {
            ExchangeServerInfo ServerInfo = _service.ServerInfo;
            string builder = string.Empty;
            string owaItemID = contact.Id.UniqueId;
            string owaItemUrlPattern = string.Empty;

            Contact BoundContact = Contact.Bind(_service, contact.Id);
            BoundContact.Load(new PropertySet(BasePropertySet.IdOnly, ItemSchema.WebClientReadFormQueryString));
            if (ServerInfo.MajorVersion == 15 && ServerInfo.MajorBuildNumber < 775 && ServerInfo.MinorBuildNumber < 9)
            {
                // On Exchange 2013 versions before CU7, the WebClientReadFormQueryString property is not populated.
                // So we must build it manually
                builder = string.Format("#viewmodel=_y.$Ep&ItemID={0}",
                                        HttpUtility.UrlEncode(owaItemID, Encoding.UTF8));

            }
            else
            {
                // on CU7 and later we can grab it from here.
                builder = BoundContact.WebClientReadFormQueryString;
            }

            Uri serviceUri = _service.Url;
            owaItemUrlPattern = string.Format("{0}://{1}/owa/{2}", serviceUri.Scheme, serviceUri.Host, builder);

            FireLog("owaReadAccessUrl=" + owaItemUrlPattern);

            return owaItemUrlPattern;

        }

        #region eventraiser
        /// <summary>
        /// Tags each message with the class name before passing it to the handlers.
        /// </summary>
        protected virtual void FireLog(String Log)
        {
            try
            {
                if (this.OnLog != null)
                {
                    OnLog("[ExchangeWebServicesInstance]: " + Log);
                }
            }
            catch
            {
                // We never stop the code, if the log function doesnt fire we just ignore this.
            }
        }

        protected virtual void FireProgress(int ExportIndex, int RecordCount)
        {
            try
            {
                if (this.OnProgress != null)
                {
                    OnProgress(ExportIndex, RecordCount);
                }
            }
            catch
            {
                // We never stop the code, if the progress function doesnt fire we just ignore this.
            }
        }
        #endregion
    }
}
