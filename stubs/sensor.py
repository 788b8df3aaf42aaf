#!/usr/bin/env python3
"""Stand-in for the temperature sensor device (a plain stand-in, not its
firmware). On a pseudo-terminal linked as DIR/COMn it serves LLS frames and
the STM32 system bootloader protocol of ST's public application note
AN3155; every answer comes from state that starts from command-line values.

Start: python3 stubs/sensor.py --dir DIR [--port N] [options]  (see --help)
Prints "ready COMn", then a line per request; SIGTERM/SIGINT removes the link.
"""
import argparse
import os
import select
import signal
import sys
import tty
from functools import reduce
from operator import xor

FLASH_BASE = 0x08000000
PAGE = 1024
ACK, NACK = 0x79, 0x1F
# request data length by LLS command
DATA_LEN = {0x06: 0, 0x10: 0, 0x11: 64, 0x12: 0, 0x13: 64, 0x14: 0,
            0x15: 64, 0x16: 0, 0x17: 0, 0x18: 1}
RECORDS = {0x10: 'passport', 0x12: 'params', 0x14: 'specinfo', 0x16: 'mpage'}


class Timeout(Exception):
    pass


def log(line):
    print(line, flush=True)


def crc8(data, crc=0):
    for b in data:
        for _ in range(8):
            crc = (crc >> 1) ^ 0x8C if (b ^ crc) & 1 else crc >> 1
            b >>= 1
    return crc


def passport_crc(p):
    c = crc8(p[0:16])
    c = (crc8(p[16:32], c) + c) & 0xFF
    return (crc8(p[36:60], c) + c) & 0xFF


def text(s, n):
    return s.encode('cp1251', 'replace')[:n - 1].ljust(n, b'\0')


