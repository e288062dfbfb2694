#!/usr/bin/env python3
"""Stand-in for the Care device on its USB serial port: a plain device on a pseudo-terminal,
linked as the given /dev/ttyUSBn so that the program lists it.

It answers from its own state:
- application (AP) mode: F0 02 00 CA FF 35 F0 is answered F0 03 00 ...; F0 02 00 15 FF EA F0
  sends it to its boot loader;
- boot loader: frames "care" + payload length (4, LE) + payload + XOR of the payload + F0. The
  mode query (payload CA 00) is answered with a frame; every other frame whose XOR is right is
  acknowledged 63 61 72 65 01 05 05 F0: force boot loader A5, start 02000000 + image size,
  init 01000000 + CRC16, data 03000000 + bytes, stop 04000000. The stop is acknowledged only
  when the image received has the size and CRC16 (CCITT, from 0xFFFF) of the start and init
  packets; the image is then saved to the file given with --image.
"""
import argparse, binascii, struct

from ptydevice import serve

AP_QUERY = bytes.fromhex("F00200CAFF35F0")
AP_JUMP = bytes.fromhex("F0020015FFEAF0")
ACK = bytes.fromhex("63617265010505F0")
TAG = b"care"


class Care:
    def __init__(self, args):
        self.args = args
        self.boot = args.boot
        self.buffer = b""
        self.size = self.crc = None
        self.image = b""

    def receive(self, data):
        self.buffer += data
        answer = b""
        while True:
            if not self.boot:
                if len(self.buffer) < len(AP_QUERY):
                    return answer
                frame, self.buffer = self.buffer[:7], self.buffer[7:]
                if frame == AP_QUERY:
                    answer += bytes.fromhex("F0030001F0")
                elif frame == AP_JUMP:
                    self.boot = True
                else:
                    # Out of step: drop a byte and look again.
                    self.buffer = frame[1:] + self.buffer
                continue
            start = self.buffer.find(TAG)
            if start < 0:
                self.buffer = self.buffer[-3:]
                return answer
            self.buffer = self.buffer[start:]
            if len(self.buffer) < 8:
                return answer
            length = struct.unpack_from("<I", self.buffer, 4)[0]
            if len(self.buffer) < 8 + length + 2:
                return answer
            payload = self.buffer[8:8 + length]
            xor, end = self.buffer[8 + length], self.buffer[9 + length]
            self.buffer = self.buffer[10 + length:]
            check = 0
            for byte in payload:
                check ^= byte
            if xor == check and end == 0xF0:
                answer += self.frame(payload)

    def frame(self, payload):
        """The answer to one good frame: an acknowledgement, or nothing."""
        if payload[:1] == b"\xCA":
            return TAG + struct.pack("<I", 2) + b"\xCA\x01\xCB\xF0"
        if payload == b"\xA5":
            return ACK
        kind = struct.unpack_from("<I", payload)[0] if len(payload) >= 4 else None
        if kind == 2:
            self.size, self.image = struct.unpack_from("<I", payload, 4)[0], b""
        elif kind == 1:
            self.crc = struct.unpack_from("<H", payload, 4)[0]
        elif kind == 3:
            self.image += payload[4:]
        elif kind == 4:
            if len(self.image) != self.size or binascii.crc_hqx(self.image, 0xFFFF) != self.crc:
                return b""
            with open(self.args.image, "wb") as f:
                f.write(self.image)
        else:
            return b""
        return ACK


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("link", help="the port's name, such as /dev/ttyUSB1")
    parser.add_argument("--image", required=True, help="file the received image is saved to")
    parser.add_argument("--boot", action="store_true", help="start in the boot loader")
    args = parser.parse_args()
    care = Care(args)
    serve(args.link, care.receive)


if __name__ == "__main__":
    main()
