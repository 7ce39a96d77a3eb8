"""Stand-in for the PerfectView Online API V1 SOAP service (replaces
https://api.perfectview.nl/V1/perfectview.asmx for 019).

POST /V1/perfectview.asmx, document/literal in namespace http://api.perfectview.nl/V1/, the
operations ApiGetVersion and RelationGetTelephoneBook_V2 that 019's proxy declares. Credentials
(ApiKey, DatabaseId, UserId) not in DATA["perfectview"]["credentials"] give Succeeded=false;
the telephone book is paged for real (page 1 is the first).
"""
import xml.etree.ElementTree as ET
from xml.sax.saxutils import escape
from server import reply, page

NS = "http://api.perfectview.nl/V1/"
SOAP = "http://schemas.xmlsoap.org/soap/envelope/"


def element(name, value):
    if isinstance(value, dict):
        return "<%s>%s</%s>" % (name, "".join(element(k, v) for k, v in value.items()), name)
    if isinstance(value, list):
        return "<%s>%s</%s>" % (name, "".join(element(k, v) for item in value for k, v in item.items()), name)
    if isinstance(value, bool):
        value = "true" if value else "false"
    return "<%s>%s</%s>" % (name, escape(str(value)), name)


def respond(action, result):
    body = element(action + "Result", result)
    return reply('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="%s"><soap:Body>'
                 '<%sResponse xmlns="%s">%s</%sResponse></soap:Body></soap:Envelope>'
                 % (SOAP, action, NS, body, action), ctype="text/xml; charset=utf-8")


def fault(text):
    return reply('<?xml version="1.0" encoding="utf-8"?><soap:Envelope xmlns:soap="%s"><soap:Body><soap:Fault>'
                 '<faultcode>soap:Client</faultcode><faultstring>%s</faultstring></soap:Fault></soap:Body></soap:Envelope>'
                 % (SOAP, escape(text)), 500, "text/xml; charset=utf-8")


def handle(req):
    if req.path.lower() != "/v1/perfectview.asmx" or req.method != "POST":
        return None
    data = req.data["perfectview"]
    action = req.header("SOAPAction").strip('"')
    if not action.startswith(NS):
        return fault("Unknown SOAPAction " + action)
    action = action[len(NS):]
    call = ET.fromstring(req.body).find("{%s}Body/{%s}%s" % (SOAP, NS, action))
    if call is None:
        return fault("No %s element in the body" % action)
    value = lambda name: (call.findtext(".//{%s}%s" % (NS, name)) or "").strip().lower()
    given = {k: value(k) for k in ("ApiKey", "DatabaseId", "UserId")}
    if given not in [{k: v.lower() for k, v in c.items()} for c in data["credentials"]]:
        return respond(action, {"Result": {"Succeeded": False, "Number": 401, "Code": "ACCESS_DENIED",
                                           "Description": "Unknown API key, database or user"}})
    ok = {"Succeeded": True, "Number": 0, "Code": "OK", "Description": ""}
    if action == "ApiGetVersion":
        return respond(action, {"Result": ok})
    if action == "RelationGetTelephoneBook_V2":
        size = int(value("pageSize") or 50)
        rows = page(data["relations"], (int(value("page") or 1) - 1) * size, size)
        entries = [{"TelephoneBookEntry": {
            "relation": {k: r[k] for k in ("Id", "DisplayName", "Info", "IsInactive")},
            "TelephoneNumbers": [{"TelephoneNumber": n} for n in r["TelephoneNumbers"]]}} for r in rows]
        return respond(action, {"Result": ok, "TelephoneBookEntries": entries})
    return fault("Unknown operation " + action)
