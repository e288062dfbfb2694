#!/usr/bin/env python3
"""Stand-in for the GPS watch on its USB serial port: a plain device on a pseudo-terminal,
linked as the given /dev/ttyUSBn so that the program lists it.

Its memory is the file it is given: the activity memory is its first 8 MiB (record tables at
32768 and 36864: a counter, the larger one current, 0xFFFFFFFF unused; record i has its flag at
table + 16 + i * 48, 0x55 present), and every other address the boot loader writes to lies
further on in the same (sparse) file. What it answers it computes from that memory and its
state:
- application mode (lines ending CR LF): $PTSI510 gives time zone, firmware version and series
  from the command line; $PTSI1600,8 the usage, the records present in percent of 85;
  $PTSI1600,9 erases the activity memory; $PTSI998 sends it to its boot loader;
- boot loader (binary, little endian): A0 0A 50 05 is answered 5F F5 AF FA; A1 writes and echoes
  (96 bytes "W770", count, record numbers at 0x7000 also delete those records); A4 answers the
  byte sum of the range; A5 echoes and reads; A8 echoes, and 0x08001400 goes back to application
  mode.
The byte 0x01 (the program's liveness probe) is never answered.
"""
import argparse, os, struct

from ptydevice import serve

ACTIVITY = 8 * 1024 * 1024
TABLES = (32768, 36864)
RECORDS = 85


class Watch:
    def __init__(self, args):
        self.args = args
        self.boot = args.boot
        self.memory = open(args.memory, "r+b" if os.path.exists(args.memory) else "w+b")
        self.buffer = b""

    def read(self, address, length):
        self.memory.seek(address)
        data = self.memory.read(length)
        return data + bytes(length - len(data))

    def write(self, address, data):
        self.memory.seek(address)
        self.memory.write(data)
        self.memory.flush()

    def current_table(self):
        counters = [struct.unpack("<I", self.read(t, 4))[0] for t in TABLES]
        used = [(c, t) for c, t in zip(counters, TABLES) if c != 0xFFFFFFFF]
        return max(used)[1] if used else None

    def present(self):
        table = self.current_table()
        if table is None:
            return []
        return [i for i in range(RECORDS) if self.read(table + 16 + i * 48, 1) == b"\x55"]

    def delete_records(self, numbers):
        table = self.current_table()
        for number in numbers:
            if table is not None and 1 <= number <= RECORDS:
                self.write(table + 16 + (number - 1) * 48, b"\x00")

    @staticmethod
    def sentence(body):
        checksum = 0
        for c in body:
            checksum ^= ord(c)
        return ("$%s*%02X\r\n" % (body, checksum)).encode()

    def line(self, text):
        """Answers one application-mode line."""
        body = text.strip().lstrip("$").split("*")[0]
        if body == "PTSI510,0":
            return self.sentence("PTSI510,0,%s,%s,0,0,%s" % (self.args.timezone, self.args.version, self.args.series))
        if body == "PTSI1600,8":
            return self.sentence("PTSI1600,8,%d,0" % round(len(self.present()) * 100 / RECORDS))
        if body == "PTSI1600,9":
            self.write(0, b"\xff" * ACTIVITY)
            return self.sentence("PTSI1600,9,0")
        if body.startswith("PTSI998,0,"):
            self.boot = True
        return b""

    def command(self):
        """Answers one boot loader command at the start of the buffer; None until it is whole."""
        data = self.buffer
        if data[0] == 0xA0:
            if len(data) < 4:
                return None
            self.buffer = data[4:]
            return b"\x5f\xf5\xaf\xfa" if data[:4] == b"\xa0\x0a\x50\x05" else b""
        if data[0] not in (0xA1, 0xA4, 0xA5, 0xA8):
            self.buffer = data[1:]
            return b""
        if len(data) < 9:
            return None
        address, length = struct.unpack_from("<II", data, 1)
        if data[0] == 0xA1:
            if len(data) < 9 + length:
                return None
            payload = data[9:9 + length]
            self.buffer = data[9 + length:]
            self.write(address, payload)
            if address == 0x7000 and payload[:4] == b"W770":
                count = struct.unpack_from("<I", payload, 4)[0]
                self.delete_records(payload[8:8 + count])
            return data[:9 + length]
        self.buffer = data[9:]
        if data[0] == 0xA4:
            return data[:5] + struct.pack("<I", sum(self.read(address, length)) & 0xFFFFFFFF)
        if data[0] == 0xA5:
            return data[:9] + self.read(address, length)
        if address == 0x08001400:
            self.boot = False
        return data[:9]

    def receive(self, data):
        self.buffer += data
        answer = b""
        while self.buffer:
            if self.buffer[0] == 0x01:
                self.buffer = self.buffer[1:]
            elif not self.boot and self.buffer[:1] == b"$":
                end = self.buffer.find(b"\r\n")
                if end < 0:
                    break
                text, self.buffer = self.buffer[:end].decode("ascii", "replace"), self.buffer[end + 2:]
                answer += self.line(text)
            elif not self.boot:
                # A boot loader command reaches a watch in application mode: no answer.
                self.buffer = self.buffer[4:] if self.buffer[0] == 0xA0 else self.buffer[1:]
            else:
                result = self.command()
                if result is None:
                    break
                answer += result
        return answer


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("link", help="the port's name, such as /dev/ttyUSB0")
    parser.add_argument("--memory", required=True, help="file of the watch's memory")
    parser.add_argument("--version", default="1.00.20")
    parser.add_argument("--timezone", default="8")
    parser.add_argument("--series", default="W770", help="W770 or R120")
    parser.add_argument("--boot", action="store_true", help="start in the boot loader")
    parser.add_argument("--records", type=int, help="make a new memory file holding this many records")
    args = parser.parse_args()
    if args.records is not None:
        memory = bytearray(b"\xff" * ACTIVITY)
        struct.pack_into("<I", memory, TABLES[0], 1)
        for i in range(args.records):
            entry = TABLES[0] + 16 + i * 48
            memory[entry:entry + 48] = b"\x55" + os.urandom(47)
        with open(args.memory, "wb") as f:
            f.write(memory)
    watch = Watch(args)
    serve(args.link, watch.receive)


if __name__ == "__main__":
    main()
