"""Stand-in for an Exchange server's contacts (Exchange Web Services) and its autodiscover service.

Speaks the small JSON protocol of the Microsoft.Exchange.WebServices stand-in (stubs/Microsoft.Exchange.WebServices):
one POST per call, credentials as Basic authorization, checked against the mailboxes of DATA["ews"].
  /EWS/Exchange.asmx               GetFolder, FindItems (offset/max paging), GetItem
  /autodiscover/autodiscover.svc   GetUserSettings
"""
import base64
from urllib.parse import quote
from server import reply, page

EWS, AUTODISCOVER = "/ews/exchange.asmx", "/autodiscover/autodiscover.svc"


def handle(req):
    path = req.path.lower()
    if req.method != "POST" or path not in (EWS, AUTODISCOVER):
        return None
    data = req.data.get("ews", {})
    login = req.basic()
    mailbox = next((m for m in data.get("mailboxes", []) if login and (m["username"], m["password"]) == login), None)
    if mailbox is None:
        return reply({"error": "(401) Unauthorized"}, 401)
    body = req.json() or {}
    if path == AUTODISCOVER:
        return autodiscover(req, data, body)
    headers = {"X-Server-Version": data.get("server_version", "15.1.2507.6")}
    if body.get("folder", "Contacts") != "Contacts":
        return reply({"error": "The specified folder could not be found in the store."}, 404, headers=headers)
    contacts = mailbox.get("contacts", [])
    props = body.get("properties", [])
    op = body.get("op")
    if op == "GetFolder":
        return reply({"TotalCount": len(contacts)}, headers=headers)
    if op == "FindItems":
        offset, rows = int(body.get("offset", 0)), page(contacts, body.get("offset"), body.get("max"))
        more = offset + len(rows) < len(contacts)
        return reply({"items": [item(r, props) for r in rows], "TotalCount": len(contacts), "MoreAvailable": more,
                      "NextPageOffset": offset + len(rows) if more else None}, headers=headers)
    if op == "GetItem":
        row = next((r for r in contacts if r["id"] == body.get("id")), None)
        if row is None:
            return reply({"error": "The specified object was not found in the store."}, 404, headers=headers)
        return reply(item(row, props), headers=headers)
    return reply({"error": "Unknown operation %r" % op}, 400, headers=headers)


def item(row, props):
    """The contact with the properties asked for: IdOnly gives the id and the named ones only."""
    out = {"id": row["id"], "type": row.get("type", "Contact")} if "IdOnly" in props else dict(row)
    out.pop("entryid", None)
    if "WebClientReadFormQueryString" in props:
        out["WebClientReadFormQueryString"] = "?ItemID=" + quote(row["id"], safe="") + "&exvsurl=1&viewmodel=ReadContactItem"
    if "4095" in props and row.get("entryid"):  # PR_ENTRYID, binary
        out["extended"] = {"4095": base64.b64encode(bytes.fromhex(row["entryid"])).decode()}
    return out


def autodiscover(req, data, body):
    mailbox = next((m for m in data.get("mailboxes", []) if m["username"].lower() == str(body.get("user")).lower()), None)
    if mailbox is None:
        return reply({"error": "The email address can't be found."}, 404)
    values = {"UserDN": mailbox.get("userdn"), "InternalRpcClientServer": mailbox.get("rpcserver"),
              "ExternalEwsUrl": req.base + "/EWS/Exchange.asmx"}
    return reply({"settings": {n: values[n] for n in body.get("settings", []) if values.get(n)}})
