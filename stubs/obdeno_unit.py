#!/usr/bin/env python3
"""Stand-in for an ObdeNo unit (a flight-data recorder: a device, which cannot be had here).

It connects to the base station's WiFi port as a unit does (or sits on one end of a serial-port
pair for the USB path; Mono's SerialPort cannot open a pseudo-terminal, so the pair must be a
real one) and answers the unit's frame protocol from its own folder:

    FOLDER/unit.json   identity: serial, firmware, hardware, protocol, config_id, disk_kb;
                       not_ready: names of files whose reads it answers "not ready" (status 1)
    FOLDER/log/        log files, listed, read (downloaded) and deleted by the host
    FOLDER/trace/      trace files, listed and read
    FOLDER/config/     config files written by the host (config.txt sets the config identifier)
    FOLDER/firmware/   firmware images written by the host
    FOLDER/imu_calibration.json   the IMU calibration the host stored (see the IMU section)
    FOLDER/messages/   payloads of the new-message frames (0x11/0xE0) the host sent, 0.bin, 1.bin, ...

Frames are [type][class][code][length hi][length lo][payload][CRC hi][CRC lo]; the host sends
type 0x08, replies are ACK 0x06 (or NAK 0x15 + reason 4 for a command it does not know).
Replies go out one frame at a time, a millisecond apart (file data in 512-byte segments), so a
large file takes seconds to read, as on a unit's link.
ESC (0x1B) and other bytes between frames are skipped. A reset reconnects after seven seconds
(a restart takes longer than the host's 5-second keep-alive, which notices the dropped link), a
link the host drops after three; power down disconnects and, with --wake N, comes back after
N seconds.

    python3 stubs/obdeno_unit.py FOLDER --port PORT        (WiFi: connects to 127.0.0.1:PORT)
    python3 stubs/obdeno_unit.py FOLDER --serial PATH      (USB: PATH is its end of a serial-port pair)
"""
import argparse, json, math, os, socket, struct, threading, time, tty

ATTN, ACK, NAK = 0x08, 0x06, 0x15
DIRS = {1: "log", 2: "config", 3: "firmware", 4: "trace"}
SEGMENT = 512
CLUSTER = 4096


def crc16(data):
    crc = 0xFFFF
    for b in data:
        for j in range(7, -1, -1):
            bit = ((b >> j) & 1) ^ (crc >> 15)
            crc = (crc << 1) & 0xFFFF
            if bit:
                crc ^= 0x1021
    return crc


def frame(cls, code, payload=b"", kind=ACK):
    body = bytes([kind, cls, code, len(payload) >> 8, len(payload) & 0xFF]) + payload
    c = crc16(body)
    return body + bytes([c >> 8, c & 0xFF])


def u32(n):
    return n.to_bytes(4, "big")


def cstr(data, offset):
    end = data.index(0, offset)
    return data[offset:end].decode("ascii", "replace"), end + 1


