"""Stand-in for the Redtail CRM REST API v1 (013 VELVOVIK2017DatasourceRedtail.TDatasourceRedtail).

Replaces the fixed host api2.redtailtechnology.com (reached through the hosts mapping). Every
route checks the Authorization header against data "redtail": Basic base64(ApiKey:UserName:PassWord)
or Userkeyauth base64(ApiKey:UserKey); 401 otherwise.
  GET /crm/v1/rest/authentication       -> {"UserKey": ...} of that user
  GET /crm/v1/rest/contacts?page=N      -> {"TotalRecords", "Contacts": [{"ClientID", "Name"}]}, "pageSize" a page
  GET /crm/v1/rest/contacts/ID/master   -> {"ContactRecord", "Phones", "Emails", "Addresses"} of contact ID (404 if none)
"""
import base64, re
from server import reply, page

HOST = "api2.redtailtechnology.com"
PATH = re.compile(r"^/crm/v1/rest/(authentication|contacts)(?:/(\d+)/master)?/?$")


def user_of(req, data):
    scheme, _, token = req.header("Authorization").partition(" ")
    try:
        parts = base64.b64decode(token).decode("utf-8").split(":")
    except Exception:
        return None
    if parts[0] != data.get("apiKey"):
        return None
    for user in data.get("users", []):
        if scheme == "Basic" and parts[1:] == [user["UserName"], user["PassWord"]]:
            return user
        if scheme == "Userkeyauth" and parts[1:] == [user["UserKey"]]:
            return user
    return None


def handle(req):
    m = PATH.match(req.path)
    if req.host != HOST or not m:
        return None
    data = req.data.get("redtail", {})
    user = user_of(req, data)
    if user is None:
        return reply({"Message": "Authorization has been denied for this request."}, 401)
    if m.group(1) == "authentication":
        return reply({"Message": "Success", "Status": 1, "UserKey": user["UserKey"]})
    contacts = sorted(data.get("contacts", []), key=lambda c: c["ClientID"])
    if m.group(2) is None:
        size = data.get("pageSize", 50)
        number = max(int(req.query.get("page") or 1), 1)
        rows = page(contacts, (number - 1) * size, size)
        return reply({"TotalRecords": len(contacts), "Contacts": [{"ClientID": c["ClientID"], "Name": c.get("Name", "")} for c in rows]})
    for c in contacts:
        if c["ClientID"] == int(m.group(2)):
            record = {k: v for k, v in c.items() if k not in ("Phones", "Emails", "Addresses")}
            return reply({"ContactRecord": record, "Phones": c.get("Phones", []), "Emails": c.get("Emails", []), "Addresses": c.get("Addresses", [])})
    return reply({"Message": "Contact not found"}, 404)
