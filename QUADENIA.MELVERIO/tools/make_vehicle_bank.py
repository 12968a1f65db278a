#!/usr/bin/env python3
"""Writes the plug-in's car bank (VehicleBank.cs, "SPTCAR1"): one plain car under the model id that
Resources/Prefabs/satari-ferrari.json places. A box body, four box wheels (wheel-fl::tire, ... wheel-rr::tire),
a headlight and a taillight part; vehicle.json with the wheels, cockpit, steering wheel and seats;
lamps.json with the two lamps. The bank is read from <plugins>/SPTVFX/vehicles.bin, beside Models/.
Usage: python3 make_vehicle_bank.py [OUT]   (default: ../Resources/Vehicles/vehicles.bin)"""
import hashlib, json, os, struct, sys

HERE = os.path.dirname(os.path.abspath(__file__))
out = sys.argv[1] if len(sys.argv) > 1 else os.path.join(HERE, '..', 'Resources', 'Vehicles', 'vehicles.bin')
ID, NAME = 'ferrari-308-gts-1986', 'Satari Ferrari'
RADIUS = 0.32
WHEELS = {'fl': (-0.78, 1.35), 'fr': (0.78, 1.35), 'rl': (-0.78, -1.35), 'rr': (0.78, -1.35)}

def box(lo, hi):
    """24 vertices (position, flat normal) and 36 indices of an axis-aligned box."""
    vertices, indices = [], []
    for axis in range(3):
        for sign in (-1, 1):
            u, v = [a for a in range(3) if a != axis]
            base = len(vertices)
            for du, dv in ((0, 0), (1, 0), (1, 1), (0, 1)):
                p = [0.0] * 3
                p[axis] = hi[axis] if sign > 0 else lo[axis]
                p[u] = hi[u] if du else lo[u]
                p[v] = hi[v] if dv else lo[v]
                n = [0.0] * 3
                n[axis] = float(sign)
                vertices.append(p + n)
            quad = (0, 1, 2, 0, 2, 3) if (sign > 0) == (axis != 1) else (0, 2, 1, 0, 3, 2)
            indices += [base + i for i in quad]
    return vertices, indices

# Parts: name, colour, box. The car faces +Z; its tyres touch y = 0.
parts = [('body', (0.55, 0.05, 0.04, 1), box((-0.9, 0.3, -2.2), (0.9, 1.25, 2.2)))]
for wheel, (x, z) in WHEELS.items():
    parts.append(('wheel-' + wheel + '::tire', (0.05, 0.05, 0.05, 1), box((x - 0.12, 0, z - RADIUS), (x + 0.12, 2 * RADIUS, z + RADIUS))))
parts.append(('headlight', (1, 1, 0.95, 1), box((-0.75, 0.75, 2.2), (0.75, 0.9, 2.24))))
parts.append(('taillight', (0.8, 0.02, 0.02, 1), box((-0.75, 0.8, -2.24), (0.75, 0.95, -2.2))))

# SPTMDL1: part count, then per part its name, colour, metallic, smoothness, counts, vertices, indices.
mesh = b'SPTMDL1\0' + struct.pack('<i', len(parts))
for name, color, (vertices, indices) in parts:
    mesh += struct.pack('<i', len(name)) + name.encode() + struct.pack('<6f', *color, 0.3, 0.5)
    mesh += struct.pack('<2i', len(vertices), len(indices))
    mesh += b''.join(struct.pack('<6f', *v) for v in vertices) + struct.pack('<%di' % len(indices), *indices)

def vec(x, y, z):
    return {'X': x, 'Y': y, 'Z': z}

vehicle = {
    'FormatVersion': 1,
    'Wheels': [{'Id': w, 'Center': vec(x, RADIUS, z), 'Axis': vec(1, 0, 0), 'Radius': RADIUS, 'Steering': z > 0}
               for w, (x, z) in WHEELS.items()],
    'Cockpit': vec(-0.35, 1.0, 0.1),
    'SteeringWheel': {'Center': vec(-0.35, 1.05, 0.55), 'Axis': vec(0, 0.447214, -0.894427), 'Ratio': 14},
    'Driver': {'Seat': vec(-0.35, 0.45, 0.02), 'WheelCenter': vec(-0.35, 1.05, 0.55),
               'Passengers': [{'Id': 'front', 'Name': 'Front passenger', 'Position': vec(0.35, 0.45, 0.02)}]},
}
lamps = {'Lamps': [
    {'Part': 'headlight', 'Centers': [vec(-0.6, 0.82, 2.24), vec(0.6, 0.82, 2.24)],
     'Settings': {'Kind': 'Headlight', 'Color': vec(1, 0.94, 0.82), 'Glow': 4, 'Beam': 3, 'Range': 40, 'Angle': 70, 'AimDown': 3}},
    {'Part': 'taillight', 'Centers': [vec(-0.6, 0.88, -2.24), vec(0.6, 0.88, -2.24)],
     'Settings': {'Kind': 'Taillight', 'Color': vec(1, 0.015, 0.008), 'Glow': 3, 'Beam': 0.4, 'Range': 6, 'Angle': 120, 'AimDown': 0, 'BrakeBoost': 3}},
]}
manifest = {'FormatVersion': 1, 'Id': ID, 'Name': NAME, 'Category': 'VEHICLES', 'MeshFile': 'model.sptmesh'}

def text(value):
    return json.dumps(value, indent=1).encode()

# The static mesh and the vehicle mesh are one blob.
blobs = [text(manifest), mesh, text(vehicle), text(lamps)]
files = [('model.json', 0), ('model.sptmesh', 1), ('vehicle.sptmesh', 1), ('vehicle.json', 2), ('lamps.json', 3)]
bank = b'SPTCAR1\0' + struct.pack('<2i', len(files), len(blobs))
for name, index in files:
    key = (ID + '/' + name).encode()
    bank += struct.pack('<i', len(key)) + key + struct.pack('<i', index)
offset = 0
for blob in blobs:
    # Offset, stored length, length, codec 0 (stored raw), SHA-256.
    bank += struct.pack('<q2iB', offset, len(blob), len(blob), 0) + hashlib.sha256(blob).digest()
    offset += len(blob)
bank += b''.join(blobs)
os.makedirs(os.path.dirname(os.path.abspath(out)), exist_ok=True)
with open(out, 'wb') as f:
    f.write(bank)
print('%s: %d bytes' % (os.path.normpath(out), len(bank)))
