#!/usr/bin/env python3
"""Stand-in for Microsoft Graph's mail API (v1.0) and the Microsoft identity platform's OAuth 2.0 endpoints.

The program reaches it through the settings MicrosoftGraph:BaseUrl (http://127.0.0.1:4444/v1.0, as
Settings.GraphBaseUrl) and Outlook:TokenEndpoint / Outlook:AuthorizeEndpoint. It keeps, for real and on disk
(DATA_DIR/state.json), one mailbox per account that signed in through it, with folders (well-known ones and
made ones, search folders), messages, conversations, attachments, categories, flags and extended properties.

Sign-in: GET /{tenant}/oauth2/v2.0/authorize?redirect_uri=...&login_hint=<address>&state=... answers a redirect
to redirect_uri?code=...&state=...; POST /{tenant}/oauth2/v2.0/token trades the code (grant_type=authorization_code)
or a refresh token (grant_type=refresh_token) for an access token (a JWT with exp) and a refresh token; the
mailbox of the address is made at the first trade. Graph routes take "Authorization: Bearer <access token>".
A message sent to an address that has a mailbox here arrives in its Inbox. POST /standin/deliver
{"to","from","fromName","subject","body","conversationId"} puts a mail into a mailbox as if it had arrived.
Usage: graph_stub.py [port] [data_dir]
"""
import base64, hashlib, hmac, json, os, re, sys, threading, time, urllib.parse, uuid
from datetime import datetime, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

PORT = int(sys.argv[1]) if len(sys.argv) > 1 else 4444
DATA = sys.argv[2] if len(sys.argv) > 2 else "/tmp/obnora-stubs/graph"
KEY = b"graph-stand-in"
LOCK = threading.RLock()
WELL_KNOWN = [("inbox", "Inbox"), ("drafts", "Drafts"), ("sentitems", "Sent Items"), ("deleteditems", "Deleted Items"),
              ("junkemail", "Junk Email"), ("archive", "Archive"), ("outbox", "Outbox")]
STATE = {"mailboxes": {}, "codes": {}, "access": {}, "refresh": {}}


class GraphError(Exception):
    def __init__(self, status, code, message):
        super().__init__(message)
        self.status, self.code, self.message = status, code, message


def now():
    return datetime.now(timezone.utc).strftime("%Y-%m-%dT%H:%M:%S.%f")[:-3] + "Z"


def new_id(prefix="AAMk"):
    return prefix + uuid.uuid4().hex + uuid.uuid4().hex[:8]


def load():
    global STATE
    path = os.path.join(DATA, "state.json")
    if os.path.exists(path):
        STATE = json.load(open(path))


def save():
    os.makedirs(DATA, exist_ok=True)
    tmp = os.path.join(DATA, "state.json.tmp")
    json.dump(STATE, open(tmp, "w"))
    os.replace(tmp, os.path.join(DATA, "state.json"))


def b64url(data):
    return base64.urlsafe_b64encode(data).rstrip(b"=").decode()


# ---------- identity platform ----------

def mailbox_for(address, name=None):
    address = address.lower()
    box = STATE["mailboxes"].get(address)
    if box is None:
        root = new_id("AQMk")
        box = {"address": address, "name": name or address.split("@")[0], "id": str(uuid.uuid4()), "root": root,
               "folders": {}, "messages": {}}
        for wk, display in WELL_KNOWN:
            fid = new_id("AQMk")
            box["folders"][fid] = {"id": fid, "displayName": display, "parentFolderId": root, "isHidden": False, "wellKnownName": wk}
        STATE["mailboxes"][address] = box
    return box


