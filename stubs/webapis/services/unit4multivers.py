"""Stand-in for the Unit4 Multivers online API (api.online.unit4.nl and sandbox.api.online.unit4.nl,
base path /V14) that 003 Cloud's Unit4MultiversOAuth2Client calls: token refresh at /V14/OAuth/token and
the administration list /V14/api/AdministrationNVL, Bearer token checked. Replaces the vendor's server;
data and accepted credentials come from the "unit4multivers" data key."""
import secrets, time
from server import reply

TOKENS = {}  # access token -> (refresh token of its user, expiry time)


def handle(req):
    path = req.path.lower().rstrip("/")
    if not path.startswith("/v14/"):
        return None
    data = req.data.get("unit4multivers", {})
    users = data.get("users", [])
    if path == "/v14/oauth/token" and req.method == "POST":
        form = req.form()
        user = next((u for u in users if u["refresh_token"] == form.get("refresh_token")), None)
        if form.get("client_id") != data.get("client_id") or form.get("grant_type") != "refresh_token" or user is None:
            return reply({"error": "invalid_grant"}, 400)
        access = secrets.token_hex(16)
        TOKENS[access] = (user["refresh_token"], time.time() + 3600)
        answer = {"access_token": access, "token_type": "bearer", "expires_in": 3600, "refresh_token": user["refresh_token"]}
        if not data.get("reissue_refresh_token", True):  # the protocol lets a refresh answer keep the old refresh token
            del answer["refresh_token"]
        return reply(answer)
    if path == "/v14/api/administrationnvl" and req.method == "GET":
        auth = req.header("Authorization")
        refresh, expiry = TOKENS.get(auth[7:], (None, 0)) if auth.startswith("Bearer ") else (None, 0)
        user = next((u for u in users if u["refresh_token"] == refresh), None)
        if user is None or expiry < time.time():
            return reply({"Message": "Authorization has been denied for this request."}, 401)
        return reply(user["administrations"])
    return reply({"Message": "No HTTP resource was found that matches the request URI."}, 404)
