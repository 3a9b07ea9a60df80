#!/usr/bin/env python3
# Packs the stand-in engine's build output the way the exe carries the real native engine:
# engine.lzma (5 LZMA property bytes, 8-byte little-endian decoded length, data) holding a zip
# of the engine folder, padded with one stored entry of zeros up to the 20,000,000-byte floor
# that LiteInstallation.Verify checks, and engine-build.json {"Sha256": hex of the decoded bytes}.
# Usage: pack.py ENGINE_OUTPUT_FOLDER DESTINATION_FOLDER
import hashlib, io, json, lzma, os, struct, sys, zipfile

FLOOR = 20_000_000
PADDING = ".padding"  # LiteNativeEngineDeployment skips this entry when it unpacks.
STAMP = (2024, 1, 1, 0, 0, 0)  # fixed times keep the payload hash stable across rebuilds


def archive(source, padding):
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as zip:
        for root, folders, files in os.walk(source):
            folders.sort()
            for name in sorted(files):
                path = os.path.join(root, name)
                with open(path, "rb") as file:
                    zip.writestr(zipfile.ZipInfo(os.path.relpath(path, source).replace(os.sep, "/"), STAMP), file.read(), zipfile.ZIP_DEFLATED)
        if padding:
            zip.writestr(zipfile.ZipInfo(PADDING, STAMP), bytes(padding), zipfile.ZIP_STORED)
    return buffer.getvalue()


def main(source, destination):
    data = archive(source, 0)
    # The padding entry adds its headers too, so the size is topped up until it clears the floor.
    padding = max(0, FLOOR - len(data))
    while len(data) < FLOOR:
        data = archive(source, padding)
        padding += FLOOR - len(data)
    packed = bytearray(lzma.compress(data, format=lzma.FORMAT_ALONE))
    # FORMAT_ALONE writes "unknown size" (all ones) in bytes 5..12; Verify reads the real length there.
    packed[5:13] = struct.pack("<q", len(data))
    os.makedirs(destination, exist_ok=True)
    with open(os.path.join(destination, "engine.lzma"), "wb") as file:
        file.write(packed)
    with open(os.path.join(destination, "engine-build.json"), "w") as file:
        json.dump({"Sha256": hashlib.sha256(data).hexdigest().upper()}, file)
    print("engine payload: %d bytes decoded, %d packed" % (len(data), len(packed)))


if __name__ == "__main__":
    main(sys.argv[1], sys.argv[2])