def issue_tokens(address, scope):
    iat = int(time.time())
    claims = {"aud": "https://graph.microsoft.com", "iss": "graph-stand-in", "sub": address, "upn": address,
              "scp": scope, "iat": iat, "nbf": iat, "exp": iat + 3600, "jti": uuid.uuid4().hex}
    head = b64url(json.dumps({"alg": "HS256", "typ": "JWT"}).encode()) + "." + b64url(json.dumps(claims).encode())
    access = head + "." + b64url(hmac.new(KEY, head.encode(), hashlib.sha256).digest())
    refresh = "M.R3_" + uuid.uuid4().hex + uuid.uuid4().hex
    STATE["access"][access] = {"address": address, "exp": claims["exp"]}
    STATE["refresh"][refresh] = address
    return {"token_type": "Bearer", "scope": scope, "expires_in": 3600, "ext_expires_in": 3600,
            "access_token": access, "refresh_token": refresh}


def token_route(form):
    grant = form.get("grant_type", "")
    scope = form.get("scope", "offline_access Mail.ReadWrite Mail.Send User.Read")
    if grant == "authorization_code":
        entry = STATE["codes"].pop(form.get("code", ""), None)
        if entry is None or entry["exp"] < time.time():
            return 400, {"error": "invalid_grant", "error_description": "AADSTS70000: The provided authorization code is invalid or has expired."}
        mailbox_for(entry["address"], entry.get("name"))
        return 200, issue_tokens(entry["address"], scope)
    if grant == "refresh_token":
        address = STATE["refresh"].pop(form.get("refresh_token", ""), None)
        if address is None:
            return 400, {"error": "invalid_grant", "error_description": "AADSTS70008: The provided refresh token is invalid or has expired."}
        return 200, issue_tokens(address, scope)
    return 400, {"error": "unsupported_grant_type", "error_description": "AADSTS70003: The grant type is not supported."}


def authorize_route(query):
    hint = query.get("login_hint", "")
    redirect = query.get("redirect_uri", "")
    if "@" not in hint or not redirect:
        return None
    code = "M.C5_" + uuid.uuid4().hex
    STATE["codes"][code] = {"address": hint.lower(), "name": query.get("name"), "exp": time.time() + 600}
    sep = "&" if "?" in redirect else "?"
    return redirect + sep + urllib.parse.urlencode({"code": code, "state": query.get("state", "")})


# ---------- OData $filter / $orderby ----------

TOKEN = re.compile(r"\s*(?:(\d{4}-\d\d-\d\dT[\d:.]+(?:Z|[+-]\d\d:\d\d)?)|'((?:[^']|'')*)'|(\(|\)|,|:)|([A-Za-z_][\w/.]*|-?\d+(?:\.\d+)?))")


def tokenize(text):
    out, pos = [], 0
    text = text.strip()
    while pos < len(text):
        m = TOKEN.match(text, pos)
        if not m or m.end() == pos:
            raise GraphError(400, "BadRequest", "Invalid filter clause: " + text)
        pos = m.end()
        if m.group(1):
            out.append(("lit", m.group(1)))
        elif m.group(2) is not None:
            out.append(("lit", m.group(2).replace("''", "'")))
        elif m.group(3):
            out.append(("p", m.group(3)))
        else:
            word = m.group(4)
            if word in ("true", "false"):
                out.append(("lit", word == "true"))
            elif word == "null":
                out.append(("lit", None))
            elif re.fullmatch(r"-?\d+(\.\d+)?", word):
                out.append(("lit", float(word)))
            else:
                out.append(("id", word))
        while pos < len(text) and text[pos] == " ":
            pos += 1
    return out


def field(item, path):
    value = item
    for part in path.split("/"):
        if not isinstance(value, dict):
            return None
        match = [k for k in value if k.lower() == part.lower()]
        value = value[match[0]] if match else None
    return value


def compare(a, op, b):
    if isinstance(a, str) and isinstance(b, str):
        a, b = a.lower(), b.lower()
    if isinstance(a, bool) or isinstance(b, bool) or a is None or b is None:
        return {"eq": a == b, "ne": a != b}.get(op, False)
    try:
        return {"eq": a == b, "ne": a != b, "gt": a > b, "ge": a >= b, "lt": a < b, "le": a <= b}[op]
    except TypeError:
        return False


