# A stand-in for SQL Server, NOT a SQL Server: it speaks enough of the TDS protocol for Mono's SqlClient,
# keeps its tables in SQLite, runs plain statements there after a short list of T-SQL rewrites, records
# stored-procedure calls without running them, and writes a journal line (JSON) for every request.
# It never answers with data that did not come from its tables. See README.md, Stand-ins.
# Usage: python3 stubs/SqlServer/server.py PORT SQLITE_FILE JOURNAL_FILE SCHEMA_FILE
import datetime as dt, decimal, itertools, json, re, socket, sqlite3, struct, sys, threading, traceback, uuid

COLL = b'\x09\x04\xd0\x00\x34'          # Latin1_General_CI_AS
TRAN_IDS = itertools.count(1)
ISO = {1: 'READ UNCOMMITTED', 2: 'READ COMMITTED', 3: 'REPEATABLE READ', 4: 'SERIALIZABLE', 5: 'SNAPSHOT'}


class SqlError(Exception):
    def __init__(self, number, msg, cls=16, state=1):
        super().__init__(msg)
        self.number, self.msg, self.cls, self.state = number, msg, cls, state


# ---- values: SQLite converters (declared types), TDS decoding and encoding ----
class Text(str): pass          # a value from a column declared as a string type
class BigInt(int): pass        # a value from a column declared BIGINT


def parse_dt(s):
    return dt.datetime.fromisoformat(s.strip()).replace(tzinfo=None)


def register_converters():
    def conv(f):
        def c(b):
            s = b.decode('utf-8', 'replace')
            try:
                return f(s)
            except Exception:
                return Text(s)
        return c
    bit = {'1': True, '0': False, 'true': True, 'false': False}
    for names, f in (('BIGINT', lambda s: BigInt(int(s))), ('BIT', lambda s: bit[s.strip().lower()]),
                     ('DATETIME DATETIME2 SMALLDATETIME DATE', parse_dt),
                     ('DECIMAL NUMERIC MONEY SMALLMONEY', decimal.Decimal), ('UNIQUEIDENTIFIER', uuid.UUID),
                     ('NVARCHAR VARCHAR NCHAR CHAR TEXT NTEXT', Text)):
        for n in names.split():
            sqlite3.register_converter(n, conv(f))


def open_db(path):
    db = sqlite3.connect(path, timeout=30, isolation_level=None, detect_types=sqlite3.PARSE_DECLTYPES)
    db.execute('PRAGMA journal_mode=WAL')
    db.execute('PRAGMA busy_timeout=30000')
    return db


FIXED = {0x1F: 0, 0x30: 1, 0x32: 1, 0x34: 2, 0x38: 4, 0x3A: 4, 0x3B: 4, 0x3C: 8, 0x3D: 8, 0x3E: 8, 0x7A: 4, 0x7F: 8}
BYTELEN = {0x24, 0x26, 0x68, 0x6D, 0x6E, 0x6F}      # GUID, INTN, BITN, FLTN, MONEYN, DATETIMN
SCALED = {0x29, 0x2A, 0x2B}                          # TIME, DATETIME2, DATETIMEOFFSET
CHARS = {0xA7: 'varchar', 0xAF: 'char', 0xE7: 'nvarchar', 0xEF: 'nchar'}
BINS = {0xA5: 'varbinary', 0xAD: 'binary'}
LONGS = {0x23: 'text', 0x63: 'ntext', 0x22: 'image'}   # SqlCommand sends a statement over 4000 characters as ntext
NAMES = {0x24: 'uniqueidentifier', 0x28: 'date', 0x29: 'time', 0x2A: 'datetime2', 0x2B: 'datetimeoffset',
         0x30: 'tinyint', 0x32: 'bit', 0x68: 'bit', 0x34: 'smallint', 0x38: 'int', 0x7F: 'bigint', 0x3A: 'smalldatetime',
         0x3D: 'datetime', 0x3E: 'float', 0x3B: 'real', 0x3C: 'money', 0x7A: 'smallmoney', 0x6E: 'money',
         0x6A: 'decimal', 0x6C: 'decimal', 0x1F: 'null', **CHARS, **BINS, **LONGS}


def type_name(ti):
    t, size = ti[0], ti[1]
    if t == 0x26:
        return {1: 'tinyint', 2: 'smallint', 4: 'int', 8: 'bigint'}[size]
    if t in (0x6D, 0x6F):
        return ('real', 'smalldatetime')[t == 0x6F] if size == 4 else ('float', 'datetime')[t == 0x6F]
    return NAMES.get(t, hex(t))


def read_ti(b, p):
    """TYPE_INFO -> ((type, size, precision, scale), new position)."""
    t, p, size, prec, scale = b[p], p + 1, 0, 0, 0
    if t in FIXED:
        size = FIXED[t]
    elif t in BYTELEN:
        size, p = b[p], p + 1
    elif t in SCALED:
        scale, p = b[p], p + 1
    elif t in (0x6A, 0x6C):
        size, prec, scale, p = b[p], b[p + 1], b[p + 2], p + 3
    elif t in CHARS or t in BINS:
        size, p = struct.unpack_from('<H', b, p)[0], p + 2
        p += 5 if t in CHARS else 0
    elif t in LONGS:
        size, p = struct.unpack_from('<I', b, p)[0], p + 4 + (5 if t != 0x22 else 0)
    elif t != 0x28:
        raise SqlError(50000, 'stand-in: TDS type 0x%02x is not supported' % t)
    return (t, size, prec, scale), p


