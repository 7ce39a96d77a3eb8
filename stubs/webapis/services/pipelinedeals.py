"""Stand-in for the PipelineDeals API v3 (https://api.pipelinedeals.com) that 008 PipelineDeals reads.

Not PipelineDeals's server: serves the companies and people of data/pipelinedeals.json.
    GET /api/v3/companies.json|people.json?page=P&per_page=N&api_key=K
        -> {"entries": [...], "pagination": {"page", "per_page", "pages", "total"}}
A key not listed in api_keys gives 401.
"""
from server import reply, page


def handle(req):
    if req.host != "api.pipelinedeals.com" or not req.path.startswith("/api/v3/"):
        return None
    data = req.data.get("pipelinedeals", {})
    if req.query.get("api_key") not in data.get("api_keys", []):
        return reply({"error": "Unauthorized: invalid api_key"}, 401)
    kind = req.path[len("/api/v3/"):]
    if kind not in ("companies.json", "people.json"):
        return reply({"error": "Not found"}, 404)
    rows = data.get(kind[:-len(".json")], [])
    per_page = max(1, min(int(req.query.get("per_page") or 200), 200))
    number = max(1, int(req.query.get("page") or 1))
    return reply({"entries": page(rows, (number - 1) * per_page, per_page),
                  "pagination": {"page": number, "per_page": per_page,
                                 "pages": (len(rows) + per_page - 1) // per_page, "total": len(rows)}})
