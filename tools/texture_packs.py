"""Installs texture packs and prepares the game data root that the game plays them with.

A texture pack is a folder of replacement files laid out like the extracted game data (.local/game).
Installed packs live in .local/texture-packs/<token>/. Like every tool the launcher runs through
LocalTools, it prints one JSON object and exits 0, or prints {"error": ...} and exits 1.

  texture_packs.py import --root ROOT --source FOLDER   -> {"token": token}
  texture_packs.py prepare --root ROOT --token TOKEN    -> {"game_root": path}
"""
import argparse
import hashlib
import json
import os
import re
import shutil
import sys
import tempfile

# Preferences.NormalizeExperience accepts only this form.
TOKEN = re.compile(r"^[a-z0-9][a-z0-9-]{0,47}-[0-9a-f]{16}$")


def files(folder):
    """The relative paths (with forward slashes) of every file below folder, sorted."""
    found = []
    for directory, _, names in os.walk(folder):
        for name in names:
            found.append(os.path.relpath(os.path.join(directory, name), folder).replace(os.sep, "/"))
    return sorted(found)


def digest(folder):
    """SHA-256 over the pack's relative paths and file contents."""
    total = hashlib.sha256()
    for relative in files(folder):
        content = hashlib.sha256()
        with open(os.path.join(folder, relative), "rb") as stream:
            for block in iter(lambda: stream.read(1 << 20), b""):
                content.update(block)
        total.update(relative.encode("utf-8") + b"\0" + content.digest())
    return total.hexdigest()


def import_pack(root, source):
    if not os.path.isdir(source):
        raise ValueError("The texture pack folder was not found: " + source)
    if not files(source):
        raise ValueError("The texture pack folder is empty: " + source)
    name = re.sub(r"[^a-z0-9-]+", "-", os.path.basename(os.path.normpath(source)).lower()).strip("-")[:48] or "pack"
    value = digest(source)
    token = name + "-" + value[:16]
    packs = os.path.join(root, ".local", "texture-packs")
    target = os.path.join(packs, token)
    # An identical pack already installed is kept as it is.
    if os.path.isdir(target) and digest(target) == value:
        return {"token": token}
    os.makedirs(packs, exist_ok=True)
    # The copy is finished beside the packs first, so a pack is never listed half-copied.
    partial = tempfile.mkdtemp(prefix=".partial-", dir=packs)
    try:
        shutil.copytree(source, os.path.join(partial, "pack"))
        if os.path.isdir(target):
            shutil.rmtree(target)
        os.rename(os.path.join(partial, "pack"), target)
    finally:
        shutil.rmtree(partial, ignore_errors=True)
    return {"token": token}


def place(source, target):
    """Hard links source at target where the file system allows, else copies it."""
    try:
        os.link(source, target)
    except OSError:
        shutil.copy2(source, target)


def prepare(root, token):
    if not TOKEN.match(token or ""):
        raise ValueError("Invalid texture pack: " + str(token))
    pack = os.path.join(root, ".local", "texture-packs", token)
    if not os.path.isdir(pack):
        raise ValueError("The texture pack is not installed. Choose it again in Settings → Textures.")
    game = os.path.join(root, ".local", "game")
    if not os.path.isdir(game):
        raise ValueError("Build your game first: its game data is missing.")
    runtime = os.path.join(root, ".local", "runtime")
    target = os.path.join(runtime, "textures-" + token)
    if os.path.isdir(target):
        shutil.rmtree(target)
    for folder, replace in ((game, False), (pack, True)):
        for relative in files(folder):
            destination = os.path.join(target, relative)
            os.makedirs(os.path.dirname(destination), exist_ok=True)
            # A pack file takes the place of the game's link, never writing through it.
            if replace and os.path.lexists(destination):
                os.remove(destination)
            place(os.path.join(folder, relative), destination)
    return {"game_root": target}


def main(arguments):
    parser = argparse.ArgumentParser(description="Install and prepare texture packs.")
    commands = parser.add_subparsers(dest="command", required=True)
    add = commands.add_parser("import")
    add.add_argument("--root", required=True)
    add.add_argument("--source", required=True)
    use = commands.add_parser("prepare")
    use.add_argument("--root", required=True)
    use.add_argument("--token", required=True)
    options = parser.parse_args(arguments)
    try:
        if options.command == "import":
            result = import_pack(options.root, options.source)
        else:
            result = prepare(options.root, options.token)
    except (OSError, ValueError) as error:
        print(json.dumps({"error": str(error)}))
        return 1
    print(json.dumps(result))
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
