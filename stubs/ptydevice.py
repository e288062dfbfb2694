"""Runs a stand-in device on a pseudo-terminal linked as the given /dev/ttyUSBn (made as root), so
that the program lists it: every read goes to receive, and what it gives back is written to the
port. The link goes away when the process ends on SIGTERM."""
import os, signal, sys, tty


def serve(link, receive):
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    signal.signal(signal.SIGTERM, lambda *a: sys.exit(0))
    try:
        while True:
            answer = receive(os.read(master, 65536))
            if answer:
                os.write(master, answer)
    finally:
        os.remove(link)
