"""Stand-in for the ActiveCampaign API v1 that 005 calls at /admin/api.php of its ApiUrl host (https, port 443).

GET /admin/api.php?api_action=contact_list&api_key=..&api_output=json&ids=ALL|1,2&full=1&page=N
answers a JSON object with the contacts of page N (20 a page, page 1 first) under the keys
"0".."19" beside result_code / result_message. A key not in DATA["activecampaign"]["api_keys"]
and a page past the end give result_code 0 with a message.
"""
from server import reply, page

PAGE = 20


def handle(req):
    if req.path != "/admin/api.php" or "api_action" not in req.query:
        return None
    data = req.data.get("activecampaign", {})
    q = req.query
    if q.get("api_key") not in data.get("api_keys", []):
        return reply({"result_code": 0, "result_message": "You are not authorized to access this file",
                      "result_output": "json"})
    if q.get("api_action") != "contact_list":
        return reply({"result_code": 0, "result_message": "Unknown api_action", "result_output": "json"})
    contacts = data.get("contacts", [])
    ids = q.get("ids", "ALL")
    if ids != "ALL":
        wanted = set(ids.split(","))
        contacts = [c for c in contacts if str(c["id"]) in wanted]
    start = (int(q.get("page") or 1) - 1) * PAGE
    rows = page(contacts, start, PAGE)
    if not rows:
        return reply({"result_code": 0, "result_message": "Failed: Nothing is returned", "result_output": "json"})
    result = {str(i): row for i, row in enumerate(rows)}
    result.update({"result_code": 1, "result_message": "Success: Something is returned", "result_output": "json"})
    return reply(result)
