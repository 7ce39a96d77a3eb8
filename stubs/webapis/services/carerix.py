"""Stand-in for the Carerix REST API (replaces https://api.carerix.com/ for 007).

GET /<Resource>/list?show=..&start=N&count=M on host api.carerix.com with
Authorization: Basic base64(SystemName:AccessToken) answers the rows of DATA["carerix"][Resource]
from N (default 0), at most M, as <array><Resource id=".."><field>..</field>...</Resource></array>;
401 for credentials not in DATA["carerix"]["credentials"].
"""
from xml.sax.saxutils import escape, quoteattr
from server import reply, page


def handle(req):
    if req.host != "api.carerix.com":
        return None
    data = req.data.get("carerix", {})
    parts = req.path.strip("/").split("/")
    if len(parts) != 2 or parts[1] != "list" or req.method != "GET":
        return reply("<error>no such route</error>", 404, "application/xml")
    creds = req.basic()
    if not creds or {"system": creds[0], "token": creds[1]} not in data.get("credentials", []):
        return reply("<error>Unauthorized</error>", 401, "application/xml")
    resource = parts[0]
    rows = page(data.get(resource, []), req.query.get("start", 0), req.query.get("count"))
    items = "".join("<%s id=%s>%s</%s>" % (resource, quoteattr(str(row["id"])),
                    "".join("<%s>%s</%s>" % (k, escape(v), k) if v else "<%s/>" % k for k, v in row.items() if k != "id"),
                    resource) for row in rows)
    return reply('<?xml version="1.0" encoding="UTF-8"?><array>%s</array>' % items if items else
                 '<?xml version="1.0" encoding="UTF-8"?><array/>', ctype="application/xml")