def read_val(ti, b, p):
    t, size, prec, scale = ti
    if t in FIXED:
        raw, p = b[p:p + size], p + size
        if t == 0x1F:
            return None, p
    elif t in (CHARS.keys() | BINS.keys()) and size == 0xFFFF:      # PLP
        total, p, raw = struct.unpack_from('<Q', b, p)[0], p + 8, b''
        if total == 0xFFFFFFFFFFFFFFFF:
            return None, p
        while True:
            n, p = struct.unpack_from('<I', b, p)[0], p + 4
            if not n:
                break
            raw, p = raw + b[p:p + n], p + n
    elif t in CHARS or t in BINS:
        n, p = struct.unpack_from('<H', b, p)[0], p + 2
        if n == 0xFFFF:
            return None, p
        raw, p = b[p:p + n], p + n
    elif t in LONGS:
        n, p = struct.unpack_from('<I', b, p)[0], p + 4
        if n == 0xFFFFFFFF:
            return None, p
        raw, p = b[p:p + n], p + n
    else:
        n, p = b[p], p + 1
        if not n:
            return None, p
        raw, p = b[p:p + n], p + n
    return decode(t, raw, scale), p


def decode(t, raw, scale):
    n = len(raw)
    if t in (0x30, 0x34, 0x38, 0x7F, 0x26):
        return int.from_bytes(raw, 'little', signed=n > 1)
    if t in (0x32, 0x68):
        return bool(raw[0])
    if t in (0x3E, 0x3B, 0x6D):
        return struct.unpack('<d' if n == 8 else '<f', raw)[0]
    if t in (0x3D, 0x3A, 0x6F):
        if n == 4:
            days, mins = struct.unpack('<HH', raw)
            return dt.datetime(1900, 1, 1) + dt.timedelta(days=days, minutes=mins)
        days, ticks = struct.unpack('<iI', raw)
        return dt.datetime(1900, 1, 1) + dt.timedelta(days=days, milliseconds=round(ticks * 10 / 3))
    if t in (0x3C, 0x7A, 0x6E):
        v = struct.unpack('<i', raw)[0] if n == 4 else (struct.unpack('<i', raw[:4])[0] << 32) | struct.unpack('<I', raw[4:])[0]
        return decimal.Decimal(v).scaleb(-4)
    if t in (0x6A, 0x6C):
        return decimal.Decimal(int.from_bytes(raw[1:], 'little') * (1 if raw[0] else -1)).scaleb(-scale)
    if t == 0x24:
        return uuid.UUID(bytes_le=raw)
    if t in (0x28, 0x29, 0x2A, 0x2B):
        k = {0x28: 0, 0x29: n, 0x2A: n - 3, 0x2B: n - 5}[t]
        us = int.from_bytes(raw[:k], 'little') * 10 ** 6 // 10 ** scale
        days = int.from_bytes(raw[k:k + 3], 'little') if t != 0x29 else 0
        v = dt.datetime(1, 1, 1) + dt.timedelta(days=days, microseconds=us)
        if t == 0x2B:
            v += dt.timedelta(minutes=struct.unpack('<h', raw[-2:])[0])
        return v.date() if t == 0x28 else v.time() if t == 0x29 else v
    if t in CHARS or t in (0x23, 0x63):
        return raw.decode('utf-16-le' if t in (0xE7, 0xEF, 0x63) else 'cp1252')
    return bytes(raw)


def jv(v):
    """A value as the journal shows it."""
    if isinstance(v, (dt.datetime, dt.date, dt.time)):
        return v.isoformat()
    if isinstance(v, decimal.Decimal):
        return int(v) if v == v.to_integral_value() else float(v)
    if isinstance(v, (uuid.UUID, bytes)):
        return str(v).upper() if isinstance(v, uuid.UUID) else v.hex()
    return v


