"""Stand-in for the Exact Online REST API (start.exactonline.nl) that 003 Cloud's ExactOnlineOAuth2Client
and 012's ExactOnlineRestApi call: token endpoint (refresh token and authorization code), current/Me,
hrm/Divisions, crm/Accounts and crm/Contacts with $skiptoken paging through an absolute d.__next.
Replaces the vendor's server; data and accepted credentials come from the "exactonline" data key."""
import re, secrets, time
from server import reply

TOKENS = {}  # access token -> (refresh token of its user, expiry time)
ROUTE = re.compile(r"^/api/v1/(current|\d+)/(me|hrm/divisions|crm/accounts|crm/contacts)/?$", re.I)


def handle(req):
    path = req.path.lower().rstrip("/")
    if path == "/api/oauth2/token" and req.method == "POST":
        return token(req)
    m = ROUTE.match(req.path)
    if not m or req.method != "GET":
        return None
    data = req.data.get("exactonline", {})
    auth = req.header("Authorization")
    refresh, expiry = TOKENS.get(auth[7:], (None, 0)) if auth.startswith("Bearer ") else (None, 0)
    user = next((u for u in data.get("users", []) if u["refresh_token"] == refresh), None)
    if user is None or expiry < time.time():
        return reply({"error": {"message": {"value": "Unauthorized"}}}, 401)
    division, resource = m.group(1).lower(), m.group(2).lower()
    if resource == "me":
        if division != "current":
            return reply({"error": {"message": {"value": "Not found"}}}, 404)
        return reply({"d": {"results": [{"CurrentDivision": user["current_division"], "FullName": user["fullname"]}]}})
    if division == "current" or int(division) not in user["divisions"]:
        return reply({"error": {"message": {"value": "Forbidden: no access to division " + division}}}, 403)
    if resource == "hrm/divisions":
        return reply({"d": {"results": [d for d in data.get("divisions", []) if d["Code"] in user["divisions"]]}})
    kind = resource.split("/")[1]
    rows = sorted(data.get(kind, {}).get(division, []), key=lambda r: r["ID"])
    skip = req.query.get("$skiptoken", "")
    skip = skip[5:-1] if skip.startswith("guid'") else skip
    rows = [r for r in rows if r["ID"] > skip] if skip else rows
    size = int(data.get("page_size", 60))
    result = {"results": rows[:size]}
    if len(rows) > size:
        result["__next"] = "%s/api/v1/%s/crm/%s?$skiptoken=guid'%s'" % (req.base, division, kind.capitalize(), rows[size - 1]["ID"])
    return reply({"d": result})


def token(req):
    data = req.data.get("exactonline", {})
    form = req.form()
    if form.get("client_id") != data.get("client_id"):
        return reply({"error": "invalid_client"}, 400)
    users = data.get("users", [])
    if form.get("grant_type") == "refresh_token":
        user = next((u for u in users if u["refresh_token"] == form.get("refresh_token")), None)
    elif form.get("grant_type") == "authorization_code":
        user = next((u for u in users if u.get("authorization_code") == form.get("code")), None)
    else:
        user = None
    if user is None:
        return reply({"error": "invalid_grant"}, 400)
    access = secrets.token_hex(16)
    TOKENS[access] = (user["refresh_token"], time.time() + 600)
    return reply({"access_token": access, "token_type": "bearer", "expires_in": 600, "refresh_token": user["refresh_token"]})
