"""Stand-in for the Zendesk REST API v2 users list (replaces {subdomain}.zendesk.com for 018).

GET /api/v2/users.json?page=N&per_page=M with Basic auth (a username/password of
DATA["zendesk"]["credentials"]); 401 otherwise. Pages the users for real and links the
next page in next_page (null on the last one), as Zendesk does.
"""
from server import reply, page


def handle(req):
    if req.path != "/api/v2/users.json" or req.method != "GET":
        return None
    data = req.data["zendesk"]
    creds = req.basic()
    if not creds or {"username": creds[0], "password": creds[1]} not in data["credentials"]:
        return reply({"error": "Couldn't authenticate you"}, 401)
    number = int(req.query.get("page") or 1)
    per_page = min(int(req.query.get("per_page") or 100), 100)
    users = data["users"]
    rows = page(users, (number - 1) * per_page, per_page)
    more = number * per_page < len(users)
    link = lambda n: "%s%s?page=%d&per_page=%d" % (req.base, req.path, n, per_page)
    return reply({"users": rows, "count": len(users),
                  "next_page": link(number + 1) if more else None,
                  "previous_page": link(number - 1) if number > 1 else None})
