// Stand-in for CookComputing.XmlRpc (XML-RPC.NET), which the served NuGet copy does not hold.
// Only the members that 016 (XmlRpcInterfaces.cs, TDatasourceOdoo) use: a client that speaks
// real XML-RPC over HTTP (methodCall / methodResponse / fault), written from those callers.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;

namespace CookComputing.XmlRpc
{
    /// <summary>The server's endpoint of a proxy class.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    public class XmlRpcUrlAttribute : Attribute
    {
        public XmlRpcUrlAttribute(string uri) { Uri = uri; }
        public string Uri { get; }
    }

    /// <summary>The XML-RPC method name that a proxy method calls.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class XmlRpcMethodAttribute : Attribute
    {
        public XmlRpcMethodAttribute(string method) { Method = method; }
        public string Method { get; }
    }

    /// <summary>An XML-RPC struct: member name to value.</summary>
    public class XmlRpcStruct : Hashtable
    {
    }

    /// <summary>A fault answered by the server.</summary>
    public class XmlRpcFaultException : Exception
    {
        public XmlRpcFaultException(int faultCode, string faultString)
            : base("Server returned a fault exception: [" + faultCode + "] " + faultString)
        {
            FaultCode = faultCode;
            FaultString = faultString;
        }
        public int FaultCode { get; }
        public string FaultString { get; }
    }

    /// <summary>Base of the proxy classes: Invoke sends the call of the named proxy method.</summary>
    public class XmlRpcClientProtocol
    {
        public XmlRpcClientProtocol()
        {
            var lUrl = (XmlRpcUrlAttribute)Attribute.GetCustomAttribute(GetType(), typeof(XmlRpcUrlAttribute));
            Url = lUrl?.Uri;
        }

        public string Url { get; set; }

        /// <summary>Calls the XML-RPC method of this class's method aMethodName ([XmlRpcMethod] name, else
        /// its own name) with aParameters and returns the answer converted to that method's return type.</summary>
        public object Invoke(string aMethodName, object[] aParameters)
        {
            MethodInfo lMethod = GetType().GetMethod(aMethodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (lMethod == null)
                throw new MissingMethodException(GetType().Name, aMethodName);
            var lAttr = (XmlRpcMethodAttribute)Attribute.GetCustomAttribute(lMethod, typeof(XmlRpcMethodAttribute));
            string lRpcName = lAttr?.Method ?? aMethodName;

            var lBody = new StringBuilder("<?xml version=\"1.0\"?><methodCall><methodName>");
            lBody.Append(SecurityElement(lRpcName)).Append("</methodName><params>");
            foreach (object lParam in aParameters)
            {
                lBody.Append("<param>");
                WriteValue(lBody, lParam);
                lBody.Append("</param>");
            }
            lBody.Append("</params></methodCall>");

            var lRequest = (HttpWebRequest)WebRequest.Create(Url);
            lRequest.Method = "POST";
            lRequest.ContentType = "text/xml";
            byte[] lBytes = Encoding.UTF8.GetBytes(lBody.ToString());
            lRequest.ContentLength = lBytes.Length;
            using (Stream lStream = lRequest.GetRequestStream())
                lStream.Write(lBytes, 0, lBytes.Length);

            var lDoc = new XmlDocument();
            using (var lResponse = (HttpWebResponse)lRequest.GetResponse())
            using (Stream lStream = lResponse.GetResponseStream())
                lDoc.Load(lStream);

            XmlNode lFault = lDoc.SelectSingleNode("/methodResponse/fault/value");
            if (lFault != null)
            {
                var lStruct = (Hashtable)ReadValue(lFault);
                throw new XmlRpcFaultException(Convert.ToInt32(lStruct["faultCode"]), Convert.ToString(lStruct["faultString"]));
            }
            XmlNode lValue = lDoc.SelectSingleNode("/methodResponse/params/param/value");
            if (lValue == null)
                throw new XmlException("Response contains neither a value nor a fault.");
            return ConvertTo(ReadValue(lValue), lMethod.ReturnType);
        }

        static string SecurityElement(string aText) => System.Security.SecurityElement.Escape(aText);

