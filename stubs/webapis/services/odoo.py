"""Stand-in for Odoo's external XML-RPC API (016 VELVOVIK2017DatasourceOdoo.TDatasourceOdoo).

Real XML-RPC (Python's xmlrpc.client formats and parses the calls) on any host:
  /xmlrpc/2/common  authenticate(db, login, password, env)         -> uid, or False
  /xmlrpc/2/object  execute_kw(db, uid, password, model, method, args[, kwargs])
                    res.partner search(domain) -> ids; read(ids, {fields}) -> records
Users, databases and partners come from data "odoo"; a wrong password on execute_kw answers
the fault "Access Denied", an unknown database or model a fault of its own. Unset partner
fields are sent as False, as Odoo does.
"""
import xmlrpc.client
from server import reply

OPS = {"=": lambda a, b: a == b, "!=": lambda a, b: a != b}


def value(v):
    # A domain value may come as a string ("true") where the field is a boolean.
    return {"true": True, "false": False}.get(v, v) if isinstance(v, str) else v


def matches(partner, domain):
    for field, op, v in domain:
        if op not in OPS or not OPS[op](partner.get(field, False), value(v)):
            return False
    return True


def call(data, path, method, params):
    if path == "/xmlrpc/2/common" and method == "authenticate":
        db, login, password = params[0], params[1], params[2]
        user = data.get("databases", {}).get(db, {}).get("users", {}).get(login)
        return user["uid"] if user and user["password"] == password else False
    if path == "/xmlrpc/2/object" and method == "execute_kw":
        db, uid, password, model, action = params[:5]
        args = params[5] if len(params) > 5 else []
        kwargs = params[6] if len(params) > 6 else {}
        database = data.get("databases", {}).get(db)
        if database is None:
            raise xmlrpc.client.Fault(1, 'database "%s" does not exist' % db)
        if not any(str(u["uid"]) == str(uid) and u["password"] == password for u in database["users"].values()):
            raise xmlrpc.client.Fault(3, "Access Denied")
        if model != "res.partner":
            raise xmlrpc.client.Fault(2, "Object %s doesn't exist" % model)
        partners = sorted(database.get("partners", []), key=lambda p: p["id"])
        if action == "search":
            return [p["id"] for p in partners if matches(p, args[0] if args else [])]
        if action == "read":
            ids = args[0] if args and isinstance(args[0], list) else args
            fields = (kwargs or {}).get("fields") or sorted({k for p in partners for k in p})
            return [{f: p.get(f, False) for f in fields} for p in partners if p["id"] in ids]
        raise xmlrpc.client.Fault(2, "Method %s not supported" % action)
    raise xmlrpc.client.Fault(1, "Method %s not found" % method)


def handle(req):
    if req.path not in ("/xmlrpc/2/common", "/xmlrpc/2/object") or req.method != "POST":
        return None
    try:
        params, method = xmlrpc.client.loads(req.body)
        body = xmlrpc.client.dumps((call(req.data.get("odoo", {}), req.path, method, params),), methodresponse=True, allow_none=False)
    except xmlrpc.client.Fault as fault:
        body = xmlrpc.client.dumps(fault, methodresponse=True)
    return reply(body, 200, "text/xml")