def parse_filter(text):
    tokens, i = tokenize(text), [0]

    def peek():
        return tokens[i[0]] if i[0] < len(tokens) else (None, None)

    def take(kind=None, value=None):
        tok = peek()
        if tok[0] is None or (kind and tok[0] != kind) or (value is not None and tok[1] != value):
            raise GraphError(400, "BadRequest", "Invalid filter clause: " + text)
        i[0] += 1
        return tok

    def operand():
        kind, value = take()
        if kind == "lit":
            return lambda item: value
        if kind == "id" and value.lower().endswith("/any") and peek() == ("p", "("):  # collection/any(x: <expr on x/...>)
            var = take("p", "(") and take("id")[1]
            take("p", ":")
            inner = expr()
            take("p", ")")
            return lambda item: any(inner({var: e}) for e in field(item, value[:-4]) or [])
        if kind == "id" and peek() == ("p", "("):
            take("p", "(")
            args = [operand()]
            while peek() == ("p", ","):
                take("p", ",")
                args.append(operand())
            take("p", ")")
            fn = value.lower()
            if fn == "contains":
                return lambda item: str(args[1](item) or "").lower() in str(args[0](item) or "").lower()
            if fn == "startswith":
                return lambda item: str(args[0](item) or "").lower().startswith(str(args[1](item) or "").lower())
            raise GraphError(400, "BadRequest", "Unsupported function in filter: " + value)
        if kind == "id":
            if "/any" in value or "/all" in value:
                raise GraphError(400, "BadRequest", "Unsupported lambda in filter: " + value)
            return lambda item: field(item, value)
        raise GraphError(400, "BadRequest", "Invalid filter clause: " + text)

    def factor():
        if peek() == ("id", "not"):
            take()
            inner = factor()
            return lambda item: not inner(item)
        if peek() == ("p", "("):
            take()
            inner = expr()
            take("p", ")")
            return inner
        left = operand()
        if peek()[0] == "id" and peek()[1] in ("eq", "ne", "gt", "ge", "lt", "le"):
            op = take()[1]
            right = operand()
            return lambda item: compare(left(item), op, right(item))
        return lambda item: bool(left(item))

    def term():
        parts = [factor()]
        while peek() == ("id", "and"):
            take()
            parts.append(factor())
        return lambda item: all(p(item) for p in parts)

    def expr():
        parts = [term()]
        while peek() == ("id", "or"):
            take()
            parts.append(term())
        return lambda item: any(p(item) for p in parts)

    result = expr()
    if i[0] != len(tokens):
        raise GraphError(400, "BadRequest", "Invalid filter clause: " + text)
    return result


IMPORTANCE = {"low": 0, "normal": 1, "high": 2}


def order(items, clause):
    for part in reversed([p.strip() for p in clause.split(",") if p.strip()]):
        bits = part.split()
        desc = len(bits) > 1 and bits[1].lower() == "desc"

        def key(item, path=bits[0]):
            value = field(item, path)
            if path.lower() == "importance":
                return IMPORTANCE.get(str(value).lower(), 1)
            return "" if value is None else (value.lower() if isinstance(value, str) else value)
        items.sort(key=key, reverse=desc)
    return items


def split_top(text):
    parts, depth, cur = [], 0, ""
    for ch in text:
        if ch == "," and depth == 0:
            parts.append(cur)
            cur = ""
            continue
        depth += ch == "("
        depth -= ch == ")"
        cur += ch
    return [p.strip() for p in parts + [cur] if p.strip()]


# ---------- mailbox ----------

def folder(box, fid):
    if fid is None:
        raise GraphError(404, "ErrorItemNotFound", "The specified folder could not be found in the store.")
    for f in box["folders"].values():
        if f["id"] == fid or f.get("wellKnownName") == fid.lower():
            return f
    if fid.lower() == "msgfolderroot":
        return {"id": box["root"], "displayName": "Top of Information Store", "parentFolderId": None, "isHidden": False}
    raise GraphError(404, "ErrorItemNotFound", "The specified folder could not be found in the store.")


