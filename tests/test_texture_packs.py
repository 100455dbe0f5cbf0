"""Tests of tools/texture_packs.py through its command line, as LocalTools runs it."""
import json
import os
import subprocess
import sys
import tempfile
import unittest

TOOL = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "tools", "texture_packs.py")


def write(path, text):
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "w") as stream:
        stream.write(text)


def read(path):
    with open(path) as stream:
        return stream.read()


class TexturePackTests(unittest.TestCase):
    def setUp(self):
        folder = tempfile.TemporaryDirectory()
        self.addCleanup(folder.cleanup)
        self.folder = folder.name
        self.root = os.path.join(self.folder, "kit")
        write(os.path.join(self.root, ".local", "game", "textures", "hero.dds"), "original hero")
        write(os.path.join(self.root, ".local", "game", "textures", "sky.dds"), "original sky")
        self.pack = os.path.join(self.folder, "HD Heroes!")
        write(os.path.join(self.pack, "textures", "hero.dds"), "sharper hero")

    def run_tool(self, *arguments):
        done = subprocess.run([sys.executable, TOOL, *arguments], capture_output=True, text=True)
        return done.returncode, json.loads(done.stdout)

    def test_import_gives_a_stable_token_of_the_launchers_form(self):
        code, first = self.run_tool("import", "--root", self.root, "--source", self.pack)
        self.assertEqual(code, 0)
        self.assertRegex(first["token"], r"^hd-heroes-[0-9a-f]{16}$")
        self.assertEqual(self.run_tool("import", "--root", self.root, "--source", self.pack)[1], first)
        write(os.path.join(self.pack, "textures", "hero.dds"), "another hero")
        self.assertNotEqual(self.run_tool("import", "--root", self.root, "--source", self.pack)[1], first)

    def test_import_refuses_a_missing_or_empty_folder(self):
        empty = os.path.join(self.folder, "empty")
        os.makedirs(empty)
        for source in (empty, os.path.join(self.folder, "missing")):
            code, result = self.run_tool("import", "--root", self.root, "--source", source)
            self.assertEqual(code, 1)
            self.assertIn("error", result)

    def test_prepare_lays_the_pack_over_the_game_and_keeps_the_original(self):
        token = self.run_tool("import", "--root", self.root, "--source", self.pack)[1]["token"]
        code, result = self.run_tool("prepare", "--root", self.root, "--token", token)
        self.assertEqual(code, 0)
        game_root = result["game_root"]
        self.assertTrue(game_root.startswith(os.path.join(self.root, ".local", "runtime")))
        self.assertEqual(read(os.path.join(game_root, "textures", "hero.dds")), "sharper hero")
        self.assertEqual(read(os.path.join(game_root, "textures", "sky.dds")), "original sky")
        self.assertEqual(read(os.path.join(self.root, ".local", "game", "textures", "hero.dds")), "original hero")

    def test_prepare_refuses_a_bad_token_an_unknown_pack_and_a_missing_game(self):
        token = self.run_tool("import", "--root", self.root, "--source", self.pack)[1]["token"]
        for bad in ("../escape-0123456789abcdef", "hd-heroes-0123456789abcdef"):
            code, result = self.run_tool("prepare", "--root", self.root, "--token", bad)
            self.assertEqual(code, 1)
            self.assertIn("error", result)
        os.rename(os.path.join(self.root, ".local", "game"), os.path.join(self.folder, "moved"))
        code, result = self.run_tool("prepare", "--root", self.root, "--token", token)
        self.assertEqual(code, 1)
        self.assertIn("Build your game", result["error"])


if __name__ == "__main__":
    unittest.main()
