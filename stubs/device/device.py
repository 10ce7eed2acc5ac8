#!/usr/bin/env python3
"""Stand-in for the device, not the project's code: a serial device on a pseudo-terminal that
answers the bootloader's update protocol, so that connect, update and read run without hardware.

Usage: python3 stubs/device/device.py /tmp/ttyDEV   (then type /tmp/ttyDEV into the port box)
"""
import os
import pty
import sys
import tty


def crc16(data):
    crc = 0xFFFF
    for b in data:
        crc ^= b
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return crc


def frame(payload):
    head = bytes([0xA5, 0x5A, len(payload) & 0xFF, len(payload) >> 8]) + payload
    return head + crc16(head).to_bytes(2, "little")


def answer(p, memory):
    cmd = p[0]
    addr = int.from_bytes(p[1:5], "little")
    if cmd == 0x3F and p[1:3] in (b"\xaa\xbb", b"\xcc\xdd"):
        return p[:3]
    if cmd == 0x21:
        for a in range(addr, addr + int.from_bytes(p[5:9], "little")):
            memory.pop(a, None)
        return p[:5]
    if cmd == 0x11:
        for i, b in enumerate(p[7:7 + int.from_bytes(p[5:7], "little")]):
            memory[addr + i] = b
        return p[:7] + b"\x00"
    if cmd == 0x10:
        return p[:7] + bytes(memory.get(addr + i, 0xFF) for i in range(int.from_bytes(p[5:7], "little")))
    return bytes([cmd | 0x80])


def main(link):
    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    print("device on", link, "->", os.ttyname(slave), flush=True)
    memory, buf = {}, bytearray()
    try:
        while True:
            buf += os.read(master, 4096)
            while True:
                start = buf.find(b"\xa5\x5a")
                if start < 0:
                    del buf[:-1]
                    break
                del buf[:start]
                if len(buf) < 4:
                    break
                n = buf[2] | buf[3] << 8
                if len(buf) < n + 6:
                    break
                body, crc = bytes(buf[:n + 4]), buf[n + 4] | buf[n + 5] << 8
                del buf[:n + 6]
                if crc != crc16(body):
                    print("dropped a frame with a wrong CRC", flush=True)
                    continue
                reply = answer(body[4:], memory)
                print("cmd %02X -> %s" % (body[4], reply[:8].hex(" ")), flush=True)
                os.write(master, frame(reply))
    except KeyboardInterrupt:
        pass
    finally:
        os.remove(link)


if __name__ == "__main__":
    main(sys.argv[1])