def message(box, mid):
    msg = box["messages"].get(mid)
    if msg is None:
        raise GraphError(404, "ErrorItemNotFound", "The specified object was not found in the store.")
    return msg


def folder_json(box, f):
    data = {k: v for k, v in f.items() if k not in ("wellKnownName",)}
    if f.get("filterQuery") is not None:
        data["@odata.type"] = "#microsoft.graph.mailSearchFolder"
    inside = folder_messages(box, f)
    data.update(childFolderCount=sum(1 for c in box["folders"].values() if c["parentFolderId"] == f["id"]),
                totalItemCount=len(inside), unreadItemCount=sum(1 for m in inside if not m["isRead"]))
    return data


def descendants(box, fid):
    ids = {fid}
    for c in box["folders"].values():
        if c["parentFolderId"] == fid:
            ids |= descendants(box, c["id"])
    return ids


def folder_messages(box, f):
    if f.get("filterQuery") is None:
        return [m for m in box["messages"].values() if m["parentFolderId"] == f["id"]]
    sources = set()
    for sid in f.get("sourceFolderIds") or []:
        sources |= descendants(box, folder(box, sid)["id"]) if f.get("includeNestedFolders") else {folder(box, sid)["id"]}
    deleted = folder(box, "deleteditems")["id"]
    test = parse_filter(f["filterQuery"])
    return [m for m in box["messages"].values() if (m["parentFolderId"] in sources if sources else m["parentFolderId"] != deleted)
            and m["parentFolderId"] != f["id"] and test(m)]


def preview(html):
    return re.sub(r"\s+", " ", re.sub(r"<[^>]+>", " ", html or "")).strip()[:255]


def recipients(value):
    return [{"emailAddress": {"address": (r.get("emailAddress") or {}).get("address"),
                              "name": (r.get("emailAddress") or {}).get("name") or (r.get("emailAddress") or {}).get("address")}}
            for r in (value or [])]


def new_message(box, data, folder_id, draft=True):
    stamp = now()
    body = data.get("body") or {"contentType": "html", "content": ""}
    msg = {"id": new_id(), "createdDateTime": stamp, "lastModifiedDateTime": stamp, "receivedDateTime": stamp,
           "sentDateTime": None if draft else stamp, "hasAttachments": False, "subject": data.get("subject") or "",
           "bodyPreview": preview(body.get("content")), "importance": (data.get("importance") or "normal").lower(),
           "parentFolderId": folder_id, "conversationId": data.get("conversationId") or new_id("AAQk"),
           "conversationIndex": data.get("conversationIndex") or base64.b64encode(os.urandom(22)).decode(),
           "isDeliveryReceiptRequested": bool(data.get("isDeliveryReceiptRequested")),
           "isReadReceiptRequested": bool(data.get("isReadReceiptRequested")), "isRead": draft, "isDraft": draft,
           "inferenceClassification": "focused", "body": {"contentType": (body.get("contentType") or "html").lower(), "content": body.get("content") or ""},
           "from": data.get("from") or {"emailAddress": {"name": box["name"], "address": box["address"]}},
           "toRecipients": recipients(data.get("toRecipients")), "ccRecipients": recipients(data.get("ccRecipients")),
           "bccRecipients": recipients(data.get("bccRecipients")), "replyTo": recipients(data.get("replyTo")),
           "categories": data.get("categories") or [], "flag": data.get("flag") or {"flagStatus": "notFlagged"},
           "singleValueExtendedProperties": [], "attachments": []}
    msg["sender"] = msg["from"]
    patch_message(msg, {k: v for k, v in data.items() if k in ("singleValueExtendedProperties", "attachments")})
    box["messages"][msg["id"]] = msg
    return msg


