"""Stand-in for the AFAS Profit GetConnector SOAP 1.1 web service (path /profitservices/getconnector.asmx on
any host: profitweb.afasonline.nl for 001, https://<server>/ProfitServices/GetConnector.asmx for 002).
Operations GetData and GetDataWithOptions (<Options><Skip>..</Skip><Take>..</Take></Options> pages the rows);
the result is the connector's rows as <AfasGetConnector><ConnectorId>..fields..</ConnectorId>..</AfasGetConnector>.
Bad credentials or an unknown connector give a SOAP fault. Replaces the vendor's server. It reads every
top-level data key whose name starts with "afas": {"environments": [{"environmentid", "userid", "password"}],
"connectors": {"<ConnectorId>": [rows]}}; credentials of one key open the connectors of that key."""
import xml.etree.ElementTree as ET
from xml.sax.saxutils import escape
from server import reply

SOAP = "http://schemas.xmlsoap.org/soap/envelope/"
NS = "urn:Afas.Profit.Services"


def envelope(body, status=200):
    return reply('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="%s"><soap:Body>%s</soap:Body></soap:Envelope>'
                 % (SOAP, body), status, "text/xml; charset=utf-8")


def fault(text):
    return envelope("<soap:Fault><faultcode>soap:Server</faultcode><faultstring>%s</faultstring><detail /></soap:Fault>" % escape(text), 500)


def handle(req):
    if req.path.lower() != "/profitservices/getconnector.asmx" or req.method != "POST":
        return None
    try:
        call = ET.fromstring(req.body).find("{%s}Body" % SOAP)[0]
    except (ET.ParseError, TypeError, IndexError):
        return fault("Server was unable to process request. The request is no SOAP message.")
    operation = call.tag.split("}")[-1]
    args = {child.tag.split("}")[-1]: child.text or "" for child in call}
    if operation not in ("GetData", "GetDataWithOptions"):
        return fault("Server did not recognize the operation " + operation)
    sets = [v for k, v in sorted(req.data.items()) if k.startswith("afas")]
    match = [s for s in sets if any(e["environmentid"] == args.get("environmentId") and e["userid"] == args.get("userId")
                                    and e["password"] == args.get("password") for e in s.get("environments", []))]
    if not match:
        return fault("General message: Username or password is incorrect or the environment is unknown.")
    connector = args.get("connectorId", "")
    rows = next((s["connectors"][connector] for s in match if connector in s.get("connectors", {})), None)
    if rows is None:
        return fault("General message: GetConnector '%s' does not exist or you have no rights to it." % connector)
    if operation == "GetDataWithOptions" and args.get("options"):
        options = ET.fromstring(args["options"])
        skip, take = int(options.findtext("Skip") or 0), int(options.findtext("Take") or -1)
        rows = rows[max(skip, 0):] if take < 0 else rows[max(skip, 0):max(skip, 0) + take]
    xml = "<AfasGetConnector>%s</AfasGetConnector>" % "".join(
        "<%s>%s</%s>" % (connector, "".join("<%s>%s</%s>" % (k, escape(str(v)), k) for k, v in row.items() if v is not None), connector)
        for row in rows)
    return envelope('<%sResponse xmlns="%s"><%sResult>%s</%sResult></%sResponse>'
                    % (operation, NS, operation, escape(xml), operation, operation))
