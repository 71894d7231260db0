#!/usr/bin/env python3
"""Stand-in for the bench current meter on a serial port: a pseudo-terminal, linked at LINK, that takes
CONF:CURR:DC, RANGE n and MEAS?. MEAS? answers, in amperes, the board file's current_range_n for the
range last set. Usage: meter.py BOARD_FILE LINK"""
import os
import pty
import sys
import tty

board_file, link = sys.argv[1], sys.argv[2]
master, slave = pty.openpty()
tty.setraw(slave)
if os.path.lexists(link):
    os.remove(link)
os.symlink(os.ttyname(slave), link)

current_range = '5'
pending = b''
while True:
    pending += os.read(master, 1024)
    *lines, pending = pending.split(b'\n')
    for line in lines:
        command = line.decode().strip()
        if command.startswith('RANGE '):
            current_range = command[len('RANGE '):]
        elif command == 'MEAS?':
            with open(board_file) as f:
                board = dict(l.strip().split('=', 1) for l in f if '=' in l and not l.startswith('#'))
            key = 'current_range_' + current_range
            if key in board:
                os.write(master, (board[key] + '\r\n').encode())
