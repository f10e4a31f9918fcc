#!/usr/bin/env python3
"""Stand-in for SQL Server, for trying and testing the analyser where no SQL Server can be had.

Not SQL Server: it speaks just enough TDS 7.4 for Mono's SqlClient and LINQ to SQL (pre-login, login, SQL
batches, RPC sp_executesql) on 127.0.0.1, and answers from DATAFILE, a JSON description of one database:
- the rows of every table under "Ice" (ZDataTable, ZDataField) live in an in-memory SQLite, and every query that
  SQLite can run (what LINQ to SQL sends) runs there, its parameters bound;
- the analyser's scripts and its login query are recognised by the catalog objects they read and answered from
  "server", "backups", "tables", "views", "procedures" and "logins", shaped as their FOR XML clause asks.

Usage: python3 tds_server.py DATAFILE [--port N]   (port 14330 unless given)
"""
import json, re, socketserver, sqlite3, struct, sys, threading
from xml.sax.saxutils import escape

COLLATION = bytes([0x09, 0x04, 0xD0, 0x00, 0x34])  # Latin1_General, case-insensitive
PACKET_SIZE = 4096


class Database:
    def __init__(self, data):
        self.data = data
        self.lock = threading.Lock()
        sqlite3.register_converter("BIT", lambda b: bool(int(b)))
        self.sql = sqlite3.connect(":memory:", check_same_thread=False, detect_types=sqlite3.PARSE_DECLTYPES)
        self.sql.execute("ATTACH ':memory:' AS Ice")
        for table, rows in data["Ice"].items():
            columns = list(rows[0])
            types = ["BIT" if isinstance(rows[0][c], bool) else "TEXT COLLATE NOCASE" for c in columns]
            self.sql.execute("CREATE TABLE Ice.%s (%s)" % (table, ", ".join("%s %s" % ct for ct in zip(columns, types))))
            self.sql.executemany("INSERT INTO Ice.%s VALUES (%s)" % (table, ", ".join("?" * len(columns))),
                                 [[r.get(c) for c in columns] for r in rows])

    def catalog(self, query):
        """The rows that the analyser's script or login query asks for, or None for any other query."""
        q = query.lower()
        if "msdb.dbo.backupset" in q:
            full = [b["backup_finish_date"] for b in self.data["backups"] if b["type"] == "D"]
            return [{"BackupDatabaseFinishDate": max(full, default="")}]
        if "serverproperty" in q:
            return [self.data["server"]]
        if "sys.allocation_units" in q:
            return self.data["tables"]
        if "sys.views" in q:
            return self.data["views"]
        if "sys.procedures" in q:
            return self.data["procedures"]
        if "sys.server_principals" in q:
            like = re.search(r"like\s+'((?:[^']|'')*)'", query, re.I).group(1).replace("''", "'")
            pattern = "".join(".*" if c == "%" else "." if c == "_" else re.escape(c) for c in like)
            return [l for l in self.data["logins"] if re.fullmatch(pattern, l["LoginName"], re.I)]
        return None

    def execute(self, query, params):
        """Runs one query: returns (column names, rows)."""
        rows = self.catalog(query)
        if rows is not None:
            for_xml = re.search(r"FOR\s+XML\s+PATH\s*\(\s*'(\w*)'\s*\)(?:\s*,\s*ROOT\s*\(\s*'(\w+)'\s*\))?", query, re.I)
            if not for_xml:
                return (list(rows[0]) if rows else []), [list(r.values()) for r in rows]
            if not rows:
                return ["XML"], []
            xml = "".join("<%s>%s</%s>" % (for_xml.group(1), "".join(
                "<%s>%s</%s>" % (k, escape(str(v)), k) for k, v in r.items()), for_xml.group(1)) for r in rows)
            if for_xml.group(2):
                xml = "<%s>%s</%s>" % (for_xml.group(2), xml, for_xml.group(2))
            # SQL Server hands FOR XML output over in rows of 2033 characters.
            return ["XML"], [[xml[i:i + 2033]] for i in range(0, len(xml), 2033)]
        query = re.sub(r"\bN'", "'", query)
        top = re.match(r"(?is)\s*SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?(.*)", query)
        if top:
            query = "SELECT %s LIMIT %s" % (top.group(2), top.group(1))
        with self.lock:
            cursor = self.sql.execute(query, params)
            rows = cursor.fetchall()
            return [d[0] for d in cursor.description or []], rows


def b_varchar(text):
    return bytes([len(text)]) + text.encode("utf-16-le")


def us_varchar(text):
    return struct.pack("<H", len(text)) + text.encode("utf-16-le")


def env_change(kind, new, old):
    body = bytes([kind]) + new + old
    return b"\xE3" + struct.pack("<H", len(body)) + body


def done(token, status, count=0):
    return bytes([token]) + struct.pack("<HHQ", status, 0xC1, count)


def result_set(columns, rows):
    """COLMETADATA and ROW tokens; each column's type follows its first value that is not NULL."""
    kinds = []
    for i in range(len(columns)):
        value = next((r[i] for r in rows if r[i] is not None), "")
        kinds.append(bool if isinstance(value, bool) else type(value) if isinstance(value, (int, float)) else str)
    out = b"\x81" + struct.pack("<H", len(columns))
    for name, kind in zip(columns, kinds):
        info = {bool: b"\x68\x01", int: b"\x26\x08", float: b"\x6D\x08"}.get(kind, b"\xE7\x40\x1F" + COLLATION)
        out += struct.pack("<IH", 0, 1) + info + b_varchar(name)
    for row in rows:
        out += b"\xD1"
        for value, kind in zip(row, kinds):
            if value is None:
                out += b"\xFF\xFF" if kind is str else b"\x00"
            elif kind is str:
                text = str(value).encode("utf-16-le")
                out += struct.pack("<H", len(text)) + text
            else:
                out += {bool: b"\x01" + bytes([value]), int: struct.pack("<Bq", 8, value),
                        float: struct.pack("<Bd", 8, value)}[kind]
    return out