def patch_message(msg, data):
    for key, value in data.items():
        if key == "singleValueExtendedProperties":
            for prop in value or []:
                msg["singleValueExtendedProperties"] = [p for p in msg["singleValueExtendedProperties"] if p["id"].lower() != prop["id"].lower()] + [{"id": prop["id"], "value": prop.get("value")}]
        elif key == "attachments":
            for att in value or []:
                add_attachment(msg, att)
        elif key in ("toRecipients", "ccRecipients", "bccRecipients", "replyTo"):
            msg[key] = recipients(value)
        elif key == "body":
            msg["body"] = {"contentType": (value.get("contentType") or "html").lower(), "content": value.get("content") or ""}
            msg["bodyPreview"] = preview(msg["body"]["content"])
        elif key == "importance" and value:
            msg["importance"] = value.lower()
        elif key in ("subject", "isRead", "inferenceClassification", "categories", "flag", "isReadReceiptRequested", "isDeliveryReceiptRequested") and value is not None:
            msg[key] = value
    msg["lastModifiedDateTime"] = now()


def add_attachment(msg, att):
    content = att.get("contentBytes") or ""
    item = {"@odata.type": "#microsoft.graph.fileAttachment", "id": new_id("AAMkAtt"), "name": att.get("name") or "attachment",
            "contentType": att.get("contentType") or "application/octet-stream", "size": len(base64.b64decode(content)) if content else 0,
            "isInline": bool(att.get("isInline")), "lastModifiedDateTime": now(), "contentId": att.get("contentId"), "contentBytes": content}
    msg["attachments"].append(item)
    msg["hasAttachments"] = any(not a["isInline"] for a in msg["attachments"])
    return item


def message_json(msg, expand):
    data = {k: v for k, v in msg.items() if k not in ("attachments", "singleValueExtendedProperties") and not k.startswith("_")}
    for part in split_top(expand or ""):
        if part.lower() == "attachments":
            data["attachments"] = msg["attachments"]
        elif part.lower().startswith("singlevalueextendedproperties"):
            wanted = {w.lower() for w in re.findall(r"'((?:[^']|'')*)'", part)}
            props = [p for p in msg["singleValueExtendedProperties"] if not wanted or p["id"].lower() in wanted]
            if props:
                data["singleValueExtendedProperties"] = props
    return data


def deliver(box, msg):
    """Sends a message: to the sender's Sent Items, and into the Inbox of every recipient that has a mailbox here."""
    msg.update(isDraft=False, isRead=True, sentDateTime=now(), parentFolderId=folder(box, "sentitems")["id"])
    msg["from"] = msg["sender"] = {"emailAddress": {"name": box["name"], "address": box["address"]}}
    for r in msg["toRecipients"] + msg["ccRecipients"] + msg["bccRecipients"]:
        target = STATE["mailboxes"].get((r["emailAddress"]["address"] or "").lower())
        if target is None:
            continue
        copy = json.loads(json.dumps(msg))
        copy.update(id=new_id(), isRead=False, receivedDateTime=now(), parentFolderId=folder(target, "inbox")["id"],
                    singleValueExtendedProperties=[], bccRecipients=[])
        target["messages"][copy["id"]] = copy


def deferred_time(msg):
    for p in msg["singleValueExtendedProperties"]:
        if p["id"].lower() == "systemtime 0x3fef" and p.get("value"):
            return p["value"]
    return None


def send(box, msg):
    if not msg["isDraft"]:
        raise GraphError(400, "ErrorInvalidOperation", "Only draft messages can be sent.")
    due = deferred_time(msg)
    if due and parse_time(due) > time.time():
        msg.update(isDraft=False, parentFolderId=folder(box, "outbox")["id"])
        msg["_deferred"] = True
    else:
        deliver(box, msg)


def parse_time(text):
    try:
        return datetime.fromisoformat(text.replace("Z", "+00:00")).timestamp()
    except ValueError:
        return 0


def send_due():
    for box in STATE["mailboxes"].values():
        for msg in list(box["messages"].values()):
            if msg.get("_deferred") and parse_time(deferred_time(msg) or "") <= time.time():
                msg.pop("_deferred")
                deliver(box, msg)


