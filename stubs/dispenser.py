#!/usr/bin/env python3
# Stand-in for the station's fuel dispensers (ТРК): for each dispenser of station.json it listens on the
# Unix-domain socket COM<port> in the working directory, where stubs/SerialPort.cs connects, and answers the
# frames trk sends to its addresses. As a serial line has one end, it serves one connection at a time,
# and the next only once that one is closed. A line "up N" or "down N" on standard input lifts or hangs nozzle N.
# After authorisation it dispenses RATE litres a second until the dose; hanging the nozzle ends the fuelling there.
# Usage: python3 stubs/dispenser.py stubs/station.json
import contextlib, json, os, socket, sys, threading, time

RATE = 0.4
ACK, NAK = bytes([0x7F, 0x06]), bytes([0x7F, 0x18])
lock = threading.Lock()


class Address:
    up = False
    dose = None
    start = None
    done = False
    volume = 0.0

    def measure(self):
        if self.start is not None:
            self.volume = min(self.dose, RATE * (time.time() - self.start))
            if self.volume >= self.dose or not self.up:
                self.start, self.done = None, True

    def status(self):
        self.measure()
        return b"4" if self.done else b"3" if self.start is not None else b"1" if self.up else b"0"


def frame(data):
    out, crc = bytearray([0x7F, 0x02]), 0
    for b in data:
        out += bytes([b, 0x7F - b])
        crc ^= b
    return bytes(out + bytes([3, 3, (crc ^ 3) | 0x40]))


def reply(states, req, name):
    # A request is the frame of its address, command and data bytes.
    a, c, data = req[2] - 0x20, req[4], req[6:-3:2]
    if a not in states:
        return None
    if frame(req[2:-3:2]) != req:
        return NAK
    s, digits = states[a], data.decode("ascii")
    if c == 0x31:
        return frame(s.status())
    if c == 0x51:
        print(f"{name} адрес {a}: цена {int(digits) / 100:.2f}", flush=True)
        return ACK
    if c == 0x54:
        s.dose = int(digits) / 100
        print(f"{name} адрес {a}: доза {s.dose:.2f}", flush=True)
        return ACK
    if c == 0x32 and s.up and s.dose and s.start is None and not s.done:
        s.start, s.volume = time.time(), 0.0
        print(f"{name} адрес {a}: санкционирование", flush=True)
        return ACK
    if c in (0x34, 0x35):
        s.measure()
        return frame(b"%06d" % round(s.volume * 100))
    if c == 0x38:
        print(f"{name} адрес {a}: конец, отпущено {s.volume:.2f}", flush=True)
        s.done, s.dose = False, None
        return ACK
    return NAK


def serve(conn, states, name):
    req = bytearray()
    while chunk := conn.recv(1):
        req += chunk
        if req[:1] != b"\x7f":
            req.clear()
        elif len(req) >= 9 and req[-3:-1] == b"\x03\x03":
            with lock:
                out = reply(states, bytes(req), name)
            if out:
                conn.sendall(out)
            req.clear()


def listen(name, states):
    if os.path.exists(name):
        os.unlink(name)
    server = socket.socket(socket.AF_UNIX, socket.SOCK_STREAM)
    server.bind(name)
    server.listen()
    while True:
        conn, _ = server.accept()
        with conn, contextlib.suppress(OSError):
            serve(conn, states, name)


nozzles = {}
for trk in json.load(open(sys.argv[1], encoding="utf-8"))["trk"]:
    states = {a["address"]: nozzles.setdefault(a["address"], Address()) for a in trk["addresses"]}
    threading.Thread(target=listen, args=("COM%d" % trk["port"], states), daemon=True).start()
    print("COM%d: адреса %s" % (trk["port"], ", ".join(map(str, states))), flush=True)

for line in sys.stdin:
    word = line.split()
    if len(word) == 2 and word[0] in ("up", "down") and int(word[1]) in nozzles:
        with lock:
            s = nozzles[int(word[1])]
            s.up = word[0] == "up"
            s.measure()
        print(f"пистолет {word[1]}: {word[0]}", flush=True)
threading.Event().wait()
