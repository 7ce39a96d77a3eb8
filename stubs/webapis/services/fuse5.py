"""Stand-in for the Fuse5 API (015 VELVOVIK2017DatasourceFuse5.TDatasourceFuse5).

The client forces https on port 443 and posts to /f5api/ of its Url host, with the form field
"data" holding the JSON request: {"authenticate": {"apikey"}, "services": [{"call", "identifier":
{"offset", "limit"}}]}. The key must be one of data "fuse5" "apiKeys", else the authenticate part
answers status "error" with its error. Calls account/all, contact/all and lead/all page the
accounts, contacts and leads of the data: {"response": {"status", "msg", "data": {"total", "rows"}}}.
"""
import json
from server import reply, page

CALLS = {"account/all": "accounts", "contact/all": "contacts", "lead/all": "leads"}


def handle(req):
    if req.path != "/f5api/" or req.method != "POST":
        return None
    data = req.data.get("fuse5", {})
    try:
        request = json.loads(req.form().get("data", ""))
    except ValueError:
        return reply({"error": "no request data"}, 400)
    apikey = (request.get("authenticate") or {}).get("apikey")
    if apikey not in data.get("apiKeys", []):
        return reply({"authenticate": {"apikey": apikey, "status": "error",
                                       "error": {"code": "AUTH01", "message": "Invalid API key"}}})
    services = []
    for service in request.get("services") or []:
        rows = data.get(CALLS.get(service.get("call")), None)
        if rows is None:
            response = {"status": False, "msg": "Unknown call " + str(service.get("call")), "data": None}
        else:
            ident = service.get("identifier") or {}
            response = {"status": True, "msg": "", "data": {"total": len(rows), "rows": page(rows, ident.get("offset"), ident.get("limit"))}}
        services.append({"request": service, "response": response})
    return reply({"authenticate": {"apikey": apikey, "status": "success"}, "services": services})
