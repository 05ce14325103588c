#!/usr/bin/env python3
"""Stand-in for SQL Server, for Z.Core's tests and example: speaks enough TDS 7.4 for
System.Data.SqlClient on 127.0.0.1:1433 and hands every SQL text to SQLite, which does the work.
Usage: python3 stubs/sqlserver.py [FOLDER]   (a database is FOLDER/<Initial Catalog>.db)"""
import os, socketserver, sqlite3, struct, sys, tempfile

FOLDER = sys.argv[1] if len(sys.argv) > 1 else tempfile.mkdtemp()
COLLATION = bytes.fromhex('0904D00034')
PRELOGIN = bytes.fromhex('00000B0006 0100110001 FF 100000000000 02')
TYPES = {'i': b'\x26\x04', 'q': b'\x26\x08', 'd': b'\x6d\x08', 's': b'\xe7\x40\x1f' + COLLATION}
NUMBERS = {(0x26, 4): 'i', (0x26, 8): 'q', (0x68, 1): '?', (0x6d, 8): 'd'}


def text(s, size='B'):
    return struct.pack('<' + size, len(s)) + s.encode('utf-16-le')


def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body


def done(status=0, command=0, count=0):
    return b'\xfd' + struct.pack('<HHQ', status, command, count)


def error(message):
    return token(0xaa, struct.pack('<iBB', 50000, 1, 16) + text(message, 'H') + text('') + text('') + struct.pack('<i', 1))


def column_kind(values):
    values = [v for v in values if v is not None]
    if values and all(type(v) is int for v in values):
        return 'i' if all(-2 ** 31 <= v < 2 ** 31 for v in values) else 'q'
    return 'd' if values and all(type(v) in (int, float) for v in values) else 's'


def result(description, rows):
    kinds = [column_kind([row[i] for row in rows]) for i in range(len(description))]
    out = b'\x81' + struct.pack('<H', len(kinds))
    out += b''.join(struct.pack('<IH', 0, 1) + TYPES[k] + text(d[0]) for k, d in zip(kinds, description))
    for row in rows:
        out += b'\xd1'
        for k, v in zip(kinds, row):
            if v is None:
                out += b'\xff\xff' if k == 's' else b'\x00'
            elif k == 's':
                encoded = str(v).encode('utf-16-le')
                out += struct.pack('<H', len(encoded)) + encoded
            else:
                out += bytes([struct.calcsize(k)]) + struct.pack('<' + k, v)
    return out


def statements(sql):
    """Cuts a batch at each ';' that ends a complete statement."""
    part = ''
    for piece in sql.split(';'):
        part += piece + ';'
        if sqlite3.complete_statement(part):
            if part.strip('; \t\r\n'):
                yield part
            part = ''


class Client(socketserver.BaseRequestHandler):
    def receive(self, size):
        data = b''
        while len(data) < size:
            chunk = self.request.recv(size - len(data))
            if not chunk:
                raise EOFError
            data += chunk
        return data

    def message(self):
        data = b''
        while True:
            kind, status, length = struct.unpack('>BBH', self.receive(8)[:4])
            data += self.receive(length - 8)
            if status & 1:
                return kind, data

    def send(self, data):
        chunks = [data[i:i + 4088] for i in range(0, len(data), 4088)]
        for n, chunk in enumerate(chunks):
            self.request.sendall(struct.pack('>BBHHBB', 4, n == len(chunks) - 1, len(chunk) + 8, 0, (n + 1) % 256, 0) + chunk)

    def handle(self):
        try:
            while True:
                kind, data = self.message()
                if kind == 18:
                    self.send(PRELOGIN)
                elif kind == 16:
                    self.login(data)
                else:
                    body = data[struct.unpack_from('<I', data)[0]:]  # past ALL_HEADERS
                    if kind == 14:
                        self.transaction(body)
                    elif kind == 1:
                        self.run(body.decode('utf-16-le'), {})
                    elif kind == 3:
                        self.rpc(body)
        except (EOFError, ConnectionError):
            pass

    def login(self, data):
        offset, length = struct.unpack_from('<HH', data, 68)
        name = data[offset:offset + 2 * length].decode('utf-16-le') or 'master'
        self.db = sqlite3.connect(os.path.join(FOLDER, name + '.db'), isolation_level=None)
        self.db.execute("ATTACH ':memory:' AS sys")
        self.db.execute('CREATE TABLE sys.databases (name)')
        self.db.executemany('INSERT INTO sys.databases VALUES (?)', [(f[:-3],) for f in sorted(os.listdir(FOLDER)) if f.endswith('.db')])
        ack = b'\x01\x74\x00\x00\x04' + text('sqlserver.py') + b'\x10\x00\x00\x00'
        self.send(token(0xe3, b'\x07\x05' + COLLATION + b'\x00') + token(0xad, ack) + done())

    def transaction(self, data):
        sql, change = {5: ('BEGIN', 8), 7: ('COMMIT', 9), 8: ('ROLLBACK', 10)}[struct.unpack_from('<H', data)[0]]
        descriptor = b'\x08' + struct.pack('<Q', 1)
        try:
            self.db.execute(sql)
            self.send(token(0xe3, bytes([change]) + (descriptor + b'\x00' if change == 8 else b'\x00' + descriptor)) + done())
        except sqlite3.Error as e:
            self.send(error(str(e)) + done(2))

    def rpc(self, data):
        position, params = 6, []
        while position < len(data):
            name = data[position + 1:position + 1 + 2 * data[position]].decode('utf-16-le')
            position += 2 + 2 * data[position]
            kind = data[position]
            if kind == 0xe7:
                length = struct.unpack_from('<H', data, position + 8)[0]
                value = None if length == 0xffff else data[position + 10:position + 10 + length].decode('utf-16-le')
                position += 10 + (0 if length == 0xffff else length)
            else:
                length = data[position + 2]
                value = struct.unpack_from('<' + NUMBERS[kind, length], data, position + 3)[0] if length else None
                position += 3 + length
            params.append((name.lstrip('@'), value))
        self.run(params[0][1], dict(params[2:]))

    def run(self, sql, params):
        out = b''
        try:
            for statement in statements(sql):
                cursor = self.db.execute(statement, params)
                if cursor.description:
                    rows = cursor.fetchall()
                    out += result(cursor.description, rows) + done(0x11, 0xc1, len(rows))
                else:
                    out += done(0x11, 0xc3, max(cursor.rowcount, 0))
        except sqlite3.Error as e:
            out += error(str(e)) + done(2)
        out = bytearray(out or done())
        out[-12] &= 0xfe
        self.send(bytes(out))


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = daemon_threads = True


if __name__ == '__main__':
    Server(('127.0.0.1', 1433), Client).serve_forever()
