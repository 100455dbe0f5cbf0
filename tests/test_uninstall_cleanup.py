"""Tests of scripts/uninstall-cleanup.ps1's refusals, run with the pwsh that stubs/run installs.

Its removal of the helper folder is tested by the launcher's own --self-test (CleanupHelperTest)."""
import os
import shutil
import subprocess
import tempfile
import unittest
import uuid

HERE = os.path.dirname(os.path.abspath(__file__))
SCRIPT = os.path.join(HERE, "..", "scripts", "uninstall-cleanup.ps1")
PWSH = shutil.which("pwsh") or os.path.join(HERE, "..", "stubs", ".build", "pwsh", "pwsh")


class CleanupRefusalTests(unittest.TestCase):
    def cleanup(self, root, token):
        return subprocess.run([PWSH, "-NoProfile", "-NonInteractive", "-File", SCRIPT, "-TaskCleanupRoot", root,
                               "-TaskToken", token, "-TaskWaitPid", "999999999", "-TaskStartTicks", "0"],
                              capture_output=True, text=True).returncode

    def test_a_folder_other_than_the_tokens_own_in_the_temp_folder_is_kept(self):
        token = uuid.uuid4().hex
        outside = tempfile.mkdtemp()
        self.addCleanup(shutil.rmtree, outside)
        nested = os.path.join(outside, "EnchantedArmsPC-uninstall-" + token)
        other = os.path.join(tempfile.gettempdir(), "EnchantedArmsPC-uninstall-" + uuid.uuid4().hex)
        os.makedirs(nested)
        os.makedirs(other)
        self.addCleanup(shutil.rmtree, other)
        for root, given in ((nested, token), (other, token), (other, "not-a-token")):
            self.assertNotEqual(self.cleanup(root, given), 0)
            self.assertTrue(os.path.isdir(root))


if __name__ == "__main__":
    unittest.main()
