/*
 * Declares XML-RPC.NET client proxies for Odoo's external API. Authentication calls authenticate
 * on the common endpoint to get a user id. GetDatabaseIDs and GetRecords both call execute_kw on
 * the object endpoint, one typed for passing a search domain and getting ids back, the other for
 * reading records by id. Callers set Url explicitly.
 */
using CookComputing.XmlRpc;

namespace VELVOVIK2017DatasourceOdoo
{
    [XmlRpcUrl("~/xmlrpc/2/common")]
    class Authentication : XmlRpcClientProtocol
    {
        [XmlRpcMethod("authenticate")]
        public object GetID(string db, string username, string password, string[] userAgentEnv)
        {
            // Invoke looks up the proxy's own method by the name given here and sends the remote
            // name from its XmlRpcMethod attribute, so this string must match the C# method name.
            return Invoke("GetID", new object[] { db, username, password, userAgentEnv });
        }
    }

    [XmlRpcUrl("~/xmlrpc/2/object")]
    class GetDatabaseIDs : XmlRpcClientProtocol
    {
        [XmlRpcMethod("execute_kw")]
        public object[] GetDatabases(string db, string uid, string password, string modelName, string methodName, string[][][] Params)
        {
            return (object[])Invoke("GetDatabases", new object[] { db, uid, password, modelName, methodName, Params });
        }
    }

    [XmlRpcUrl("~/xmlrpc/2/object")]
    class GetRecords : XmlRpcClientProtocol
    {
        [XmlRpcMethod("execute_kw")]
        public XmlRpcStruct[] GetRecord(string db, string uid, string password, string modelName, string methodName, int[] databaseIDs, object Params)
        {
            return (XmlRpcStruct[])Invoke("GetRecord", new object[] { db, uid, password, modelName, methodName, databaseIDs, Params });
        }
    }

    [XmlRpcUrl("https://demo.odoo.com/start")]
    class GetDemoAccount : XmlRpcClientProtocol
    {
        [XmlRpcMethod("start")]
        public XmlRpcStruct getAccount()
        {
            return (XmlRpcStruct)Invoke("getAccount", new object[0]);
        }
    }
}
