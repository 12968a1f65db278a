#!/usr/bin/env python3
"""Writes the inputs of `SPTVFX.ModelImporter.exe --fbx-morph-checks DIR` into DIR:
a Maya-style ASCII FBX 7.7 blend-shape cube, a Blender-style binary FBX 7.4 cube whose one
masked blend shape is animated, and OBJ snapshots of that cube at frames 5, 15 and 25."""
import struct, sys, os

out = sys.argv[1] if len(sys.argv) > 1 else '.'
os.makedirs(out, exist_ok=True)

# A unit cube from (-1,0,-1) to (1,2,1): eight control points, six quads.
CUBE = [(-1, 0, -1), (1, 0, -1), (1, 0, 1), (-1, 0, 1), (-1, 2, -1), (1, 2, -1), (1, 2, 1), (-1, 2, 1)]
QUADS = [(0, 3, 2, 1), (4, 5, 6, 7), (0, 1, 5, 4), (1, 2, 6, 5), (2, 3, 7, 6), (3, 0, 4, 7)]
POLY = [i for q in QUADS for i in q[:3] + (-q[3] - 1,)]
FLAT = [c for p in CUBE for c in p]

def fmt(values):
    return ','.join(('%d' % v) if isinstance(v, int) else repr(float(v)) for v in values)

# ---------------------------------------------------------------- Maya ASCII blend-shape cube
# TopH moves the top face along X, TopV raises it; both channels are full strength by default.
maya = '''; FBX 7.7.0 project file
; ----------------------------------------------------

FBXHeaderExtension:  {
	FBXHeaderVersion: 1003
	FBXVersion: 7700
	Creator: "fixture writer"
}
GlobalSettings:  {
	Version: 1000
	Properties70:  {
		P: "UpAxis", "int", "Integer", "",1
		P: "UpAxisSign", "int", "Integer", "",1
		P: "FrontAxis", "int", "Integer", "",2
		P: "FrontAxisSign", "int", "Integer", "",1
		P: "CoordAxis", "int", "Integer", "",0
		P: "CoordAxisSign", "int", "Integer", "",1
		P: "UnitScaleFactor", "double", "Number", "",1
		P: "TimeMode", "enum", "", "",11
	}
}
Objects:  {
	Geometry: 1000001, "Geometry::blendCube", "Mesh" {
		Vertices: *%d {
			a: %s
		} 
		PolygonVertexIndex: *%d {
			a: %s
		} 
		GeometryVersion: 124
	}
	Model: 1000002, "Model::blendCube", "Mesh" {
		Version: 232
		Properties70:  {
			P: "DefaultAttributeIndex", "int", "Integer", "",0
		}
		Shading: T
		Culling: "CullingOff"
	}
	Deformer: 1000003, "Deformer::blendShape1", "BlendShape" {
		Version: 100
	}
	Deformer: 2111027940448, "SubDeformer::blendShape1.TopH", "BlendShapeChannel" {
		Version: 100
		DeformPercent: 100
		FullWeights: *1 {
			a: 100
		} 
		Properties70:  {
			P: "DeformPercent", "Number", "", "A+",100
		}
	}
	Deformer: 2111027942368, "SubDeformer::blendShape1.TopV", "BlendShapeChannel" {
		Version: 100
		DeformPercent: 100
		FullWeights: *1 {
			a: 100
		} 
		Properties70:  {
			P: "DeformPercent", "Number", "", "A+",100
		}
	}
	Geometry: 2111026656256, "Geometry::TopH", "Shape" {
		Version: 100
		Indexes: *4 {
			a: 4,5,6,7
		} 
		Vertices: *12 {
			a: 0.5,0,0,0.5,0,0,0.5,0,0,0.5,0,0
		} 
		Normals: *12 {
			a: 0,0,0,0,0,0,0,0,0,0,0,0
		} 
	}
	Geometry: 2111026656257, "Geometry::TopV", "Shape" {
		Version: 100
		Indexes: *4 {
			a: 4,5,6,7
		} 
		Vertices: *12 {
			a: 0,0.5,0,0,0.5,0,0,0.5,0,0,0.5,0
		} 
		Normals: *12 {
			a: 0,0,0,0,0,0,0,0,0,0,0,0
		} 
	}
}
Connections:  {
	C: "OO",1000002,0
	C: "OO",1000001,1000002
	C: "OO",1000003,1000001
	C: "OO",2111027940448,1000003
	C: "OO",2111027942368,1000003
	C: "OO",2111026656256,2111027940448
	C: "OO",2111026656257,2111027942368
}
''' % (len(FLAT), fmt(FLAT), len(POLY), fmt(POLY))
with open(os.path.join(out, 'maya_blend_shape_cube_7700_ascii.fbx'), 'w', newline='\n') as f:
    f.write(maya)