def reply_draft(box, original, kind, data):
    me = box["address"]
    prefix = {"reply": "RE: ", "replyall": "RE: ", "forward": "FW: "}[kind]
    subject = original["subject"] if original["subject"].upper().startswith(prefix.strip()) else prefix + original["subject"]
    sent_by_me = (original["from"]["emailAddress"]["address"] or "").lower() == me
    to, cc = [], []
    if kind == "reply":
        to = original["toRecipients"] if sent_by_me else [original["from"]]
    elif kind == "replyall":
        to = [r for r in [original["from"]] + original["toRecipients"] if (r["emailAddress"]["address"] or "").lower() != me] or original["toRecipients"]
        cc = [r for r in original["ccRecipients"] if (r["emailAddress"]["address"] or "").lower() != me]
    else:
        to = (data.get("message") or {}).get("toRecipients") or data.get("toRecipients") or []
    quote = (data.get("comment") or ((data.get("message") or {}).get("body") or {}).get("content") or "") + "<hr><div>From: " + (original["from"]["emailAddress"]["address"] or "") + "<br>Subject: " \
        + original["subject"] + "</div>" + original["body"]["content"]
    draft = new_message(box, {"subject": subject, "body": {"contentType": "html", "content": quote}, "toRecipients": to,
                              "ccRecipients": cc, "conversationId": original["conversationId"],
                              "conversationIndex": base64.b64encode(base64.b64decode(original["conversationIndex"]) + os.urandom(5)).decode()},
                        folder(box, "drafts")["id"])
    if kind == "forward":
        for att in original["attachments"]:
            add_attachment(draft, att)
    return draft


def page(items, query, base, default_top=10):
    top = int(query.get("$top", default_top))
    skip = int(query.get("$skip", 0))
    chunk = items[skip:skip + top]
    result = {"@odata.context": base, "value": chunk}
    if query.get("$count") == "true":
        result["@odata.count"] = len(items)
    if skip + top < len(items):
        rest = dict(query)
        rest["$skip"] = str(skip + top)
        result["@odata.nextLink"] = base + "?" + urllib.parse.urlencode(rest)
    return result


