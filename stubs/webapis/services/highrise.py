"""Stand-in for the Highrise XML API (replaces https://<account>.highrisehq.com for 017's HighriseApiEndpoint).

Basic auth "token:X"; GET /account.xml, /people.xml and /companies.xml, the lists paged by the offset n in
pages of 500. People beyond the listed ones are generated up to "people_count" so the data file stays small.
"""
from xml.sax.saxutils import escape

from server import reply, page

PAGE = 500


def people(data):
    rows = list(data["people"])
    for i in range(len(rows), int(data.get("people_count", len(rows)))):
        rows.append({"id": 10000 + i, "first-name": "Test", "last-name": "Person %03d" % i,
                     "phones": [{"location": "Work", "number": "+31 20 555 %04d" % i}]})
    return rows


def phones(row):
    return "<contact-data><phone-numbers type=\"array\">%s</phone-numbers></contact-data>" % "".join(
        "<phone-number><location>%s</location><number>%s</number></phone-number>" % (escape(p["location"]), escape(p["number"]))
        for p in row.get("phones", []))


def person(row):
    return "<person><id type=\"integer\">%s</id><first-name>%s</first-name><last-name>%s</last-name>%s</person>" % (
        row["id"], escape(row.get("first-name", "")), escape(row.get("last-name", "")), phones(row))


def company(row):
    return "<company><id type=\"integer\">%s</id><name>%s</name>%s</company>" % (row["id"], escape(row["name"]), phones(row))


def xml(body):
    return reply("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + body, 200, "application/xml")


def handle(req):
    if req.method != "GET" or req.path not in ("/account.xml", "/people.xml", "/companies.xml") or req.host not in ("localhost", "127.0.0.1"):
        return None
    data = req.data["highrise"]
    if req.basic() != (data["token"], "X"):
        return reply("HTTP Basic: Access denied.\n", 401, "text/plain", {"WWW-Authenticate": "Basic realm=\"Application\""})
    if req.path == "/account.xml":
        return xml("<account><id type=\"integer\">1</id><name>%s</name></account>" % escape(data["account"]))
    if req.path == "/people.xml":
        return xml("<people type=\"array\">%s</people>" % "".join(person(r) for r in page(people(data), req.query.get("n"), PAGE)))
    return xml("<companies type=\"array\">%s</companies>" % "".join(company(r) for r in page(data["companies"], req.query.get("n"), PAGE)))