class Unit:
    def __init__(self, folder):
        self.folder = folder
        for d in DIRS.values():
            os.makedirs(os.path.join(folder, d), exist_ok=True)
        self.open_file = None          # [dir name, file name, writing, position, data]
        self.maintenance_until = 0
        self.speed = 0

    def ident(self):
        with open(os.path.join(self.folder, "unit.json")) as f:
            return json.load(f)

    def path(self, d, name):
        return os.path.join(self.folder, DIRS[d], os.path.basename(name))

    def files(self, d):
        folder = os.path.join(self.folder, DIRS[d])
        return sorted(n for n in os.listdir(folder) if not n.endswith(".part"))

    def config_id(self):
        path = os.path.join(self.folder, "config", "config.txt")
        if os.path.exists(path):
            with open(path, "rb") as f:
                return crc16(f.read()) | 0x10000
        return self.ident().get("config_id", 0)

    def handle(self, cls, code, p):
        """Returns the reply frames and what the unit does after sending them."""
        key = (cls, code)
        if key == (0x20, 0x01):
            return [frame(cls, code, self.ident().get("protocol", 0x0106).to_bytes(2, "big"))], None
        if key == (0xC0, 0x00):
            u = self.ident()
            text = b"".join(str(u.get(k, "")).encode() + b"\0" for k in ("serial", "firmware", "hardware", "mac", "mod", "features"))
            return [frame(cls, code, text + u32(self.config_id()) + u32(u.get("svn", 0)))], None
        if key == (0x20, 0x17):
            u = self.ident()
            text = b"".join(str(u.get(k, "")).encode() + b"\0" for k in ("hardware", "firmware"))
            return [frame(cls, code, u32(int(u["serial"])) + u.get("protocol", 0x0106).to_bytes(2, "big") + text)], None
        if key == (0x11, 0xE0):
            inbox = os.path.join(self.folder, "messages")
            os.makedirs(inbox, exist_ok=True)
            with open(os.path.join(inbox, "%d.bin" % len(os.listdir(inbox))), "wb") as f:
                f.write(p)
            return [frame(cls, code)], None
        if key == (0xC0, 0x01):
            return [frame(cls, code)], "reset"
        if key == (0xC0, 0x05):
            mode, action, secs = p[0], p[1], int.from_bytes(p[2:6], "big")
            if mode == 0 and action == 2:
                self.maintenance_until = time.time() + secs
            elif mode == 0 and action == 1:
                self.maintenance_until = 0
            left = max(0, int(self.maintenance_until - time.time()))
            return [frame(cls, code, bytes([3 if left else 1]) + u32(left))], None
        if key == (0xC0, 0x06):
            self.speed = p[0]
            return [frame(cls, code, bytes([p[0]]))], None
        if key == (0xC0, 0x08):
            return [frame(cls, code, bytes([self.ident().get("power_state", 1)]))], None
        if key == (0xC0, 0x09):
            return [frame(cls, code)], "power_down"
        if key == (0xCD, 0x00):
            return self.listing(p[0]), None
        if key == (0xCD, 0x03):
            name, _ = cstr(p, 6)
            attribute, position = p[1], int.from_bytes(p[2:6], "big")
            if attribute & 0x02:
                self.open_file = [p[0], name, True, 0, b""]
                return [frame(cls, code, b"\0")], None
            if not os.path.isfile(self.path(p[0], name)):
                return [frame(cls, code, b"\3")], None
            self.open_file = [p[0], name, False, position, b""]
            return [frame(cls, code, b"\0")], None
        if key == (0xCD, 0x02):
            return self.read(int.from_bytes(p[0:4], "big")), None
        if key == (0xCD, 0x01):
            if not self.open_file or not self.open_file[2]:
                return [frame(cls, code, b"\3")], None
            self.open_file[4] += p[2:2 + int.from_bytes(p[0:2], "big")]
            return [frame(cls, code, b"\0")], None
        if key == (0xCD, 0x04):
            if self.open_file and self.open_file[2]:
                with open(self.path(self.open_file[0], self.open_file[1]) + ".part", "wb") as f:
                    f.write(self.open_file[4])
            self.open_file = None
            return [frame(cls, code, b"\0")], None
        if key == (0xCD, 0x05):
            name, _ = cstr(p, 1)
            path = self.path(p[0], name)
            if p[0] != 1 or not os.path.isfile(path):
                return [frame(cls, code, b"\3")], None
            os.remove(path)
            return [frame(cls, code, b"\0")], None
        if key == (0xCD, 0x07):
            u = self.ident()
            total = u.get("disk_kb", 65536) * 1024 // CLUSTER
            used = sum(-(-os.path.getsize(self.path(d, n)) // CLUSTER) for d in DIRS for n in self.files(d))
            return [frame(cls, code, b"\0" + u32(CLUSTER) + u32(total) + u32(max(0, total - used)))], None
        if key == (0xCD, 0x08):
            logs = self.files(1)
            newest = max(logs, key=lambda n: (os.path.getmtime(self.path(1, n)), n)) if logs else ""
            size = os.path.getsize(self.path(1, newest)) if newest else 0
            return [frame(cls, code, u32(size) + newest.encode() + b"\0")], None
        if key == (0xCD, 0x09):
            name, _ = cstr(p, 1)
            path = self.path(p[0], name)
            path = path + ".part" if os.path.exists(path + ".part") else path
            if not os.path.isfile(path):
                return [frame(cls, code, b"\3\0\0")], None
            with open(path, "rb") as f:
                return [frame(cls, code, b"\0" + crc16(f.read()).to_bytes(2, "big"))], None
        if key == (0xCD, 0x0A):
            name, _ = cstr(p, 1)
            path = self.path(p[0], name)
            if not os.path.exists(path + ".part"):
                return [frame(cls, code, b"\3")], None
            os.replace(path + ".part", path)
            return [frame(cls, code, b"\0")], None
        return [frame(cls, code, b"\4", NAK)], None

    def listing(self, d):
        entries = []
        for name in self.files(d):
            path = self.path(d, name)
            t = time.gmtime(os.path.getmtime(path))
            entries.append(name.encode() + b"\0" + u32(os.path.getsize(path)) + t.tm_year.to_bytes(2, "big")
                           + bytes([t.tm_mon, t.tm_mday, t.tm_hour, t.tm_min, t.tm_sec]))
        chunks = [entries[i:i + 20] for i in range(0, len(entries), 20)] or [[]]
        return [frame(0xCD, 0x00, b"\0" + (0xFFFF if i == len(chunks) - 1 else i).to_bytes(2, "big") + b"".join(c))
                for i, c in enumerate(chunks)]

    def read(self, size):
        if not self.open_file or self.open_file[2]:
            return [frame(0xCD, 0x02, b"\3\xff\xff")]
        d, name, _, position, _ = self.open_file
        if name in self.ident().get("not_ready", []):
            return [frame(0xCD, 0x02, b"\1\xff\xff")]
        with open(self.path(d, name), "rb") as f:
            f.seek(position)
            data = f.read(size)
        self.open_file[3] = position + len(data)
        parts = [data[i:i + SEGMENT] for i in range(0, len(data), SEGMENT)] or [b""]
        return [frame(0xCD, 0x02, b"\0" + (0xFFFF if i == len(parts) - 1 else i).to_bytes(2, "big") + part)
                for i, part in enumerate(parts)]


def serve(unit, read, write):
    """Answers frames until the link closes; returns what ended it."""
    buffer = b""
    while True:
        data = read()
        if not data:
            return "closed"
        buffer += data
        while True:
            start = buffer.find(bytes([ATTN]))
            if start < 0:
                buffer = b""
                break
            buffer = buffer[start:]
            if len(buffer) < 7:
                break
            total = 7 + ((buffer[3] << 8) | buffer[4])
            if len(buffer) < total:
                break
            f, buffer = buffer[:total], buffer[total:]
            if crc16(f[:-2]) != ((f[-2] << 8) | f[-1]):
                write(frame(f[1], f[2], b"\2", NAK))
                continue
            replies, after = unit.handle(f[1], f[2], f[5:-2])
            for r in replies:
                write(r)
                time.sleep(0.001)
            if after:
                return after


# ---- The unit's IMU, for the magnetometer calibration (IMU command 0xC0/0x04) -------------------
# Layout: see Calvarex.Common.ObdeNo.IMUCommand. unit.json "imu" gives its distortion:
#   "soft_iron" 3x3 rows and "hard_iron" 3 values: the magnetometer reads soft_iron * b + hard_iron
#   for the true field b, before the calibration in force (matrix * (reading - vector)) is applied;
#   "field" [horizontal, vertical] earth field; "turn_deg_s" how fast it turns while streaming.
# It is mounted square (identity rotation matrix) and turns level about z. INIT drops the
# calibration in force (raw output) until SET stores one (kept in FOLDER/imu_calibration.json);
# leaving calibration mode (SET without data, or operational mode 1 stopped) puts the stored one
# back in force.
class IMUUnit(Unit):
    IDENTITY = [[1, 0, 0], [0, 1, 0], [0, 0, 1]]

    def __init__(self, folder):
        super().__init__(folder)
        self.cal_path = os.path.join(folder, "imu_calibration.json")
        self.cal = self.stored_cal()
        self.calibration_mode = False
        self.streaming = None
        self.send = None

    def stored_cal(self):
        if os.path.exists(self.cal_path):
            with open(self.cal_path) as f:
                c = json.load(f)
            return c["matrix"], c["vector"]
        return self.IDENTITY, [0, 0, 0]

    def link(self, write):
        """Returns write, made safe for the sample thread too."""
        lock = threading.Lock()

        def locked(data):
            with lock:
                write(data)
        self.streaming, self.send = None, locked
        return locked

    def handle(self, cls, code, p):
        if (cls, code) == (0xC0, 0x05) and p[0] == 1:
            if p[1]:
                self.calibration_mode = p[1] == 2
                if not self.calibration_mode:
                    self.cal = self.stored_cal()
            return [frame(cls, code, bytes([1]) + u32(3600 if self.calibration_mode else 0))], None
        if (cls, code) != (0xC0, 0x04):
            return super().handle(cls, code, p)
        sub, values = p[0], struct.unpack(">%df" % ((len(p) - 1) // 4), p[1:1 + (len(p) - 1) // 4 * 4])
        if sub == 0x00:
            self.cal = self.IDENTITY, [0, 0, 0]
            return [frame(cls, code, b"\0" + floats(sum(self.IDENTITY, [])))], None
        if sub == 0x01:
            rate = int.from_bytes(p[1:3], "big")
            if rate and not self.calibration_mode:
                return [frame(cls, code, b"\4", NAK)], None
            self.streaming = object() if rate else None
            if rate:
                threading.Thread(target=self.stream, args=(rate, self.streaming), daemon=True).start()
            return [frame(cls, code, b"\1")], None
        if sub == 0x03:
            if values:
                self.cal = [list(values[0:3]), list(values[3:6]), list(values[6:9])], list(values[9:12])
                with open(self.cal_path, "w") as f:
                    json.dump({"matrix": self.cal[0], "vector": self.cal[1]}, f)
            else:
                self.calibration_mode, self.cal = False, self.stored_cal()
            return [frame(cls, code, b"\3")], None
        return [frame(cls, code, b"\4", NAK)], None

    def stream(self, rate, token):
        imu = self.ident().get("imu", {})
        soft, hard = imu.get("soft_iron", self.IDENTITY), imu.get("hard_iron", [0, 0, 0])
        horizontal, vertical = imu.get("field", [0.5, 0.8])
        turn = imu.get("turn_deg_s", 30.0)
        start, n, send = time.time(), 0, self.send
        while self.streaming is token:
            yaw = turn * n / rate % 360
            b = [horizontal * math.cos(math.radians(yaw)), -horizontal * math.sin(math.radians(yaw)), vertical]
            reading = [sum(soft[i][j] * b[j] for j in range(3)) + hard[i] for i in range(3)]
            matrix, vector = self.cal
            mag = [sum(matrix[i][j] * (reading[j] - vector[j]) for j in range(3)) for i in range(3)]
            sample = mag + [0, 0, -9.81] + [0, 0, math.radians(turn)] + [yaw, 0, 0]
            send(frame(0xC0, 0x04, b"\2" + floats(sample)))
            n += 1
            time.sleep(max(0, start + n / rate - time.time()))


def floats(values):
    return struct.pack(">%df" % len(values), *values)


def main():
    parser = argparse.ArgumentParser(description="ObdeNo unit stand-in")
    parser.add_argument("folder")
    parser.add_argument("--port", type=int, help="base station WiFi port on 127.0.0.1")
    parser.add_argument("--serial", help="the unit's end of a serial-port pair")
    parser.add_argument("--wake", type=float, default=0, help="seconds after a power down before it comes back")
    args = parser.parse_args()
    unit = IMUUnit(args.folder)
    if args.serial:
        # The unit's end of a serial-port pair (a null-modem cable, or tty0tty's /dev/tntN).
        port = os.open(args.serial, os.O_RDWR | os.O_NOCTTY)
        tty.setraw(port)
        print("serial port:", args.serial, flush=True)
        while True:
            end = serve(unit, lambda: os.read(port, 65536), unit.link(lambda b: os.write(port, b)))
            if end == "power_down" and not args.wake:
                return
            time.sleep(args.wake or 1)
    while True:
        try:
            sock = socket.create_connection(("127.0.0.1", args.port))
        except OSError:
            time.sleep(0.5)
            continue
        print("connected", flush=True)
        with sock:
            try:
                end = serve(unit, lambda: sock.recv(65536), unit.link(sock.sendall))
            except OSError:
                end = "closed"
        print(end, flush=True)
        if end == "power_down":
            if not args.wake:
                return
            time.sleep(args.wake)
        else:
            time.sleep(7 if end == "reset" else 3)


if __name__ == "__main__":
    main()