def graph(method, parts, query, body, box, base):
    """Serves /v1.0/me/... (or /users/{id}/...) with the path after the mailbox in parts."""
    expand = query.get("$expand")
    if not parts:
        if method == "GET":
            return 200, {"id": box["id"], "displayName": box["name"], "mail": box["address"], "userPrincipalName": box["address"],
                         "jobTitle": None, "mobilePhone": None}
    elif parts[0].lower() == "mailfolders":
        if len(parts) == 1:
            if method == "GET":
                hidden = query.get("includeHiddenFolders", "false").lower() == "true"
                items = [folder_json(box, f) for f in box["folders"].values() if f["parentFolderId"] == box["root"] and (hidden or not f["isHidden"])]
                return 200, page(items, query, base)
            if method == "POST":
                return 201, create_folder(box, box["root"], body)
        f = folder(box, parts[1])
        if len(parts) == 2:
            if method == "GET":
                return 200, folder_json(box, f)
            if method == "PATCH":
                for key in ("displayName", "isHidden"):
                    if body.get(key) is not None:
                        f[key] = body[key]
                return 200, folder_json(box, f)
            if method == "DELETE":
                if f.get("wellKnownName"):
                    raise GraphError(400, "ErrorDeleteDistinguishedFolder", "Distinguished folders cannot be deleted.")
                for fid in descendants(box, f["id"]):
                    box["folders"].pop(fid, None)
                    for mid in [m["id"] for m in box["messages"].values() if m["parentFolderId"] == fid]:
                        box["messages"].pop(mid)
                return 204, None
        elif parts[2].lower() == "childfolders":
            if method == "GET":
                return 200, page([folder_json(box, c) for c in box["folders"].values() if c["parentFolderId"] == f["id"]], query, base)
            if method == "POST":
                return 201, create_folder(box, f["id"], body)
        elif parts[2].lower() == "messages" and method == "GET":
            return 200, list_messages(folder_messages(box, f), query, base, expand, "receivedDateTime desc")
    elif parts[0].lower() == "messages":
        if len(parts) == 1:
            if method == "GET":
                return 200, list_messages(list(box["messages"].values()), query, base, expand, "receivedDateTime desc")
            if method == "POST":
                return 201, message_json(new_message(box, body, folder(box, "drafts")["id"]), None)
        msg = message(box, parts[1])
        if len(parts) == 2:
            if method == "GET":
                return 200, message_json(msg, expand)
            if method == "PATCH":
                patch_message(msg, body)
                return 200, message_json(msg, None)
            if method == "DELETE":
                if msg["parentFolderId"] == folder(box, "deleteditems")["id"]:
                    box["messages"].pop(msg["id"])
                else:
                    msg["parentFolderId"] = folder(box, "deleteditems")["id"]
                return 204, None
        action = parts[2].lower()
        if action == "attachments":
            if len(parts) == 3 and method == "GET":
                return 200, page(msg["attachments"], query, base, 250)
            if len(parts) == 3 and method == "POST":
                return 201, add_attachment(msg, body)
            att = next((a for a in msg["attachments"] if a["id"] == parts[3]), None)
            if att is None:
                raise GraphError(404, "ErrorItemNotFound", "The specified object was not found in the store.")
            if method == "GET":
                return 200, att
            if method == "DELETE":
                msg["attachments"].remove(att)
                msg["hasAttachments"] = any(not a["isInline"] for a in msg["attachments"])
                return 204, None
        if method == "POST" and action == "send":
            send(box, msg)
            return 202, None
        if method == "POST" and action in ("move", "copy"):
            target = folder(box, body.get("destinationId"))
            if action == "copy":
                msg = json.loads(json.dumps(msg))
                msg["id"] = new_id()
                box["messages"][msg["id"]] = msg
            msg["parentFolderId"] = target["id"]
            return 201, message_json(msg, None)
        if method == "POST" and action in ("createreply", "createreplyall", "createforward"):
            return 201, message_json(reply_draft(box, msg, action[6:], body or {}), None)
    elif parts[0].lower() == "sendmail" and method == "POST":
        msg = new_message(box, body.get("message") or {}, folder(box, "drafts")["id"])
        send(box, msg)
        return 202, None
    raise GraphError(400, "BadRequest", f"Resource not found for the segment '{'/'.join(parts)}'.")


def create_folder(box, parent_id, body):
    if any(f["parentFolderId"] == parent_id and f["displayName"].lower() == (body.get("displayName") or "").lower() for f in box["folders"].values()):
        raise GraphError(409, "ErrorFolderExists", "A folder with the specified name already exists.")
    fid = new_id("AQMk")
    f = {"id": fid, "displayName": body.get("displayName") or "New folder", "parentFolderId": parent_id, "isHidden": bool(body.get("isHidden"))}
    if "mailSearchFolder" in (body.get("@odata.type") or ""):
        parse_filter(body.get("filterQuery") or "")
        f.update(filterQuery=body.get("filterQuery"), sourceFolderIds=body.get("sourceFolderIds") or [],
                 includeNestedFolders=bool(body.get("includeNestedFolders")))
    box["folders"][fid] = f
    return folder_json(box, f)


