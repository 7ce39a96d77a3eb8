"""Stand-in for the Brightpearl contact service (014 QuareBex.TDatasourceBrightpearl).

Replaces the API hosts ws-eu1.brightpearl.com / ws-use.brightpearl.com. Checks the
brightpearl-app-ref and brightpearl-account-token headers against data "brightpearl"
(401 otherwise). OPTIONS .../contact-service/contact/ lists the GET URIs, each an id range
of up to "pageSize" contacts; GET .../contact-service/contact/A-B returns the contacts
whose id lies in A..B, after "delay" seconds (a slow service, for a cancel).
"""
import re
import time
from server import reply

HOSTS = ("ws-eu1.brightpearl.com", "ws-use.brightpearl.com")
PATH = re.compile(r"^/2\.0\.0/([^/]+)/contact-service/contact/(?:(\d+)-(\d+))?$")


def handle(req):
    m = PATH.match(req.path)
    if req.host not in HOSTS or not m:
        return None
    data = req.data.get("brightpearl", {})
    account = data.get("accounts", {}).get(m.group(1))
    if (account is None or req.header("brightpearl-app-ref") not in data.get("appRefs", [])
            or req.header("brightpearl-account-token") != account["token"]):
        return reply({"response": "You are not authorised to access this account."}, 401)
    contacts = sorted(account["contacts"], key=lambda c: c["contactId"])
    if req.method == "OPTIONS" and m.group(2) is None:
        size = data.get("pageSize", 200)
        ids = [c["contactId"] for c in contacts]
        uris = ["/contact/%d-%d" % (ids[i], ids[min(i + size, len(ids)) - 1]) for i in range(0, len(ids), size)]
        return reply({"response": {"getUris": uris}})
    if req.method == "GET" and m.group(2) is not None:
        low, high = int(m.group(2)), int(m.group(3))
        time.sleep(data.get("delay", 0))
        return reply({"response": [c for c in contacts if low <= c["contactId"] <= high]})
    return reply({"errors": [{"code": "CMNC-001", "message": "Method not allowed"}]}, 405)
