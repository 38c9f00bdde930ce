# Desk stand-in: a show control desk is a server that commands the remote, so here it is a plain
# UDP peer. Each line typed is sent as one datagram from DESK:7100 to REMOTE:7100, and each datagram
# that comes back is printed, one a line.
import socket
import sys
import threading

desk, remote = sys.argv[1], sys.argv[2]
udp = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
udp.bind((desk, 7100))


def listen():
    while True:
        data, sender = udp.recvfrom(65535)
        print(data.decode('utf-8', 'replace'), flush=True)


threading.Thread(target=listen, daemon=True).start()
for line in sys.stdin:
    udp.sendto(line.rstrip('\n').encode('utf-8'), (remote, 7100))