        static void WriteValue(StringBuilder aOut, object aValue)
        {
            aOut.Append("<value>");
            switch (aValue)
            {
                case null:
                    throw new ArgumentNullException(nameof(aValue), "XML-RPC has no null value.");
                case string s:
                    aOut.Append("<string>").Append(SecurityElement(s)).Append("</string>");
                    break;
                case bool b:
                    aOut.Append("<boolean>").Append(b ? "1" : "0").Append("</boolean>");
                    break;
                case int i:
                    aOut.Append("<int>").Append(i.ToString(CultureInfo.InvariantCulture)).Append("</int>");
                    break;
                case double d:
                    aOut.Append("<double>").Append(d.ToString("R", CultureInfo.InvariantCulture)).Append("</double>");
                    break;
                case DateTime t:
                    aOut.Append("<dateTime.iso8601>").Append(t.ToString("yyyyMMdd'T'HH':'mm':'ss", CultureInfo.InvariantCulture)).Append("</dateTime.iso8601>");
                    break;
                case IDictionary dict:
                    aOut.Append("<struct>");
                    foreach (DictionaryEntry e in dict)
                        WriteMember(aOut, Convert.ToString(e.Key, CultureInfo.InvariantCulture), e.Value);
                    aOut.Append("</struct>");
                    break;
                case Array array:
                    aOut.Append("<array><data>");
                    foreach (object item in array)
                        WriteValue(aOut, item);
                    aOut.Append("</data></array>");
                    break;
                default:
                    // Any other object goes as a struct of its public properties and fields.
                    aOut.Append("<struct>");
                    foreach (PropertyInfo p in aValue.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                        WriteMember(aOut, p.Name, p.GetValue(aValue, null));
                    foreach (FieldInfo f in aValue.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                        WriteMember(aOut, f.Name, f.GetValue(aValue));
                    aOut.Append("</struct>");
                    break;
            }
            aOut.Append("</value>");
        }

        static void WriteMember(StringBuilder aOut, string aName, object aValue)
        {
            aOut.Append("<member><name>").Append(SecurityElement(aName)).Append("</name>");
            WriteValue(aOut, aValue);
            aOut.Append("</member>");
        }

        static object ReadValue(XmlNode aValue)
        {
            XmlElement lTyped = null;
            foreach (XmlNode n in aValue.ChildNodes)
                if (n is XmlElement e) { lTyped = e; break; }
            if (lTyped == null)
                return aValue.InnerText; // no type element: a string
            string lText = lTyped.InnerText;
            switch (lTyped.Name)
            {
                case "string": return lText;
                case "i4":
                case "int": return int.Parse(lText.Trim(), CultureInfo.InvariantCulture);
                case "i8": return long.Parse(lText.Trim(), CultureInfo.InvariantCulture);
                case "boolean": return lText.Trim() == "1";
                case "double": return double.Parse(lText.Trim(), CultureInfo.InvariantCulture);
                case "dateTime.iso8601": return DateTime.ParseExact(lText.Trim(), new[] { "yyyyMMdd'T'HH':'mm':'ss", "yyyy-MM-dd'T'HH':'mm':'ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
                case "base64": return Convert.FromBase64String(lText.Trim());
                case "nil": return null;
                case "struct":
                    var lStruct = new XmlRpcStruct();
                    foreach (XmlNode m in lTyped.SelectNodes("member"))
                        lStruct[m.SelectSingleNode("name").InnerText] = ReadValue(m.SelectSingleNode("value"));
                    return lStruct;
                case "array":
                    XmlNodeList lItems = lTyped.SelectNodes("data/value");
                    var lArray = new object[lItems.Count];
                    for (int i = 0; i < lItems.Count; i++)
                        lArray[i] = ReadValue(lItems[i]);
                    return lArray;
                default:
                    throw new XmlException("Unknown XML-RPC type <" + lTyped.Name + ">.");
            }
        }

        /// <summary>Converts a parsed value to the proxy method's return type (arrays element by element).</summary>
        static object ConvertTo(object aValue, Type aType)
        {
            if (aValue == null || aType == typeof(object) || aType == typeof(void) || aType.IsInstanceOfType(aValue))
                return aValue;
            if (aType.IsArray && aValue is object[] lItems)
            {
                Type lElement = aType.GetElementType();
                Array lResult = Array.CreateInstance(lElement, lItems.Length);
                for (int i = 0; i < lItems.Length; i++)
                    lResult.SetValue(ConvertTo(lItems[i], lElement), i);
                return lResult;
            }
            if (aValue is IConvertible)
                return Convert.ChangeType(aValue, aType, CultureInfo.InvariantCulture);
            // A struct answer for a class or struct return type fails here. The XML-RPC.NET
            // library instead maps struct members onto the type's fields and properties by name.
            throw new InvalidCastException("Response value of type " + aValue.GetType().Name + " does not fit " + aType.Name + ".");
        }
    }
}