def list_messages(items, query, base, expand, default_order):
    if query.get("$filter"):
        test = parse_filter(query["$filter"])
        items = [m for m in items if test(m)]
    items = order(list(items), query.get("$orderby") or default_order)
    result = page(items, query, base)
    result["value"] = [message_json(m, expand) for m in result["value"]]
    return result


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.command, self.path))

    def answer(self, status, data, headers=None):
        raw = b"" if data is None else json.dumps(data).encode()
        self.send_response(status)
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        if data is not None:
            self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(raw)))
        self.end_headers()
        self.wfile.write(raw)

    def handle_any(self):
        url = urllib.parse.urlsplit(self.path)
        query = dict(urllib.parse.parse_qsl(url.query, keep_blank_values=True))
        length = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(length) if length else b""
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                chunk = self.rfile.read(size + 2)[:size]
                if size == 0:
                    break
                raw += chunk
        parts = [urllib.parse.unquote(p) for p in url.path.split("/") if p]
        with LOCK:
            try:
                if len(parts) == 4 and parts[1:3] == ["oauth2", "v2.0"]:
                    if parts[3] == "token" and self.command == "POST":
                        status, data = token_route(dict(urllib.parse.parse_qsl(raw.decode())))
                        save()
                        return self.answer(status, data)
                    if parts[3] == "authorize" and self.command == "GET":
                        location = authorize_route(query)
                        save()
                        if location is None:
                            return self.answer(400, {"error": "invalid_request", "error_description": "login_hint (the mailbox address) and redirect_uri are required."})
                        return self.answer(302, None, {"Location": location})
                if parts == ["standin", "deliver"] and self.command == "POST":
                    data = json.loads(raw or b"{}")
                    box = STATE["mailboxes"].get((data.get("to") or "").lower())
                    if box is None:
                        return self.answer(404, {"error": "no mailbox for " + str(data.get("to"))})
                    sender = data.get("from") or "someone@example.test"
                    msg = new_message(box, {"subject": data.get("subject"), "body": {"contentType": "html", "content": data.get("body") or ""},
                                            "from": {"emailAddress": {"name": data.get("fromName") or sender, "address": sender}},
                                            "toRecipients": [{"emailAddress": {"address": box["address"]}}],
                                            "conversationId": data.get("conversationId")}, folder(box, "inbox")["id"], draft=False)
                    msg["isRead"] = False
                    save()
                    return self.answer(201, message_json(msg, None))
                if not parts or parts[0] != "v1.0" or len(parts) < 2:
                    raise GraphError(404, "NotFound", "Unknown route " + url.path)
                auth = self.headers.get("Authorization") or ""
                entry = STATE["access"].get(auth[7:]) if auth.startswith("Bearer ") else None
                if entry is None or entry["exp"] < time.time():
                    raise GraphError(401, "InvalidAuthenticationToken", "Access token is empty, invalid or has expired.")
                if parts[1] == "me":
                    box, rest = STATE["mailboxes"][entry["address"]], parts[2:]
                elif parts[1] == "users" and len(parts) > 2:
                    box = STATE["mailboxes"].get(parts[2].lower()) or next((b for b in STATE["mailboxes"].values() if b["id"] == parts[2]), None)
                    if box is None:
                        raise GraphError(404, "ErrorInvalidUser", "The requested user '%s' is invalid." % parts[2])
                    rest = parts[3:]
                else:
                    raise GraphError(400, "BadRequest", "Unknown segment " + parts[1])
                send_due()
                body = json.loads(raw) if raw else {}
                # action parameters come as "DestinationId", "Comment", "Message": Graph takes either case
                body = {k[:1].lower() + k[1:]: v for k, v in body.items()} if isinstance(body, dict) else body
                base = "http://%s%s" % (self.headers.get("Host") or "127.0.0.1:%d" % PORT, url.path)
                status, data = graph(self.command, rest, query, body, box, base)
                if self.command != "GET":
                    save()
                return self.answer(status, data)
            except GraphError as e:
                return self.answer(e.status, {"error": {"code": e.code, "message": e.message}})
            except (ValueError, KeyError, TypeError, AttributeError) as e:
                return self.answer(400, {"error": {"code": "BadRequest", "message": str(e)}})

    do_GET = do_POST = do_PATCH = do_DELETE = do_PUT = handle_any


if __name__ == "__main__":
    load()
    ThreadingHTTPServer(("127.0.0.1", PORT), Handler).serve_forever()
