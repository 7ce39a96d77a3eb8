"""Stand-in for the Simplicate API v2 CRM resources that 009 Simplicate reads (any host: the Url setting names it).

Not Simplicate's server: serves the profile, organizations and persons of data/simplicate.json.
Headers Authentication-Key and Authentication-Secret must match a pair in keys, else 401.
    GET /api/v2/crm/myorganizationprofile.json -> {"data": {...}}
    GET /api/v2/crm/organization.json|person.json?offset=O&limit=L (limit at most 100)
        -> {"data": [...], "metadata": {"count", "offset", "limit"}, "errors": null, "debug": null}
"""
from server import reply, page

BASE = "/api/v2/crm/"


def handle(req):
    if not req.path.startswith(BASE) or req.method != "GET":
        return None
    data = req.data.get("simplicate", {})
    pair = {"key": req.header("Authentication-Key"), "secret": req.header("Authentication-Secret")}
    if pair not in data.get("keys", []):
        return reply({"data": None, "errors": [{"message": "Unauthorized"}], "debug": None}, 401)
    resource = req.path[len(BASE):]
    if resource == "myorganizationprofile.json":
        return reply({"data": data.get("profile", {}), "errors": None, "debug": None})
    if resource in ("organization.json", "person.json"):
        rows = data.get(resource[:-len(".json")], [])
        offset = int(req.query.get("offset") or 0)
        limit = max(1, min(int(req.query.get("limit") or 100), 100))
        return reply({"data": page(rows, offset, limit),
                      "metadata": {"count": len(rows), "offset": offset, "limit": limit},
                      "errors": None, "debug": None})
    return reply({"data": None, "errors": [{"message": "Not found"}], "debug": None}, 404)