def sv(v):
    """A value as it is bound for SQLite (datetimes as text like SQL Server's 'yyyy-mm-dd hh:mm:ss.fff')."""
    if isinstance(v, dt.datetime):
        return v.strftime('%Y-%m-%d %H:%M:%S.') + '%03d' % (v.microsecond // 1000)
    if isinstance(v, (dt.date, dt.time)):
        return v.isoformat()
    if isinstance(v, decimal.Decimal):
        return int(v) if v.as_tuple().exponent >= 0 else float(v)
    return str(v).upper() if isinstance(v, uuid.UUID) else v


def bvarchar(s):
    d = s.encode('utf-16-le')
    return bytes([len(d) // 2]) + d


def usvarchar(s):
    d = s.encode('utf-16-le')
    return struct.pack('<H', len(d) // 2) + d


DTRE = re.compile(r'\d{4}-\d\d-\d\d[ T]\d\d:\d\d(:\d\d(\.\d+)?)?$')


def guess_kind(vals):
    """(kind, arg) of a result column from its values; arg = decimal scale or nvarchar/varbinary byte size."""
    nn = [v for v in vals if v is not None]
    ts = {type(v) for v in nn}
    if not nn:
        return 'nvarchar', 8000
    if ts == {bool}:
        return 'bit', 0
    if ts <= {int, BigInt}:
        return ('bigint' if BigInt in ts or any(not -2**31 <= v < 2**31 for v in nn) else 'int'), 0
    if ts <= {float, int, BigInt}:
        return 'float', 0
    if ts == {dt.datetime} or (ts == {str} and all(DTRE.match(v) for v in nn)):
        return 'datetime', 0
    if ts <= {decimal.Decimal, int, BigInt}:
        return 'decimal', min(38, max(max(0, -decimal.Decimal(v).as_tuple().exponent) for v in nn))
    if ts == {uuid.UUID}:
        return 'guid', 0
    if ts == {bytes}:
        return 'varbinary', 0xFFFF if any(len(v) > 8000 for v in nn) else 8000
    return 'nvarchar', 0xFFFF if any(len(str(v)) > 4000 for v in nn) else 8000


def decl_kind(decl):
    """(kind, arg) of a table column from its declared type (for SqlBulkCopy's FMTONLY query)."""
    d = decl.upper()
    size = re.search(r'\(\s*(\d+)\s*(?:,\s*(\d+)\s*)?\)', d)
    if 'UNIQUEIDENTIFIER' in d:
        return 'guid', 0
    for words, kind in (('BIGINT', 'bigint'), ('INT', 'int'), ('BIT', 'bit'), ('DATE TIME', 'datetime'),
                        ('FLOA REAL DOUB', 'float')):
        if any(w in d for w in words.split()):
            return kind, 0
    if any(w in d for w in ('DEC', 'NUMERIC', 'MONEY')):
        return 'decimal', int(size.group(2) or 0) if size else (4 if 'MONEY' in d else 0)
    if any(w in d for w in ('BINARY', 'BLOB', 'IMAGE')):
        return 'varbinary', int(size.group(1)) if size else 0xFFFF
    n = int(size.group(1)) * (1 if d.startswith('N') else 2) if size else 0
    return 'nvarchar', 0xFFFF if not size or 'MAX' in d or n > 4000 else 2 * n


def type_info(kind, nullable, arg):
    fixed = {'int': (b'\x26\x04', b'\x38'), 'bigint': (b'\x26\x08', b'\x7f'), 'bit': (b'\x68\x01', b'\x32'),
             'datetime': (b'\x6f\x08', b'\x3d'), 'float': (b'\x6d\x08', b'\x3e')}
    if kind in fixed:
        return fixed[kind][0 if nullable else 1]
    if kind == 'decimal':
        return bytes([0x6C, 17, 38, arg])
    if kind == 'guid':
        return b'\x24\x10'
    return (b'\xa5' if kind == 'varbinary' else b'\xe7') + struct.pack('<H', arg) + (COLL if kind == 'nvarchar' else b'')


def encode(kind, nullable, arg, v):
    if kind in ('nvarchar', 'varbinary'):
        if v is None:
            return b'\xff' * (8 if arg == 0xFFFF else 2)
        d = v if kind == 'varbinary' else (v if isinstance(v, str) else str(jv(v))).encode('utf-16-le')
        if arg == 0xFFFF:
            return struct.pack('<Q', len(d)) + (struct.pack('<I', len(d)) + d if d else b'') + b'\0\0\0\0'
        return struct.pack('<H', len(d)) + d
    if v is None:
        return b'\x00'
    if kind == 'decimal':
        n = int(decimal.Decimal(v).scaleb(arg).to_integral_value())
        return bytes([17, n >= 0]) + abs(n).to_bytes(16, 'little')
    if kind == 'guid':
        return b'\x10' + v.bytes_le
    if kind == 'datetime':
        d = (parse_dt(v) if isinstance(v, str) else v) - dt.datetime(1900, 1, 1)
        days, ticks = d.days, round((d.seconds * 10**6 + d.microseconds) * 3 / 10**4)
        if ticks >= 300 * 86400:
            days, ticks = days + 1, 0
        data = struct.pack('<iI', days, ticks)
    else:
        data = struct.pack({'int': '<i', 'bigint': '<q', 'float': '<d', 'bit': '<?'}[kind], v)
    return (bytes([len(data)]) if nullable else b'') + data


def result_set(cols):
    """COLMETADATA; cols = [(name, kind, nullable, arg, flags)]: NOT NULL -> fixed type, nullable -> N-type."""
    out = b'\x81' + struct.pack('<H', len(cols))
    for name, kind, nullable, arg, flags in cols:
        out += struct.pack('<IH', 0, flags | nullable) + type_info(kind, nullable, arg) + bvarchar(name[:128])
    return out


def rows_tokens(cols, rows):
    return b''.join(b'\xd1' + b''.join(encode(k, n, a, v) for (_, k, n, a, _), v in zip(cols, r)) for r in rows)


def guessed_result(names, rows):
    kinds = [guess_kind([r[i] for r in rows]) for i in range(len(names))]
    cols = [(n, kind, True, arg, 0) for n, (kind, arg) in zip(names, kinds)]      # always nullable N-types
    return result_set(cols) + rows_tokens(cols, rows)


def error_token(e):
    body = struct.pack('<iBB', e.number, e.state, e.cls) + usvarchar(e.msg) + bvarchar('sqlserver-stand-in') + bvarchar('') + struct.pack('<i', 1)
    return b'\xaa' + struct.pack('<H', len(body)) + body


def envchange(typ, new, old):
    body = bytes([typ, len(new)]) + new + bytes([len(old)]) + old
    return b'\xe3' + struct.pack('<H', len(body)) + body


def done(status=0, cmd=0, rows=0, tok=0xFD):
    return struct.pack('<BHHQ', tok, status, cmd, rows)


# ---- T-SQL text: masking literals and comments, the @name check, the rewrites ----
LIT = re.compile(r"((?<!\w)[Nn]?'(?:[^']|'')*')|(--[^\n]*|/\*.*?\*/)", re.S)


def mask(sql):
    """Comments out, string literals replaced by \\0n\\0 markers, so rewrites and checks see only code."""
    lits = []
    def rep(m):
        if m.group(2):
            return ' '
        lits.append(m.group(1))
        return '\0%d\0' % (len(lits) - 1)
    return LIT.sub(rep, sql), lits


def unmask(s, lits, keep_n=False):
    return re.sub(r'\0(\d+)\0', lambda m: lits[int(m.group(1))] if keep_n else lits[int(m.group(1))].lstrip('Nn'), s)


def top(s, rx, start=0):
    """The matches of rx in s from start on that lie at the parenthesis depth of start."""
    level, d = [], 0
    for c in s:
        d += (c == '(') - (c == ')')
        level.append(d)
    base = level[start - 1] if start else 0
    return [m for m in re.compile(rx, re.I | re.M).finditer(s, start) if level[m.start()] == base]


def split(masked):
    """Statements end at ';' or GO, and an UPDATE also ends where a line starts an INSERT/UPDATE/DELETE."""
    out = []
    for s in re.split(r';|^\s*GO\s*$', masked, flags=re.M | re.I):
        first = re.match(r'\s*', s).end()
        cuts = [m.start() for m in top(s, r'^[ \t]*(?:INSERT|UPDATE|DELETE)\b') if m.start() > first] \
            if re.match(r'\s*UPDATE\b', s, re.I) else []
        out += [s[a:b] for a, b in zip([0] + cuts, cuts + [len(s)])]
    return [s for s in out if s.strip()]


PARAM = re.compile(r'(?<![@\w])@(\w+)')


def declared(masked):
    """Names declared in the batch itself: DECLARE @a INT, @b NVARCHAR(10) / DECLARE @t TABLE (...)."""
    out = set()
    for m in re.finditer(r'\bDECLARE\s+', masked, re.I):
        p, depth, want = m.end(), 0, True
        while p < len(masked):
            c = masked[p]
            if want and c == '@':
                n = re.match(r'@(\w+)', masked[p:])
                out.add(n.group(1).lower())
                p, want = p + n.end(), False
                continue
            if c == '(':
                depth += 1
            elif c == ')':
                depth -= 1
            elif depth == 0 and c == ',':
                want = True
            elif depth == 0 and (c == ';' or (c == '\n' and not want)):
                break
            elif not c.isspace():
                want = False
            p += 1
    return out


def undeclared(masked, sent):
    decl = declared(masked)
    for m in PARAM.finditer(masked):
        if m.group(1).lower() not in sent and m.group(1).lower() not in decl:
            return '@' + m.group(1)


HINT = r'(?:NOLOCK|READUNCOMMITTED|READCOMMITTED|UPDLOCK|ROWLOCK|HOLDLOCK|READPAST|TABLOCKX?|XLOCK|PAGLOCK|NOWAIT|SERIALIZABLE|REPEATABLEREAD)'
RULES = [(re.compile(a, re.I), b) for a, b in (
    (r'(?:\bWITH\s*)?\(\s*%s(?:\s*,\s*%s)*\s*\)' % (HINT, HINT), ' '),              # table hints
    (r'(?:\[dbo\]|\bdbo)\s*\.', ''),                                                  # dbo. / [dbo].
    (r'\[([^\]]*)\]', r'"\1"'),                                                       # [name] -> "name"
    (r'\bGETDATE\s*\(\s*\)', "strftime('%Y-%m-%d %H:%M:%f','now','localtime')"),
    (r'\bGETUTCDATE\s*\(\s*\)', "strftime('%Y-%m-%d %H:%M:%f','now')"),
    (r'\bISNULL\s*\(', 'IFNULL('),
    (r'\bLEN\s*\(', 'LENGTH('),
    (r'\bCONVERT\s*\(\s*(\w+(?:\s*\(\s*\d+\s*\))?)\s*,\s*(@?[\w.]+)\s*\)', r'CAST(\2 AS \1)'),  # CONVERT(type, x)
    (r'\bRIGHT\s*\(([^()]*),\s*(\d+)\s*\)', r'SUBSTR(\1, -\2)'),
    (r'(\0\d+\0)\s*\+', r'\1 ||'),                                                 # 'text' + x -> 'text' || x
    (r'\+(\s*\0\d+\0)', r'||\1'),
    (r'\b(?:SCOPE_IDENTITY\s*\(\s*\)|@@IDENTITY\b)', 'last_insert_rowid()'),
    (r'\bN?VARCHAR\s*\(\s*MAX\s*\)', 'TEXT'),
    (r'\bVARBINARY\s*\(\s*MAX\s*\)', 'BLOB'),
    (r'\b(?:BIG)?INT(?:EGER)?\s+(?:NOT\s+NULL\s+)?IDENTITY\s*(?:\(\s*\d+\s*,\s*\d+\s*\))?(?:\s+NOT\s+NULL)?'
     r'(?:\s+PRIMARY\s+KEY(?:\s+(?:NON)?CLUSTERED)?)?', 'INTEGER PRIMARY KEY AUTOINCREMENT'),
    (r'\bSELECT\s+Item\s+FROM\s+Split\s*\(\s*([^,()]+?)\s*,\s*(\0\d+\0)\s*\)',        # the Split(@list, ',') function
     r'''SELECT value AS Item FROM json_each('["' || replace(\1, \2, '","') || '"]')'''),
)]
FOR_XML = re.compile(r'\s*\bFOR\s+XML\s+PATH\s*\(\s*\0\d+\0\s*\)', re.I)
UPDATE_FROM = re.compile(r'\s*UPDATE\s+("[^"]+"|\w+)\s+SET\s', re.I)
TOP = re.compile(r'\bTOP\s*(?:\(\s*([^()]*?)\s*\)|(\d+))', re.I)
BITCAST = re.compile(r'\bCAST\s*\([^()]*\bAS\s+BIT\s*\)\s*(?:END\s+)?(?:AS\s+)?(\w+)', re.I)      # a bit column's alias
OUTPUT = re.compile(r'\bOUTPUT\s+((?:INSERTED|DELETED)\.(?:\w+|\*|"[^"]*")(?:\s*,\s*(?:INSERTED|DELETED)\.(?:\w+|\*|"[^"]*"))*)', re.I)


def for_xml(s):
    """(SELECT a || ', ' FROM .. FOR XML PATH('')) -> (SELECT group_concat(a || ', ', '') FROM ..)."""
    m = FOR_XML.search(s)
    while m:
        i, d = m.start() - 1, 0
        while i >= 0 and (s[i] != '(' or d):
            d += (s[i] == ')') - (s[i] == '(')
            i -= 1
        sub = s[i + 1:m.start()]
        sel = re.match(r'\s*SELECT\s+', sub, re.I)
        frm = top(sub, r'\bFROM\b', sel.end())[0].start()
        s = s[:i + 1] + sub[:sel.end()] + 'group_concat(' + sub[sel.end():frm].rstrip() + ", '') " + sub[frm:] + s[m.end():]
        m = FOR_XML.search(s)
    return s


def update_from(s):
    """UPDATE a SET a.x = .. FROM T a JOIN .. WHERE w
    -> UPDATE T AS __u SET x = .. FROM (SELECT rowid AS __r, * FROM T) a JOIN .. WHERE __u.rowid = a.__r AND (w)."""
    m = UPDATE_FROM.match(s)
    f = m and top(s, r'\bFROM\b', m.end())
    if not f:
        return s
    a, sets, frm = m.group(1), s[m.end():f[0].start()], s[f[0].end():]
    t = re.search(r'(?:^|\bJOIN\b)\s*(("[^"]+"|\w+)\s+(?:AS\s+)?)%s(?!\w)' % re.escape(a), frm, re.I) or \
        re.search(r'(?:^|\bJOIN\b)\s*(()%s)(?!\w)' % re.escape(a), frm, re.I)
    if not t:
        return s                  # the target is not in FROM: SQLite takes it as it is
    table = t.group(2) or a
    frm = frm[:t.start(1)] + '(SELECT rowid AS __r, * FROM %s) ' % table + frm[t.end(1):]
    cuts = [0] + [c.end() for c in top(sets, ',')]
    sets = ''.join(re.sub(r'^(\s*)%s\s*\.\s*' % re.escape(a), r'\1', sets[i:j], flags=re.I) for i, j in zip(cuts, cuts[1:] + [len(sets)]))
    w = top(frm, r'\bWHERE\b')
    on = ' __u.rowid = %s.__r' % a
    frm = frm[:w[0].end()] + on + ' AND (' + frm[w[0].end():] + ')' if w else frm + ' WHERE' + on
    return 'UPDATE %s AS __u SET %s FROM%s' % (table, sets, frm)


def rewrite(s):
    for rx, to in RULES:
        s = rx.sub(to, s)
    s = update_from(for_xml(s))
    if 'AUTOINCREMENT' in s:      # an IDENTITY column is the key; drop a separate table-level primary key
        s = re.sub(r',\s*(?:CONSTRAINT\s+\S+\s+)?PRIMARY\s+KEY\s*(?:(?:NON)?CLUSTERED\s*)?\([^)]*\)', '', s, flags=re.I)
    while True:                   # TOP n -> LIMIT n at the end of the (sub)query
        m = TOP.search(s)
        if not m:
            break
        depth, end = 0, len(s)
        for i in range(m.end(), len(s)):
            depth += {'(': 1, ')': -1}.get(s[i], 0)
            if depth < 0:
                end = i
                break
        s = s[:m.start()] + s[m.end():end].rstrip() + ' LIMIT ' + (m.group(1) or m.group(2)) + ' ' + s[end:]
    m = OUTPUT.search(s)          # OUTPUT INSERTED.x -> RETURNING x
    if m:
        s = s[:m.start()] + s[m.end():].rstrip() + ' RETURNING ' + re.sub(r'(?i)\b(?:INSERTED|DELETED)\.', '', m.group(1))
    return aliased(s)


ALIASED = re.compile(r'\s*DELETE\s+(?:FROM\s+)?(\w+)\s+(FROM)\b', re.I)


def aliased(s):
    """DELETE [FROM] a FROM T a JOIN ...: deletes the rows of T that the joined query finds."""
    m = ALIASED.match(s)
    if not m:
        return s
    alias, query = m.group(1), s[m.start(2):]
    t = re.search(r'\b(?:FROM|JOIN)\s+(\w+)(?:\s+AS)?\s+%s\b' % alias, query, re.I)
    if not t and not re.search(r'\b(?:FROM|JOIN)\s+%s\b' % alias, query, re.I):
        return s                  # the target is not among the joined tables: leave the statement as it is
    return 'DELETE FROM %s WHERE rowid IN (SELECT %s.rowid %s)' % (t.group(1) if t else alias, alias, query)


PROC = re.compile(r'\s*EXEC(?:UTE)?\s+(?:@\w+\s*=\s*)?((?:"[^"]+"|\[[^\]]+\]|[\w#$]+)(?:\s*\.\s*(?:"[^"]+"|\[[^\]]+\]|[\w#$]+))*)', re.I)
SETOPT = re.compile(r'\s*SET\s+(?:NOCOUNT|ANSI_\w+|QUOTED_IDENTIFIER|ARITHABORT|XACT_ABORT|DATEFORMAT|LANGUAGE|LOCK_TIMEOUT|'
                    r'DEADLOCK_PRIORITY|CONCAT_NULL_YIELDS_NULL|TEXTSIZE|TRANSACTION\s+ISOLATION\s+LEVEL)\b', re.I)
INSERT_BULK = re.compile(r'\s*insert\s+bulk\s+(.+?)\s*\(', re.I | re.S)
FMTONLY = re.compile(r'SET\s+FMTONLY\s+ON\s+select\s+\*\s+from\s+(.+?)\s+SET\s+FMTONLY\s+OFF', re.I | re.S)
CMD = {'SELECT': 0xC1, 'WITH': 0xC1, 'INSERT': 0xC3, 'DELETE': 0xC4, 'UPDATE': 0xC5}
ERRORS = [(r'no such table: (?:\w+\.)?(.+)', 208, "Invalid object name '%s'."), (r'no such column: (.+)', 207, "Invalid column name '%s'."),
          (r'UNIQUE constraint', 2627, None), (r'NOT NULL constraint', 515, None), (r'FOREIGN KEY', 547, None),
          (r'constraint|already exists|datatype mismatch|too big', 50000, None), (r'database is locked', 1205, None)]


def bare(name):
    return re.sub(r'[\[\]"]', '', name).split('.')[-1].strip()


def classify(e):
    """SqlError for what SQL Server would also refuse; None when SQLite just can't run the T-SQL."""
    for rx, num, fmt in ERRORS:
        m = re.search(rx, str(e), re.I)
        if m:
            return SqlError(num, fmt % m.group(1) if fmt else 'stand-in (SQLite): %s' % e)


# ---- one TDS connection ----
class Session:
    def __init__(self, server, sock, num):
        self.srv, self.sock, self.num = server, sock, num
        self.tran = None            # descriptor (bytes) of the open transaction
        self.bulk = None            # (insert bulk text, table) waiting for its BULK_LOAD packet

    def recv(self, n):
        buf = b''
        while len(buf) < n:
            d = self.sock.recv(n - len(buf))
            if not d:
                raise ConnectionError
            buf += d
        return buf

    def read(self):
        data, first = b'', None
        while True:
            typ, status, length = struct.unpack('>BBH', self.recv(8)[:4])
            data += self.recv(length - 8)
            first = status if first is None else first
            if status & 1:
                return typ, first, data

    def send(self, payload, size=4096):
        chunks = [payload[i:i + size - 8] for i in range(0, len(payload), size - 8)] or [b'']
        for i, c in enumerate(chunks):
            self.sock.sendall(struct.pack('>BBHHBB', 4, i == len(chunks) - 1, len(c) + 8, 0, (i + 1) % 256, 0) + c)

    def journal(self, kind, sql, params=(), tran=None, outcome='ran', rows=0, **extra):
        self.srv.journal(dict(conn=self.num, kind=kind, sql=sql, params=list(params), tran=tran,
                              outcome=outcome, rows=rows, **extra))

    def run(self):
        self.db = open_db(self.srv.dbfile)
        handlers = {0x12: self.prelogin, 0x10: self.login, 1: self.batch, 3: self.rpc, 0x0E: self.tm, 7: self.bulkload,
                    6: lambda d: (self.journal('attention', None), self.send(done(0x20)))}
        try:
            while True:
                typ, status, data = self.read()
                if status & 0x08 and self.tran:          # connection reset (pooled reopen) ends an open transaction
                    self.end_tran(False, '(connection reset)')
                try:
                    handlers.get(typ, lambda d: self.send(done()))(data)
                except (ConnectionError, OSError):
                    raise
                except Exception as e:          # a request the stand-in could not read: journal it, answer an error
                    if not isinstance(e, SqlError):
                        traceback.print_exc()
                        e = SqlError(50000, 'stand-in internal error: %r' % e)
                    self.journal({1: 'batch', 3: 'rpc', 7: 'bulk'}.get(typ, 'batch'), None, outcome='error', error=e.msg)
                    self.send(error_token(e) + done(2))
        except (ConnectionError, OSError):
            pass
        finally:
            self.db.close()
            self.sock.close()

    def prelogin(self, data):
        opts = [(0, bytes([13, 0, 0x0F, 0xA0, 0, 0])), (1, b'\x02'), (2, b'\x00'), (3, b'\0\0\0\0'), (4, b'\x00')]
        head, body, off = b'', b'', 5 * len(opts) + 1
        for tok, val in opts:
            head += struct.pack('>BHH', tok, off + len(body), len(val))
            body += val
        self.send(head + b'\xff' + body)

    def login(self, data):
        prog = 'Microsoft SQL Server'
        ack = b'\x01' + bytes([0x74, 0, 0, 4]) + bvarchar(prog) + bytes([13, 0, 0x0F, 0xA0])
        self.send(b'\xad' + struct.pack('<H', len(ack)) + ack + envchange(7, COLL, b'') + done())

    @staticmethod
    def headers(data):
        total, p, tran = struct.unpack_from('<I', data)[0], 4, None
        while p < total:
            hl, ht = struct.unpack_from('<IH', data, p)
            if ht == 2 and any(data[p + 6:p + 14]):
                tran = data[p + 6:p + 14].hex()
            p += hl
        return tran, data[total:]

    def batch(self, data):
        tran, body = self.headers(data)
        self.execute('batch', body.decode('utf-16-le'), [], tran, False)

    def rpc(self, data):
        tran, b = self.headers(data)
        n = struct.unpack_from('<H', b)[0]
        name, p = (None, 4) if n == 0xFFFF else (b[2:2 + 2 * n].decode('utf-16-le'), 2 + 2 * n)
        p += 2
        params = []
        while p < len(b) and b[p] not in (0x80, 0xFE, 0xFF):
            pname, p = b[p + 1:p + 1 + 2 * b[p]].decode('utf-16-le'), p + 1 + 2 * b[p] + 1
            ti, p = read_ti(b, p)
            v, p = read_val(ti, b, p)
            params.append((pname, type_name(ti), v))
        if name is None or name.lower().endswith('sp_executesql'):
            if name is None and struct.unpack_from('<H', b, 2)[0] != 10:
                raise SqlError(50000, 'stand-in: only sp_executesql (ProcID 10) is supported')
            return self.execute('rpc', params[0][2] or '', params[2:], tran, True)
        jp = [dict(name=n, type=t, value=jv(v)) for n, t, v in params]
        if not re.fullmatch(r'\s*(?:[\w#$]+|\[[^\]]+\])(?:\s*\.\s*(?:[\w#$]+|\[[^\]]+\]))*\s*', name):
            e = SqlError(2812, "Could not find stored procedure '%s'." % name, 16, 62)
            self.journal('proc', name, jp, tran, 'error', 0, error=e.msg)
            return self.send(error_token(e) + done(2, tok=0xFE))
        self.journal('proc', name, jp, tran, 'recorded', 0, proc=bare(name))
        self.send(b'\x79' + struct.pack('<i', 0) + done(0, 0, 0, 0xFE))

    def execute(self, kind, text, params, tran, rpc):
        """A batch or sp_executesql text: the @name check, then each statement; journal, then answer."""
        rec = dict(params=[dict(name=n, type=t, value=jv(v)) for n, t, v in params], tran=tran)
        sent = {n.lstrip('@').lower(): sv(v) for n, t, v in params}
        parts, infos = [], []          # parts: token bytes or ('done', status, cmd, rows)
        masked, lits = mask(text)
        bad = undeclared(masked, sent)
        if bad:
            e = SqlError(137, 'Must declare the scalar variable "%s".' % bad, 15, 2)
            infos.append(dict(outcome='error', rows=0, error=e.msg))
            parts += [error_token(e), ('done', 2, 0, 0)]
        elif FMTONLY.search(masked):
            infos.append(self.bulk_probe(bare(unmask(FMTONLY.search(masked).group(1), lits)), parts))
        else:
            for st in split(masked):
                infos.append(self.statement(st, lits, sent, parts))
                if infos[-1]['outcome'] == 'error':
                    break
        if len(infos) == 1:
            rec.update({k: v for k, v in infos[0].items() if k != 'sql'})
        else:
            rec.update(outcome=min((i['outcome'] for i in infos), default='ran',
                                   key=['error', 'unsupported', 'recorded', 'ran'].index),
                       rows=sum(i.get('rows') or 0 for i in infos), statements=infos)
            for k in ('reason', 'error'):
                rec.update({k: i[k] for i in infos[::-1] if k in i})
        self.journal(kind, text, **rec)
        dones = [i for i, x in enumerate(parts) if isinstance(x, tuple)] or [len(parts)]
        if not rpc and dones == [len(parts)]:
            parts.append(('done', 0, 0, 0))
        err = any(isinstance(x, tuple) and x[1] & 2 for x in parts)
        out = b''.join(x if isinstance(x, bytes) else
                       done(x[1] | (1 if rpc or i != dones[-1] else 0), x[2], x[3], 0xFF if rpc else 0xFD)
                       for i, x in enumerate(parts))
        if rpc:
            out += b'\x79' + struct.pack('<i', 0) + done(2 if err else 0, 0, 0, 0xFE)
        self.send(out)

    def statement(self, st, lits, sent, parts):
        info = dict(sql=unmask(st, lits, True).strip())
        m = PROC.match(st)
        if m:
            parts.append(('done', 0, 0, 0))
            return dict(info, outcome='recorded', rows=0, proc=bare(m.group(1)))
        if SETOPT.match(st):
            parts.append(('done', 0, 0, 0))
            return dict(info, outcome='ran', rows=0, note='session option, not applied')
        m = INSERT_BULK.match(st)
        if m:
            self.bulk = (info['sql'], bare(unmask(m.group(1), lits)))
            parts.append(('done', 0, 0, 0))
            return dict(info, outcome='ran', rows=0)
        code = rewrite(st)
        sql = unmask(code, lits)
        verb = re.match(r'\s*(\w+)', code)
        cmd = CMD.get(verb.group(1).upper(), 0) if verb else 0
        try:
            cur = self.db.execute(sql, {n: sent.get(n.lower()) for n in PARAM.findall(code)})
            if cur.description:
                rows = cur.fetchall()
                bits = [c[0].lower() in {a.lower() for a in BITCAST.findall(code)} for c in cur.description]
                rows = [tuple(bool(v) if b and v in (0, 1) else v for b, v in zip(bits, r)) for r in rows]
                parts += [guessed_result([c[0] for c in cur.description], rows), ('done', 0x10, cmd or 0xC1, len(rows))]
                return dict(info, outcome='ran', rows=len(rows))
            n = max(cur.rowcount, 0)
            parts.append(('done', 0x10 if cmd else 0, cmd, n))
            return dict(info, outcome='ran', rows=n)
        except (sqlite3.Error, sqlite3.Warning, ValueError, OverflowError) as ex:
            e = classify(ex)
            if e:
                parts += [error_token(e), ('done', 2, 0, 0)]
                return dict(info, outcome='error', rows=0, error=e.msg)
            parts.append(('done', 0x10, 0, 0))
            return dict(info, outcome='unsupported', rows=0, reason=str(ex), sqlite=sql.strip())

    def bulk_probe(self, table, parts):
        """SqlBulkCopy's 'select @@trancount; SET FMTONLY ON select * from T ...; exec sp_tablecollations_100'."""
        info = self.db.execute('PRAGMA table_info("%s")' % table.replace('"', '')).fetchall()
        if not info:
            e = SqlError(208, "Invalid object name '%s'." % table)
            parts += [error_token(e), ('done', 2, 0, 0)]
            return dict(outcome='error', rows=0, error=e.msg)
        one = [('', 'int', True, 0, 0)]
        cols = []
        for _, name, decl, notnull, _, pk in info:
            ident = bool(pk) and decl.upper() == 'INTEGER'          # rowid alias: the IDENTITY column
            kind, arg = decl_kind(decl)
            cols.append((name, kind, not (notnull or ident), arg, 0x10 if ident else 0))
        coll = [('colid', 'int', True, 0, 0), ('name', 'nvarchar', True, 256, 0),
                ('tds_collation', 'nvarchar', True, 10, 0), ('collation_name', 'nvarchar', True, 256, 0)]
        parts += [result_set(one) + rows_tokens(one, [(1 if self.tran else 0,)]), ('done', 0x10, 0xC1, 1),
                  result_set(cols), ('done', 0x10, 0xC1, 0),
                  result_set(coll) + rows_tokens(coll, [(i + 1, r[1], None, None) for i, r in enumerate(info)]),
                  ('done', 0x10, 0xC1, len(info))]
        return dict(outcome='ran', rows=0, note='SqlBulkCopy metadata query for %s' % table)

    def bulkload(self, data):
        n, p, cols = struct.unpack_from('<H', data, 1)[0], 3, []
        for _ in range(n):
            ti, p = read_ti(data, p + 6)
            cols.append((data[p + 1:p + 1 + 2 * data[p]].decode('utf-16-le'), ti))
            p += 1 + 2 * data[p]
        rows = []
        while p < len(data) and data[p] == 0xD1:
            row, p = [], p + 1
            for _, ti in cols:
                v, p = read_val(ti, data, p)
                row.append(v)
            rows.append(row)
        text, table = self.bulk or ('', '')
        names = [c[0] for c in cols]
        extra = dict(table=table, columns=names, data=[[jv(v) for v in r] for r in rows])
        own = not self.db.in_transaction
        try:
            if own:
                self.db.execute('BEGIN IMMEDIATE')
            self.db.executemany('INSERT INTO "%s" (%s) VALUES (%s)' % (table, ','.join('"%s"' % c for c in names),
                                ','.join('?' * len(names))), [[sv(v) for v in r] for r in rows])
            if own:
                self.db.execute('COMMIT')
        except sqlite3.Error as ex:
            if own and self.db.in_transaction:
                self.db.execute('ROLLBACK')
            e = classify(ex) or SqlError(50000, 'stand-in (SQLite): %s' % ex)
            self.journal('bulk', text, [], self.tran and self.tran.hex(), 'error', 0, error=e.msg, **extra)
            return self.send(error_token(e) + done(2))
        self.journal('bulk', text, [], self.tran and self.tran.hex(), 'ran', len(rows), **extra)
        self.send(done(0x10, 0, len(rows)))

    def end_tran(self, commit, sql):
        old, self.tran = self.tran, None
        if self.db.in_transaction:
            self.db.execute('COMMIT' if commit else 'ROLLBACK')
        self.journal('commit' if commit else 'rollback', sql, [], old and old.hex())
        return old or b''

    def tm(self, data):
        _, b = self.headers(data)
        req = struct.unpack_from('<H', b)[0]
        try:
            if req == 5:
                if not self.db.in_transaction:
                    self.db.execute('BEGIN IMMEDIATE')
                self.tran = struct.pack('<Q', next(TRAN_IDS))
                self.journal('begin', 'BEGIN TRANSACTION', [], self.tran.hex(), isolation=ISO.get(b[2]))
                self.send(envchange(8, self.tran, b'') + done())
            elif req in (7, 8):
                old = self.end_tran(req == 7, 'COMMIT TRANSACTION' if req == 7 else 'ROLLBACK TRANSACTION')
                self.send(envchange(9 if req == 7 else 10, b'', old) + done())
            else:
                self.send(done())
        except sqlite3.Error as ex:
            e = classify(ex) or SqlError(50000, 'stand-in (SQLite): %s' % ex)
            self.journal({5: 'begin', 7: 'commit'}.get(req, 'rollback'), 'transaction request %d' % req, [],
                         self.tran and self.tran.hex(), 'error', 0, error=e.msg)
            self.send(error_token(e) + done(2))


class Server:
    def __init__(self, dbfile, jfile):
        self.dbfile, self.lock = dbfile, threading.Lock()
        try:
            with open(jfile, encoding='utf-8') as f:
                self.seq = sum(1 for _ in f)
        except FileNotFoundError:
            self.seq = 0
        self.jf = open(jfile, 'a', encoding='utf-8')

    def journal(self, rec):
        with self.lock:
            self.seq += 1
            self.jf.write(json.dumps(dict(seq=self.seq, **rec), ensure_ascii=False, default=str) + '\n')
            self.jf.flush()


def load_schema(dbfile, path):
    db = open_db(dbfile)
    with open(path, encoding='utf-8-sig') as f:
        masked, lits = mask(f.read())
    for st in split(masked):
        sql = re.sub(r'^\s*CREATE\s+(TABLE|(?:UNIQUE\s+)?INDEX)\s+(?!IF\s+NOT\s+EXISTS)', r'CREATE \1 IF NOT EXISTS ',
                     rewrite(st), flags=re.I)
        if re.match(r'\s*CREATE\s+TABLE', sql, re.I):       # text compares ignoring case, as SQL Server's default collation
            sql = re.sub(r'(\bN?(?:VAR)?CHAR\s*\(\s*\d+\s*\)|\bN?TEXT\b)', r'\1 COLLATE NOCASE', sql, flags=re.I)
        try:
            db.execute(unmask(sql, lits))
        except sqlite3.Error as e:
            print('schema: %s: %s' % (e, ' '.join(st.split())[:100]), file=sys.stderr)
    db.close()


def main():
    port, dbfile, jfile, schema = sys.argv[1:5]
    register_converters()
    load_schema(dbfile, schema)
    srv = Server(dbfile, jfile)
    ls = socket.socket()
    ls.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    ls.bind(('127.0.0.1', int(port)))
    ls.listen(64)
    print('ready', flush=True)
    for num in itertools.count(1):
        sock, _ = ls.accept()
        threading.Thread(target=Session(srv, sock, num).run, daemon=True).start()


if __name__ == '__main__':
    main()