def error(message):
    body = struct.pack("<iBB", 50000, 1, 16) + us_varchar(message) + b_varchar("stand-in") + b_varchar("") + b"\0\0\0\0"
    return b"\xAA" + struct.pack("<H", len(body)) + body


class Reader:
    def __init__(self, data):
        self.data, self.pos = data, 0

    def take(self, n):
        self.pos += n
        return self.data[self.pos - n:self.pos]

    def unpack(self, fmt):
        return struct.unpack(fmt, self.take(struct.calcsize(fmt)))

    def value(self):
        """One RPC parameter value, read after its TYPE_INFO."""
        kind, = self.unpack("<B")
        if kind in (0xE7, 0xEF, 0xA7):
            max_length, = self.unpack("<H")
            self.take(5)
            encoding = "utf-16-le" if kind != 0xA7 else "latin-1"
            if max_length != 0xFFFF:
                length, = self.unpack("<H")
                return None if length == 0xFFFF else self.take(length).decode(encoding)
            total, = self.unpack("<Q")
            if total == 0xFFFFFFFFFFFFFFFF:
                return None
            chunks = b""
            while True:
                length, = self.unpack("<I")
                if not length:
                    return chunks.decode(encoding)
                chunks += self.take(length)
        if kind in (0x6A, 0x6C):
            _, _, scale, length = self.unpack("<BBBB")
            if not length:
                return None
            sign, = self.unpack("<B")
            return (1 if sign else -1) * int.from_bytes(self.take(length - 1), "little") / 10 ** scale
        self.take(1)
        length, = self.unpack("<B")
        raw = self.take(length)
        if not length:
            return None
        if kind == 0x6D:
            return struct.unpack("<d" if length == 8 else "<f", raw)[0]
        return int.from_bytes(raw, "little", signed=True)


class Session(socketserver.BaseRequestHandler):
    def receive(self):
        kind, message = None, b""
        while True:
            header = self.read(8)
            if len(header) < 8:
                return None, None
            kind, status, length = struct.unpack(">BBH", header[:4])
            message += self.read(length - 8)
            if status & 1:
                return kind, message

    def read(self, n):
        data = b""
        while len(data) < n:
            chunk = self.request.recv(n - len(data))
            if not chunk:
                break
            data += chunk
        return data

    def send(self, payload):
        size = PACKET_SIZE - 8
        for number, start in enumerate(range(0, max(len(payload), 1), size)):
            part = payload[start:start + size]
            last = start + size >= len(payload)
            self.request.sendall(struct.pack(">BBHHBB", 4, 1 if last else 0, len(part) + 8, 0, number + 1, 0) + part)

    def handle(self):
        while True:
            kind, message = self.receive()
            if kind is None:
                return
            if kind == 0x12:  # PRELOGIN: version, and encryption not supported
                self.send(bytes([0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF]) + bytes([15, 0, 0, 0, 0, 0]) + b"\x02")
            elif kind == 0x10:  # LOGIN7
                ack = b"\x01\x74\x00\x00\x04" + b_varchar("Microsoft SQL Server") + bytes([15, 0, 0, 0])
                self.send(env_change(1, b_varchar(self.server.data["database"]), b_varchar("master"))
                          + env_change(7, bytes([5]) + COLLATION, b"\x00")
                          + env_change(4, b_varchar(str(PACKET_SIZE)), b_varchar(str(PACKET_SIZE)))
                          + b"\xAD" + struct.pack("<H", len(ack)) + ack + done(0xFD, 0))
            elif kind == 0x01:  # SQL batch, after its ALL_HEADERS
                skip, = struct.unpack("<I", message[:4])
                self.send(self.run(message[skip:].decode("utf-16-le"), {}, 0xFD))
            elif kind == 0x03:  # RPC: sp_executesql(statement, declarations, parameters...)
                self.send(self.rpc(message))

    def rpc(self, message):
        reader = Reader(message)
        reader.take(reader.unpack("<I")[0] - 4)
        name_length, = reader.unpack("<H")
        if name_length != 0xFFFF:
            reader.take(name_length * 2)
        else:
            reader.take(2)
        reader.take(2)
        values, names = [], []
        while reader.pos < len(message):
            names.append(reader.take(reader.unpack("<B")[0] * 2).decode("utf-16-le").lstrip("@"))
            reader.take(1)
            values.append(reader.value())
        reply = self.run(values[0], dict(zip(names[2:], values[2:])), 0xFF)
        return reply + b"\x79\0\0\0\0" + done(0xFE, reply[-12] & 0x02)

    def run(self, query, params, done_token):
        try:
            columns, rows = self.server.db.execute(query, params)
            return result_set(columns, rows) + done(done_token, 0x10, len(rows))
        except Exception as ex:
            print("stand-in: %s in: %s" % (ex, query), file=sys.stderr)
            return error(str(ex)) + done(done_token, 0x02)


def main():
    data = json.load(open(sys.argv[1], encoding="utf-8"))
    port = int(sys.argv[sys.argv.index("--port") + 1]) if "--port" in sys.argv else 14330
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(("127.0.0.1", port), Session)
    server.daemon_threads = True
    server.data, server.db = data, Database(data)
    print("SQL Server stand-in on 127.0.0.1,%d" % port, file=sys.stderr, flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
