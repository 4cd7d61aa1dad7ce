#!/usr/bin/env python3
"""Makes PrineNia.KDicom/dic.bin, the data dictionary KDicomQuery reads, from DCMTK's text
dictionary (Debian package libdcmtk17: /usr/share/libdcmtk17/dicom.dic).

Usage: python3 tools/make_dic_bin.py [dicom.dic] [dic.bin]

Layout (little endian): int32 count, then per entry 148 bytes: group, element (uint16 each),
mask group, mask element (uint16 each; the bits that must match, so a repeating group
6000-60FF gives FF00), 128-byte zero-padded name, 4-byte zero-padded VR, int32 min VM,
int32 max VM (-1 for "n").
"""
import re, struct, sys

src = sys.argv[1] if len(sys.argv) > 1 else '/usr/share/libdcmtk17/dicom.dic'
dst = sys.argv[2] if len(sys.argv) > 2 else 'dic.bin'
# DCMTK pseudo-VRs mapped to the real VR used when the choice is open.
PSEUDO = {'xs': 'US', 'ox': 'OW', 'px': 'OW', 'lt': 'OW', 'up': 'UL', 'na': 'UN'}
PART = re.compile(r'^([0-9A-Fa-f]{4})(?:-([0-9A-Fa-f]{4}))?$')

def part(text):
    m = PART.match(text)
    if not m:
        return None  # "-o-"/"-u-" private catch-alls are left out
    lo = int(m.group(1), 16)
    hi = int(m.group(2), 16) if m.group(2) else lo
    return lo, 0xFFFF & ~(lo ^ hi)

def vm(text):
    lo, _, hi = text.partition('-')
    low = int(lo)
    if not hi:
        return low, low
    return low, -1 if hi.endswith('n') else int(hi)

records = []
for line in open(src, encoding='latin-1'):
    if not line.strip() or line.startswith('#'):
        continue
    fields = line.rstrip('\n').split('\t')
    tag, vr, name, mult = fields[0], fields[1], fields[2], fields[3]
    g, e = tag.strip('()').split(',')
    g, e = part(g), part(e)
    if g is None or e is None:
        continue
    vr = PSEUDO.get(vr, vr)
    lo, hi = vm(mult)
    records.append(struct.pack('<HHHH128s4sii', g[0], e[0], g[1], e[1],
                               name.encode('ascii')[:127], vr.encode('ascii'), lo, hi))

with open(dst, 'wb') as out:
    out.write(struct.pack('<i', len(records)))
    out.writelines(records)
print(f'{dst}: {len(records)} entries')
