"""Stand-in for Teamleader's API v1 (replaces https://app.teamleader.eu/api/ for 023's TeamleaderEndpoint).

POST /api/getContacts.php and /api/getCompanies.php with the form fields api_group, api_secret,
amount (at most 100) and pageno (from 0); each answers a JSON array, empty past the last page.
A wrong group or secret gets 401.
"""
from server import reply, page

FIELDS = {"/api/getContacts.php": ("contacts", ("id", "forename", "surname", "telephone", "gsm")),
          "/api/getCompanies.php": ("companies", ("id", "name", "telephone"))}


def handle(req):
    if req.host != "app.teamleader.eu" or req.path not in FIELDS:
        return None
    data = req.data["teamleader"]
    form = req.form()
    if req.method != "POST" or form.get("api_group") != data["api_group"] or form.get("api_secret") != data["api_secret"]:
        return reply("API ERROR: invalid api_group or api_secret", 401, "text/plain")
    amount, pageno = form.get("amount", "100"), form.get("pageno", "0")
    if not amount.isdigit() or not pageno.isdigit() or not 0 < int(amount) <= 100:
        return reply("API ERROR: amount must be 1 to 100 and pageno 0 or more", 400, "text/plain")
    key, fields = FIELDS[req.path]
    rows = page(data[key], int(pageno) * int(amount), amount)
    return reply([{f: r.get(f, "") for f in fields} for r in rows])