class Sensor:
    def __init__(self, fd, a):
        self.fd, self.buf = fd, bytearray()
        p = bytearray(64)
        p[0:16], p[16:32] = text(a.model, 16), text(a.serial, 16)
        p[36:60] = text(a.version, 24)
        p[32] = passport_crc(p)
        self.passport = p
        self.params = bytearray(64)
        self.params[0:4] = bytes([a.address, a.rate, a.interval, a.mode])
        self.params[63] = crc8(self.params[:63])
        self.specinfo = bytearray(text(a.specinfo, 64))
        self.mpage = bytearray(a.mpage)
        self.temperature, self.active = a.temperature, a.address
        self.flash = bytearray(b'\xff' * a.flash_size)
        self.out = a.flash_out

    def get(self, timeout=None):
        # next byte; raises Timeout after `timeout` s of silence
        if not self.buf:
            if not select.select([self.fd], [], [], timeout)[0]:
                raise Timeout
            self.buf += os.read(self.fd, 4096)
        return self.buf.pop(0)

    def need(self, n, timeout):
        return bytes(self.get(timeout) for _ in range(n))

    def send(self, data):
        data = bytes(data)
        while data:
            data = data[os.write(self.fd, data):]

    def serve(self):
        while True:
            b = self.get()
            if b == 0x7F:
                self.send([ACK])
                log('bootloader')
                self.bootloader()
            elif b == 0x31:
                try:
                    self.frame()
                except Timeout:
                    log('ignored: frame timeout')

    # LLS
    def frame(self):
        addr, cmd = self.need(2, 0.2)
        if cmd not in DATA_LEN:
            log(f'ignored: unknown command 0x{cmd:02X}')
            try:  # drop the rest of that frame
                while True:
                    self.get(0.2)
            except Timeout:
                return
        data = self.need(DATA_LEN[cmd], 0.2)
        if self.get(0.2) != crc8(bytes([0x31, addr, cmd]) + data):
            return log('ignored: bad crc')
        if addr != self.active:
            return log(f'ignored: address {addr} (active {self.active})')
        out = bytes([0x3E, addr, cmd]) + self.handle(cmd, data)
        self.send(out + bytes([crc8(out)]))
        if cmd == 0x17:
            self.active = self.params[0]

    def handle(self, cmd, data):
        if cmd == 0x06:
            log('read measure')
            return self.temperature.to_bytes(2, 'little', signed=True)
        if cmd in RECORDS:
            log('read ' + RECORDS[cmd])
            return bytes(getattr(self, RECORDS[cmd]))
        if cmd == 0x17:
            log('reset')
            return b'\0'
        if cmd == 0x18:
            log(f'interval {data[0]}')
            self.params[2] = data[0]
            self.params[63] = crc8(self.params[:63])
            return b'\0'
        name = RECORDS[cmd - 1]
        ok = (cmd == 0x15 or cmd == 0x11 and data[32] == passport_crc(data)
              or cmd == 0x13 and data[63] == crc8(data[:63]))
        log(f'write {name}' + ('' if ok else ' refused: bad crc'))
        if ok:
            setattr(self, name, bytearray(data))
        return b'\0' if ok else b'\1'

    # AN3155 bootloader
    def bootloader(self):
        cmds = {0x44: self.erase, 0x31: self.write, 0x11: self.read,
                0x21: self.go}
        while True:
            c = self.get()
            if c == 0x7F:
                self.send([ACK])
                continue
            try:
                if self.get(1) != c ^ 0xFF or c not in cmds:
                    self.send([NACK])
                    continue
                self.send([ACK])
                if cmds[c]():
                    return
            except Timeout:
                log('bootloader: timeout')

    def address(self):
        # ACK and return the flash offset, or NACK and return None
        raw = self.need(5, 1)
        off = int.from_bytes(raw[:4], 'big') - FLASH_BASE
        if reduce(xor, raw) or not 0 <= off < len(self.flash):
            return self.send([NACK])
        self.send([ACK])
        return off

    def erase(self):
        raw = self.need(2, 1)
        n = int.from_bytes(raw, 'big')
        special = n >= 0xFFF0  # mass erase (0xFFFF) or bank/reserved codes
        raw += self.need(1 if special else 2 * n + 3, 1)
        pages = [int.from_bytes(raw[i:i + 2], 'big')
                 for i in range(2, len(raw) - 1, 2)]
        if n == 0xFFFF:
            pages = range(len(self.flash) // PAGE)
        if reduce(xor, raw) or special and n != 0xFFFF or \
                any(p * PAGE >= len(self.flash) for p in pages):
            return self.send([NACK])
        for p in pages:
            self.flash[p * PAGE:(p + 1) * PAGE] = b'\xff' * PAGE
        log('erase ' + ('all' if n == 0xFFFF else ','.join(map(str, pages))))
        self.send([ACK])

    def write(self):
        off = self.address()
        if off is None:
            return
        raw = self.need(1, 1)
        n = raw[0] + 1
        raw += self.need(n + 1, 1)
        if reduce(xor, raw) or off + n > len(self.flash):
            return self.send([NACK])
        for i, b in enumerate(raw[1:-1]):
            self.flash[off + i] &= b  # flash bits only clear
        log(f'write 0x{FLASH_BASE + off:08X} {n}')
        self.send([ACK])

    def read(self):
        off = self.address()
        if off is None:
            return
        n1, check = self.need(2, 1)
        if check != n1 ^ 0xFF or off + n1 + 1 > len(self.flash):
            return self.send([NACK])
        log(f'read 0x{FLASH_BASE + off:08X} {n1 + 1}')
        self.send([ACK])
        self.send(self.flash[off:off + n1 + 1])

    def go(self):
        off = self.address()
        if off is None:
            return
        log(f'go 0x{FLASH_BASE + off:08X}')
        if self.out:
            with open(self.out, 'wb') as f:
                f.write(self.flash)
        self.active = self.params[0]
        return True


def main():
    ap = argparse.ArgumentParser(description=__doc__.split('\n\n')[0])
    ap.add_argument('--dir', required=True)
    ap.add_argument('--port', type=int, default=1)
    ap.add_argument('--address', type=int, default=1)
    ap.add_argument('--rate', type=int, default=7)
    ap.add_argument('--interval', type=int, default=10)
    ap.add_argument('--mode', type=int, default=0)
    ap.add_argument('--model', default='SM16067')
    ap.add_argument('--serial', default='0001')
    ap.add_argument('--version', default='1.0')
    ap.add_argument('--specinfo', default='')
    ap.add_argument('--temperature', type=int, default=215)
    ap.add_argument('--mpage', type=bytes.fromhex,
                    default=bytes([0, 1]) + bytes(62))
    ap.add_argument('--flash-size', type=int, default=65536)
    ap.add_argument('--flash-out')
    a = ap.parse_args()

    master, slave = os.openpty()
    tty.setraw(slave)  # slave stays open: the master never sees EIO
    os.makedirs(a.dir, exist_ok=True)
    link, target = os.path.join(a.dir, f'COM{a.port}'), os.ttyname(slave)
    if os.path.lexists(link):
        os.unlink(link)
    os.symlink(target, link)

    def stop(*_):
        if os.path.islink(link) and os.readlink(link) == target:
            os.unlink(link)
        sys.exit(0)

    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    log(f'ready COM{a.port}')
    Sensor(master, a).serve()


if __name__ == '__main__':
    main()
