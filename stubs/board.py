#!/usr/bin/env python3
"""Stand-in for the board: an Arduino running the firmware that DALVOLIO.Arduino talks to.

It opens a pseudo-terminal and prints the slave's path, the port name that Connect takes, as
its first line. Like the firmware's loop it sends its status line, ended by \\r\\n, about every
100 ms. The first argument sets that line (with none, every field reads 0) and each line read
on standard input replaces it. Every line received on the port is printed, one a line.
It runs until it is killed.
"""
import os
import sys
import threading
import time
import tty

status = sys.argv[1] if len(sys.argv) > 1 else "A0B0C0D0E0@F0$G0%H0#P0&Q0*R0!"

master, slave = os.openpty()
tty.setraw(slave)
print(os.ttyname(slave), flush=True)


def send_status():
    while True:
        os.write(master, (status + "\r\n").encode())
        time.sleep(0.1)


def print_commands():
    received = b""
    while True:
        received += os.read(master, 1024)
        *frames, received = received.split(b"\n")
        for frame in frames:
            print(frame.rstrip(b"\r").decode(errors="replace"), flush=True)


threading.Thread(target=send_status, daemon=True).start()
threading.Thread(target=print_commands, daemon=True).start()
for line in sys.stdin:
    status = line.rstrip("\r\n")
threading.Event().wait()