# ---------------------------------------------------------------- Blender binary animated cube
# One shape "Key 1" moves the top corners by (0.5, 1, 0); its FullWeights mask halves corners 5
# and 7. The weight is 0 by default and keyed 0% at frame 1, 100% at frame 5, 0% at frame 15 and
# 60% at frame 25 (24 frames per second).
SHAPE_INDEXES = [4, 5, 6, 7]
SHAPE_DELTA = (0.5, 1.0, 0.0)
MASK = [100.0, 50.0, 100.0, 50.0]
KEYS = [(1, 0.0), (5, 100.0), (15, 0.0), (25, 60.0)]
KTIME = 46186158000 // 24

def prop(kind, value):
    if kind == 'S':
        data = value.encode('utf-8') if isinstance(value, str) else value
        return b'S' + struct.pack('<I', len(data)) + data
    if kind in 'ILDFYC':
        code = {'I': '<i', 'L': '<q', 'D': '<d', 'F': '<f', 'Y': '<h', 'C': '<B'}[kind]
        return kind.encode() + struct.pack(code, value)
    code = {'d': 'd', 'f': 'f', 'i': 'i', 'l': 'q'}[kind]
    raw = struct.pack('<%d%s' % (len(value), code), *value)
    return kind.encode() + struct.pack('<III', len(value), 0, len(raw)) + raw

NULL = b'\0' * 13

def record(offset, name, props=(), children=None):
    """One binary record starting at file offset; 32-bit header words (FBX 7.4)."""
    body = b''.join(prop(k, v) for k, v in props)
    head = 13 + len(name)
    kids = b''
    if children is not None:
        cursor = offset + head + len(body)
        for child in children:
            data = record(cursor, *child)
            kids += data
            cursor += len(data)
        kids += NULL
    end = offset + head + len(body) + len(kids)
    return struct.pack('<IIIB', end, len(props), len(body), len(name)) + name.encode() + body + kids

def P(*values):
    return ('P', [('S', values[0]), ('S', values[1]), ('S', values[2]), ('S', values[3])] + list(values[4:]))

def sep(name, kind):  # object name with the binary "\x00\x01" class separator
    return name.encode() + b'\x00\x01' + kind.encode()

