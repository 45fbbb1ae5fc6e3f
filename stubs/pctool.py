#!/usr/bin/env python3
"""Stand-in for the PC setting tool of SettingUnitConfig: sends one RM (unit information) or SM
(network setting) packet to UDP 50127 and prints the decoded answer received on UDP 50126.
Not the real tool. Run the unit with RESPONSE_ADDRESS=127.0.0.1 so that it answers here.

usage: pctool.py rm [--host H]
       pctool.py sm --ip A.B.C.D --mask A.B.C.D --gateway A.B.C.D --dns A.B.C.D --port N
                    --user U --password P [--mac HEX12] [--bad-sum] [--host H]
  sm asks rm first for the unit's MAC address unless --mac is given.
"""
import argparse
import base64
import hashlib
import os
import socket
import sys

TO_UNIT, FROM_UNIT, LENGTH = 50127, 50126, 256
ERRORS = {0x72: "accepted", 0x61: "setting failed", 0x70: "wrong user or password", 0: "none"}


def quad(text):
    return bytes(int(part) for part in text.split("."))


def seal(packet, bad_sum=False):
    packet[LENGTH - 1] = 0
    for byte in packet[:LENGTH - 1]:
        packet[LENGTH - 1] ^= byte
    if bad_sum:
        packet[LENGTH - 1] ^= 0xFF
    return bytes(packet)


def exchange(host, packet, timeout=5.0):
    receiver = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    receiver.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    receiver.bind(("", FROM_UNIT))
    receiver.settimeout(timeout)
    sender = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sender.sendto(packet, (host, TO_UNIT))
    try:
        answer, _ = receiver.recvfrom(LENGTH * 2)
        return answer
    except socket.timeout:
        return None
    finally:
        receiver.close()
        sender.close()


def show(answer):
    if answer is None:
        print("no answer")
        return
    ip = lambda at: ".".join(str(b) for b in answer[at:at + 4])
    print("answer %s%s error=0x%02x (%s)" % (chr(answer[0]), chr(answer[1]), answer[2], ERRORS.get(answer[2], "?")))
    print("mac=%s port=%d ip=%s mask=%s gateway=%s dns=%s" % (
        answer[8:14].hex().upper(), answer[14] * 256 + answer[15], ip(16), ip(20), ip(24), ip(28)))


def main(args):
    parser = argparse.ArgumentParser(description="PC setting tool stand-in")
    parser.add_argument("command", choices=["rm", "sm"])
    parser.add_argument("--host", default="127.0.0.1")
    for name in ("ip", "mask", "gateway", "dns", "user", "password", "mac"):
        parser.add_argument("--" + name)
    parser.add_argument("--port", type=int)
    parser.add_argument("--bad-sum", action="store_true")
    opts = parser.parse_args(args)

    if opts.command == "rm":
        answer = exchange(opts.host, seal(bytearray(b"RM" + bytes(LENGTH - 2)), opts.bad_sum))
        show(answer)
        return 0 if answer else 1

    mac = opts.mac
    if mac is None:
        info = exchange(opts.host, seal(bytearray(b"RM" + bytes(LENGTH - 2))))
        if info is None:
            print("no answer to rm")
            return 1
        mac = info[8:14].hex().upper()
    nonce = int.from_bytes(os.urandom(4), "big")
    digest = hashlib.sha1((opts.user + str(nonce) + opts.password + mac).encode()).digest()
    packet = bytearray(LENGTH)
    packet[0:2] = b"SM"
    packet[8:14] = bytes.fromhex(mac)
    packet[14:16] = opts.port.to_bytes(2, "big")
    packet[16:20] = quad(opts.ip)
    packet[20:24] = quad(opts.mask)
    packet[24:28] = quad(opts.gateway)
    packet[28:32] = quad(opts.dns)
    packet[32:32 + len(opts.user)] = opts.user.encode()
    packet[64:68] = nonce.to_bytes(4, "big")
    packet[68:96] = base64.b64encode(digest)
    answer = exchange(opts.host, seal(packet, opts.bad_sum))
    show(answer)
    return 0 if answer else 1


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
