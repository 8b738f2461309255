#!/usr/bin/env python3
"""A program for the plug-in's Python scanning (the PythonScanning* app settings of the host):
'grab WIDTH HEIGHT OUTPUT' writes a WIDTH x HEIGHT 8-bit grey TIFF (a diagonal ramp) to OUTPUT, the image that replaces
the microscope's grab; 'saved IMAGE' follows a grab: it notes the saved image in IMAGE.scanned."""
import struct
import sys


def write_tiff(path, width, height):
    pixels = bytes((x + y) % 256 for y in range(height) for x in range(width))
    tags = [(256, 4, width), (257, 4, height), (258, 3, 8), (259, 3, 1), (262, 3, 1), (273, 4, 8),
            (277, 3, 1), (278, 4, height), (279, 4, len(pixels))]
    ifd = struct.pack('<H', len(tags)) + b''.join(struct.pack('<HHII', tag, kind, 1, value) for tag, kind, value in tags)
    with open(path, 'wb') as f:
        f.write(b'II*\0' + struct.pack('<I', 8 + len(pixels)) + pixels + ifd + struct.pack('<I', 0))


if sys.argv[1] == 'grab':
    write_tiff(sys.argv[4], int(sys.argv[2]), int(sys.argv[3]))
else:
    with open(sys.argv[2] + '.scanned', 'w') as f:
        f.write('scanned after the grab\n')
