#!/usr/bin/python3
"""Stand-in for the ML808GX dispenser: not a device model, a selected channel and each channel's
pressure and time, on the device end of a pseudo-terminal pair (9600 8N1).

Usage: /usr/bin/python3 stubs/dispenser.py PORT [DELAY]
ENQ (05h) gets ACK (06h). A frame STX, length (two hex digits), command, sum (two hex digits),
ETX whose length and sum follow ML808GX.FormatCommand is applied and answered STX "OK" ETX; a
bad frame gets no answer. EOT (04h) is taken silently. CH selects the channel, PH, DH and SC set
a channel's pressure (tenths) and time (ms); the other commands are only logged. After AH, the
host's next ACK gets a data frame, DELAY seconds (default 0) later, with the selected channel's
pressure in tenths at offsets 7-10 and its time in ms at offsets 13-16. Prints each command it
takes.
"""
import os
import sys
import time
import tty

STX, ETX, EOT, ENQ, ACK = 0x02, 0x03, 0x04, 0x05, 0x06


def format_command(command):
    body = "%02X" % len(command) + command
    return b"\x02" + (body + "%02X" % (-sum(body.encode()) & 0xFF)).encode() + b"\x03"


def parse(raw):
    """The command of a frame's content (between STX and ETX), or None for a bad frame."""
    try:
        text = raw.decode("ascii")
        length = int(text[:2], 16)
        command = text[2:-2]
        good = len(command) == length and (sum(raw[:-2]) + int(text[-2:], 16)) & 0xFF == 0
    except ValueError:
        return None
    return command if good else None


def main():
    fd = os.open(sys.argv[1], os.O_RDWR | os.O_NOCTTY)
    tty.setraw(fd)
    channel, pressure, time_ms = 0, {}, {}
    status_pending = False
    delay = float(sys.argv[2]) if len(sys.argv) > 2 else 0
    print("ready", flush=True)
    while True:
        byte = os.read(fd, 1)[0]
        if byte == ENQ:
            os.write(fd, bytes([ACK]))
        elif byte == ACK and status_pending:
            status_pending = False
            time.sleep(delay)
            data = "D0PH%04dDH%04d" % (pressure.get(channel, 0), time_ms.get(channel, 0))
            os.write(fd, format_command(data))
        elif byte == STX:
            raw = b""
            while not raw.endswith(b"\x03"):
                raw += os.read(fd, 1)
            command = parse(raw[:-1])
            if command is None:
                print("bad frame", raw[:-1], flush=True)
                continue
            print("command", command, flush=True)
            fields = command[2:].split(":")
            if command.startswith("CH"):
                channel = int(fields[0])
            elif command.startswith("PH"):
                pressure[int(fields[0])] = int(fields[1])
            elif command.startswith("DH"):
                time_ms[int(fields[0])] = int(fields[1])
            elif command.startswith("SC"):
                pressure[int(fields[0])], time_ms[int(fields[0])] = int(fields[1]), int(fields[2])
            status_pending = command == "AH"
            os.write(fd, b"\x02OK\x03")
        elif byte == EOT:
            print("EOT", flush=True)


if __name__ == "__main__":
    main()
