# Stand-in for SQL Server, not SQL Server: speaks just enough of the TDS protocol
# (PRELOGIN, LOGIN7, SQL batch) for System.Data.SqlClient, and runs each batch on a
# SQLite file. Checks no credentials. Usage: python3 stubs/sqlserver.py FILE.db
import socket, sqlite3, struct, sys, threading

def bvarchar(s):
    return bytes([len(s)]) + s.encode('utf-16-le')

def done(status, command, count):
    return struct.pack('<BHHQ', 0xFD, status, command, count)

def token(kind, body):
    return bytes([kind]) + struct.pack('<H', len(body)) + body

def read(conn, n):
    data = b''
    while len(data) < n:
        part = conn.recv(n - len(data))
        if not part:
            raise EOFError
        data += part
    return data

def receive(conn):
    kind, payload, status = None, b'', 0
    while not status & 1:
        kind, status, length = struct.unpack('>BBH', read(conn, 8)[:4])
        payload += read(conn, length - 8)
    return kind, payload

def send(conn, payload):
    chunks = [payload[i:i + 4000] for i in range(0, len(payload), 4000)] or [b'']
    for i, chunk in enumerate(chunks):
        last = i == len(chunks) - 1
        conn.sendall(struct.pack('>BBHHBB', 4, last, len(chunk) + 8, 0, (i + 1) % 256, 0) + chunk)

def batch(db, text):
    try:
        cursor = db.execute(text)
        rows = cursor.fetchall()
    except sqlite3.Error as e:
        message = str(e).encode('utf-16-le')
        body = struct.pack('<iBBH', 50000, 1, 16, len(message) // 2) + message
        return token(0xAA, body + bvarchar('stub') + bvarchar('') + struct.pack('<i', 1)) + done(2, 0, 0)
    if cursor.description is None:
        return done(0, 0, 0)
    ints = [all(isinstance(row[i], int) for row in rows) for i in range(len(cursor.description))]
    out = b'\x81' + struct.pack('<H', len(ints))
    for (name, *_), is_int in zip(cursor.description, ints):
        kind = b'\x26\x04' if is_int else b'\xe7' + struct.pack('<H', 8000) + b'\x09\x04\xd0\x00\x34'
        out += struct.pack('<IH', 0, 1) + kind + bvarchar(name)
    for row in rows:
        out += b'\xd1'
        for value, is_int in zip(row, ints):
            if value is None:
                out += b'\x00' if is_int else b'\xff\xff'
            elif is_int:
                out += b'\x04' + struct.pack('<i', value)
            else:
                text = str(value).encode('utf-16-le')
                out += struct.pack('<H', len(text)) + text
    return out + done(0x10, 0xC1, len(rows))

def serve(conn):
    db = sqlite3.connect(sys.argv[1], isolation_level=None)
    try:
        while True:
            kind, payload = receive(conn)
            if kind == 0x12:
                send(conn, struct.pack('>BHHBHHB', 0, 11, 6, 1, 17, 1, 0xFF) + bytes([15, 0, 0, 0, 0, 0, 2]))
            elif kind == 0x10:
                ack = b'\x01\x74\x00\x00\x04' + bvarchar('stub') + bytes([15, 0, 0, 0])
                send(conn, token(0xAD, ack) + done(0, 0, 0))
            elif kind == 0x01:
                headers = struct.unpack('<I', payload[:4])[0]
                send(conn, batch(db, payload[headers:].decode('utf-16-le')))
    except (EOFError, OSError):
        pass
    finally:
        conn.close()
        db.close()

listener = socket.create_server(('127.0.0.1', 1433))
while True:
    threading.Thread(target=serve, args=(listener.accept()[0],), daemon=True).start()
