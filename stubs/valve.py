#!/usr/bin/python3
"""Stand-in for the proportional valve (both ProportionalValve classes): not a device model, a
setpoint, a present value and a table of parameters answered in the valve's binary frame on the
device end of a pseudo-terminal pair (4800 8N1).

Usage: /usr/bin/python3 stubs/valve.py PORT --sv N --pv N [--param NUM=VALUE ...]
A request is [length, function code, data...], length counting the whole request. A reply is
[count of the bytes after byte 0, function code, data..., sumL, sumH], the sum being the 16-bit
sum of all bytes before it. Reset (01h) sets setpoint and present value to 0; ReadParameter (0Dh),
ReadSV (2Fh) and ReadPV (3Fh) answer the value; an unknown parameter gets the error reply with
code 02, an unknown function code the error reply with code 00. Prints each request it takes.
"""
import argparse
import os
import tty

RESET, READ_PARAMETER, READ_SV, READ_PV = 0x01, 0x0D, 0x2F, 0x3F


def frame(*body):
    data = bytes([len(body) + 2]) + bytes(body)
    total = sum(data) & 0xFFFF
    return data + bytes([total & 0xFF, total >> 8])


def word(code, value):
    return frame(code, value & 0xFF, (value >> 8) & 0xFF)


def read_exact(fd, count):
    data = b""
    while len(data) < count:
        chunk = os.read(fd, count - len(data))
        if not chunk:
            raise EOFError
        data += chunk
    return data


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument("port")
    parser.add_argument("--sv", type=int, default=0)
    parser.add_argument("--pv", type=int, default=0)
    parser.add_argument("--param", action="append", default=[])
    args = parser.parse_args()
    state = {"sv": args.sv, "pv": args.pv}
    params = {int(k): int(v) for k, v in (p.split("=") for p in args.param)}

    fd = os.open(args.port, os.O_RDWR | os.O_NOCTTY)
    tty.setraw(fd)
    print("ready", flush=True)
    while True:
        length = read_exact(fd, 1)[0]
        if length < 2:
            continue
        request = read_exact(fd, length - 1)
        code = request[0]
        print("request", request.hex(), flush=True)
        if code == RESET:
            state["sv"] = state["pv"] = 0
            reply = frame(RESET)
        elif code == READ_PARAMETER and len(request) > 1 and request[1] in params:
            reply = word(code, params[request[1]])
        elif code == READ_PARAMETER:
            reply = frame(code | 0x80, 0x02)
        elif code == READ_SV:
            reply = word(code, state["sv"])
        elif code == READ_PV:
            reply = word(code, state["pv"])
        else:
            reply = frame(code | 0x80, 0x00)
        os.write(fd, reply)


if __name__ == "__main__":
    main()
