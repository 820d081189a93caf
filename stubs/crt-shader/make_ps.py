#!/usr/bin/env python3
"""Writes CrtEffect.ps: a stand-in for the compiled CRT pixel shader of the Windows port.

No package registry serves a compiler for WPF's ps_2_0/ps_3_0 shaders that runs here, so this is a
pass-through pixel shader written straight as its Direct3D 9 shader bytecode:

    ps_2_0
    dcl t0.xy           ; texture coordinate of the pixel
    dcl_2d s0           ; sampler 0, the effect's Input (the terminal canvas)
    texld r0, t0, s0
    mov oC0, r0         ; the input pixel, unchanged

The effect's constant registers c0-c22 (CrtShaderEffect.cs) are still set; this shader reads none of
them, so the terminal shows flat until a real compiled CrtEffect.ps takes this file's place.
Run: python3 make_ps.py  (writes CrtEffect.ps beside this script)
"""
import os
import struct

TOKENS = [
    0xFFFF0200,                          # ps_2_0
    0x0200001F, 0x80000000, 0xB0030000,  # dcl t0.xy
    0x0200001F, 0x90000000, 0xA00F0800,  # dcl_2d s0
    0x03000042, 0x800F0000, 0xB0E40000, 0xA0E40800,  # texld r0, t0, s0
    0x02000001, 0x800F0800, 0x80E40000,  # mov oC0, r0
    0x0000FFFF,                          # end
]

out = os.path.join(os.path.dirname(os.path.abspath(__file__)), "CrtEffect.ps")
with open(out, "wb") as f:
    f.write(struct.pack("<%dI" % len(TOKENS), *TOKENS))
