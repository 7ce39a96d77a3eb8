// Stand-in for Microsoft.Exchange.WebServices.Autodiscover (the Exchange Web Services Managed API), which is not served here.
// Only the members that 011's ExchangeWebServicesInstance calls: GetUserSettings asks the autodiscover service of the
// stand-in server (stubs/webapis/services/ews.py) at https://<domain>/autodiscover/autodiscover.svc with the credentials.
using System;
using System.Collections.Generic;
using System.Net;
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json.Linq;

namespace Microsoft.Exchange.WebServices.Autodiscover
{
    public delegate bool AutodiscoverRedirectionUrlValidationCallback(string redirectionUrl);

    public enum UserSettingName { UserDN, InternalRpcClientServer, ExternalEwsUrl }

    public class GetUserSettingsResponse
    {
        public IDictionary<UserSettingName, object> Settings { get; } = new Dictionary<UserSettingName, object>();
    }

    public class AutodiscoverService
    {
        readonly string domain;

        public AutodiscoverService(string domain, ExchangeVersion requestedServerVersion) { this.domain = domain; }

        public ExchangeCredentials Credentials { get; set; }
        public bool EnableScpLookup { get; set; }
        /// <summary>Asked before following a redirection; the stand-in service sends none.</summary>
        public AutodiscoverRedirectionUrlValidationCallback RedirectionUrlValidationCallback { get; set; }
        public bool PreAuthenticate { get; set; }
        public bool KeepAlive { get; set; }

        /// <summary>The settings the service holds for the user; an unreachable service gives AutodiscoverLocalException,
        /// a refusal (wrong credentials, unknown user) AutodiscoverRemoteException.</summary>
        public GetUserSettingsResponse GetUserSettings(string userSmtpAddress, params UserSettingName[] userSettingNames)
        {
            var names = new JArray();
            foreach (var n in userSettingNames) names.Add(n.ToString());
            JObject reply;
            try
            {
                reply = Http.Post(new Uri("https://" + domain + "/autodiscover/autodiscover.svc"), Credentials,
                    new JObject { ["op"] = "GetUserSettings", ["user"] = userSmtpAddress, ["settings"] = names }, out WebHeaderCollection headers);
            }
            catch (ServiceRequestException e) when ((e.InnerException as WebException)?.Response == null)
            {
                throw new AutodiscoverLocalException("The Autodiscover service couldn't be located.", e);
            }
            catch (ServiceRequestException e)
            {
                throw new AutodiscoverRemoteException(e.Message, e);
            }
            var response = new GetUserSettingsResponse();
            foreach (var setting in (JObject)reply["settings"])
                response.Settings[(UserSettingName)Enum.Parse(typeof(UserSettingName), setting.Key)] = (string)setting.Value;
            return response;
        }
    }
}
