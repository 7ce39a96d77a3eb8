// Stand-in for Microsoft.Xrm.Tooling.Connector.CrmServiceClient (package
// Microsoft.CrmSdk.XrmTooling.CoreAssembly, not to be had here: it needs Microsoft.CrmSdk.Deployment).
// Only the members that 021 (RenraBex.TDatasourceDynamics365) calls. Dynamics 365's sign-in service
// (Azure AD / Microsoft identity platform) cannot be reached from this machine and is not rebuilt:
// the client reads and checks the connection string, then, like the real one when its sign-in
// fails, holds no organisation client and tells why in LastCrmError.
using System;
using System.Data.Common;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.WebServiceClient;

namespace Microsoft.Xrm.Tooling.Connector
{
    public class CrmServiceClient
    {
        /// <summary>Signs in with a connection string ("AuthType=OAuth;Username=..;Password=..;Url=..;AppId=..;RedirectUri=..").</summary>
        public CrmServiceClient(string crmConnectionString)
        {
            var lParts = new DbConnectionStringBuilder();
            try
            {
                lParts.ConnectionString = crmConnectionString;
            }
            catch (ArgumentException ex)
            {
                LastCrmError = "Unable to parse the connection string: " + ex.Message;
                return;
            }
            string lAuthType = Value(lParts, "AuthType");
            string[] lRequired = string.Equals(lAuthType, "OAuth", StringComparison.OrdinalIgnoreCase)
                ? new[] { "Url", "Username", "Password", "AppId", "RedirectUri" }
                : new[] { "Url" };
            if (lAuthType == "")
            {
                LastCrmError = "The connection string names no AuthType.";
                return;
            }
            foreach (string lKey in lRequired)
            {
                if (Value(lParts, lKey) == "")
                {
                    LastCrmError = "The connection string lacks " + lKey + " for AuthType " + lAuthType + ".";
                    return;
                }
            }
            if (!Uri.TryCreate(Value(lParts, "Url"), UriKind.Absolute, out Uri lUrl))
            {
                LastCrmError = "The connection string's Url is not an absolute address: " + Value(lParts, "Url");
                return;
            }
            LastCrmError = "Unable to Login to Dynamics CRM: no " + lAuthType + " sign-in service for " + lUrl.Host
                + " is reachable from this machine (Dynamics 365 and its sign-in service are not rebuilt here).";
        }

        static string Value(DbConnectionStringBuilder aParts, string aKey)
        {
            return aParts.TryGetValue(aKey, out object lValue) ? Convert.ToString(lValue).Trim() : "";
        }

        /// <summary>The web API client after a sign-in; null when it failed.</summary>
        public OrganizationWebProxyClient OrganizationWebProxyClient { get; private set; }

        /// <summary>The older SOAP service proxy after a sign-in; null when it failed.</summary>
        public OrganizationServiceProxy OrganizationServiceProxy { get; private set; }

        /// <summary>Why the last action failed.</summary>
        public string LastCrmError { get; private set; } = "";
    }
}
