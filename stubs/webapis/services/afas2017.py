"""Stand-in for the AFAS Profit AppConnector REST service (profitrestservices) that 006 Afas2017 reads.

Not AFAS's server: serves the connectors and rows of data/afas2017.json. Every request needs the header
"Authorization: AfasToken <base64 of a token XML listed in tokens>", else 401.
    GET <base>/metainfo                       -> {"getConnectors": [{"id", "description"}]}
    GET <base>/connectors/<id>?skip=N&take=M  -> {"skip", "take", "rows": [...]}
"""
import base64
from server import reply, page

BASE = "/profitrestservices/"


def handle(req):
    if not req.path.startswith(BASE) or req.method != "GET":
        return None
    data = req.data.get("afas2017", {})
    auth = req.header("Authorization")
    try:
        token = base64.b64decode(auth[len("AfasToken "):]).decode("ascii") if auth.startswith("AfasToken ") else None
    except ValueError:
        token = None
    if token not in data.get("tokens", []):
        return reply({"externalMessage": "Authorization has been denied for this request."}, 401)
    rest = req.path[len(BASE):]
    connectors = data.get("connectors", {})
    if rest == "metainfo":
        return reply({"getConnectors": [{"id": k, "description": v["description"]} for k, v in connectors.items()],
                      "updateConnectors": []})
    if rest.startswith("connectors/"):
        connector = connectors.get(rest[len("connectors/"):])
        if connector is None:
            return reply({"externalMessage": "GetConnector not found."}, 404)
        skip, take = int(req.query.get("skip") or 0), int(req.query.get("take") or 100)
        return reply({"skip": skip, "take": take, "rows": page(connector["rows"], skip, take)})
    return reply({"externalMessage": "Unknown resource."}, 404)