stop = KEYS[-1][0] * KTIME
top = [
    ('FBXHeaderExtension', [], [('FBXHeaderVersion', [('I', 1003)]), ('FBXVersion', [('I', 7400)]), ('Creator', [('S', 'fixture writer')])]),
    ('GlobalSettings', [], [('Version', [('I', 1000)]), ('Properties70', [], [
        P('UpAxis', 'int', 'Integer', '', ('I', 1)), P('UpAxisSign', 'int', 'Integer', '', ('I', 1)),
        P('FrontAxis', 'int', 'Integer', '', ('I', 2)), P('FrontAxisSign', 'int', 'Integer', '', ('I', 1)),
        P('CoordAxis', 'int', 'Integer', '', ('I', 0)), P('CoordAxisSign', 'int', 'Integer', '', ('I', 1)),
        P('UnitScaleFactor', 'double', 'Number', '', ('D', 100.0)),
        P('OriginalUnitScaleFactor', 'double', 'Number', '', ('D', 100.0)),
        P('TimeMode', 'enum', '', '', ('I', 11))])]),
    ('Objects', [], [
        ('Geometry', [('L', 2001), ('S', sep('Cube', 'Geometry')), ('S', 'Mesh')], [
            ('Vertices', [('d', [float(v) for v in FLAT])]), ('PolygonVertexIndex', [('i', POLY)]), ('GeometryVersion', [('I', 124)])]),
        ('Model', [('L', 2002), ('S', sep('Cube', 'Model')), ('S', 'Mesh')], [('Version', [('I', 232)])]),
        ('Deformer', [('L', 2003), ('S', sep('Key', 'Deformer')), ('S', 'BlendShape')], [('Version', [('I', 100)])]),
        ('Deformer', [('L', 2004), ('S', sep('Key 1', 'SubDeformer')), ('S', 'BlendShapeChannel')], [
            ('Version', [('I', 100)]), ('DeformPercent', [('D', 0.0)]), ('FullWeights', [('d', MASK)]),
            ('Properties70', [], [P('DeformPercent', 'Number', '', 'A+', ('D', 0.0))])]),
        ('Geometry', [('L', 2005), ('S', sep('Key 1', 'Geometry')), ('S', 'Shape')], [
            ('Version', [('I', 100)]), ('Indexes', [('i', SHAPE_INDEXES)]),
            ('Vertices', [('d', [c for _ in SHAPE_INDEXES for c in SHAPE_DELTA])]),
            ('Normals', [('d', [0.0] * 3 * len(SHAPE_INDEXES))])]),
        ('AnimationStack', [('L', 2006), ('S', sep('Key Action', 'AnimStack')), ('S', '')], [('Properties70', [], [
            P('LocalStart', 'KTime', 'Time', '', ('L', 0)), P('LocalStop', 'KTime', 'Time', '', ('L', stop)),
            P('ReferenceStart', 'KTime', 'Time', '', ('L', 0)), P('ReferenceStop', 'KTime', 'Time', '', ('L', stop))])]),
        ('AnimationLayer', [('L', 2007), ('S', sep('Layer', 'AnimLayer')), ('S', '')], []),
        ('AnimationCurveNode', [('L', 2008), ('S', sep('DeformPercent', 'AnimCurveNode')), ('S', '')], [('Properties70', [], [
            P('d|DeformPercent', 'Number', '', 'A', ('D', 0.0))])]),
        ('AnimationCurve', [('L', 2009), ('S', sep('', 'AnimCurve')), ('S', '')], [
            ('Default', [('D', 0.0)]), ('KeyVer', [('I', 4009)]),
            ('KeyTime', [('l', [f * KTIME for f, _ in KEYS])]), ('KeyValueFloat', [('f', [w for _, w in KEYS])]),
            ('KeyAttrFlags', [('i', [24836])]), ('KeyAttrDataFloat', [('f', [0.0, 0.0, 0.0, 0.0])]),
            ('KeyAttrRefCount', [('i', [len(KEYS)])])]),
    ]),
    ('Connections', [], [
        ('C', [('S', 'OO'), ('L', 2002), ('L', 0)]), ('C', [('S', 'OO'), ('L', 2001), ('L', 2002)]),
        ('C', [('S', 'OO'), ('L', 2003), ('L', 2001)]), ('C', [('S', 'OO'), ('L', 2004), ('L', 2003)]),
        ('C', [('S', 'OO'), ('L', 2005), ('L', 2004)]), ('C', [('S', 'OO'), ('L', 2007), ('L', 2006)]),
        ('C', [('S', 'OO'), ('L', 2008), ('L', 2007)]),
        ('C', [('S', 'OP'), ('L', 2008), ('L', 2004), ('S', 'DeformPercent')]),
        ('C', [('S', 'OP'), ('L', 2009), ('L', 2008), ('S', 'd|DeformPercent')])]),
]
data = bytearray(b'Kaydara FBX Binary  \x00\x1a\x00' + struct.pack('<I', 7400))
for item in top:
    name, props = item[0], item[1]
    children = item[2] if len(item) > 2 else None
    data += record(len(data), name, props, children)
data += NULL + b'\0' * 16 + struct.pack('<I', 7400) + b'\0' * 120
with open(os.path.join(out, 'blender440_shape_weight_anim_7400_binary.fbx'), 'wb') as f:
    f.write(bytes(data))

def weight(frame):
    for (f0, w0), (f1, w1) in zip(KEYS, KEYS[1:]):
        if f0 <= frame <= f1:
            return (w0 + (w1 - w0) * (frame - f0) / (f1 - f0)) / 100.0
    return KEYS[-1][1] / 100.0

for frame in (5, 15, 25):
    w = weight(frame)
    with open(os.path.join(out, 'blender440_shape_weight_anim_%d.obj' % frame), 'w', newline='\n') as f:
        f.write('# cube at frame %d, shape weight %g\n' % (frame, w))
        for i, p in enumerate(CUBE):
            k = SHAPE_INDEXES.index(i) if i in SHAPE_INDEXES else -1
            m = MASK[k] / 100.0 if k >= 0 else 0.0
            f.write('v %.6f %.6f %.6f\n' % tuple(p[c] + (w * m * SHAPE_DELTA[c] if k >= 0 else 0) for c in range(3)))
        for q in QUADS:
            f.write('f %d %d %d %d\n' % tuple(i + 1 for i in q))
