"""Stand-in for the launcher's updater and the project's release server, which can't be had here.

It does the updater's work against a local folder of releases, named by the environment variable
EA_UPDATE_FEED: one folder a release, named by its version, each a launcher kit with its own
release.json. stubs/run lays it into the kit's tools/. Like every tool the launcher runs through
LocalTools, it prints one JSON object and exits 0, or prints {"error": ...} and exits 1.

  update_game.py check --root ROOT                      -> {"available": bool, "latest": "x.y.z"}
  update_game.py stage --root ROOT --version V          -> {"stage": path}
  update_game.py apply --root ROOT --wait-pid PID [--restart] --stage STAGE
  update_game.py rollback --root ROOT --wait-pid PID [--restart]
"""
import argparse
import json
import os
import shutil
import subprocess
import sys
import time


def version_of(folder):
    with open(os.path.join(folder, "release.json")) as stream:
        return str(json.load(stream)["version"])


def parts(version):
    return tuple(int(part) for part in version.split("."))


def feed():
    folder = os.environ.get("EA_UPDATE_FEED", "")
    if not folder or not os.path.isdir(folder):
        raise ValueError("The update service is unavailable (EA_UPDATE_FEED names no folder of releases).")
    return folder


def newest():
    releases = [name for name in os.listdir(feed()) if all(part.isdigit() for part in name.split("."))]
    if not releases:
        raise ValueError("The update service lists no releases.")
    return max(releases, key=parts)


def check(root):
    latest = newest()
    return {"available": parts(latest) > parts(version_of(root)), "latest": latest}


def stage(root, version):
    release = os.path.join(feed(), version)
    if not os.path.isdir(release) or version_of(release) != version:
        raise ValueError("Release " + version + " could not be verified.")
    target = os.path.join(root, ".local", "updates", "stage-" + version)
    if os.path.isdir(target):
        shutil.rmtree(target)
    shutil.copytree(release, target)
    return {"stage": target}


def files(folder):
    for directory, _, names in os.walk(folder):
        for name in names:
            yield os.path.relpath(os.path.join(directory, name), folder)


def copy_over(source, destination):
    for relative in files(source):
        target = os.path.join(destination, relative)
        os.makedirs(os.path.dirname(target), exist_ok=True)
        shutil.copy2(os.path.join(source, relative), target)


def wait(pid):
    """Waits until the launcher that started the update has exited."""
    deadline = time.time() + 60
    while time.time() < deadline:
        try:
            with open("/proc/%d/stat" % pid) as stream:
                if stream.read().rsplit(")", 1)[1].split()[0] == "Z":
                    return
        except OSError:
            return
        time.sleep(0.2)
    raise ValueError("The launcher did not close.")


def write(path, value):
    with open(path, "w") as stream:
        json.dump(value, stream)


def apply(root, staged):
    updates = os.path.join(root, ".local", "updates")
    installed, version = version_of(root), version_of(staged)
    write(os.path.join(updates, "recovery.json"), {"installed": installed, "stage": staged})
    previous = os.path.join(updates, "previous")
    if os.path.isdir(previous):
        shutil.rmtree(previous)
    for relative in files(staged):
        if os.path.isfile(os.path.join(root, relative)):
            os.makedirs(os.path.dirname(os.path.join(previous, relative)), exist_ok=True)
            shutil.copy2(os.path.join(root, relative), os.path.join(previous, relative))
    copy_over(staged, root)
    write(os.path.join(updates, "latest.json"), {"installed": version, "previous": installed})
    os.remove(os.path.join(updates, "recovery.json"))


def rollback(root):
    updates = os.path.join(root, ".local", "updates")
    previous = os.path.join(updates, "previous")
    if not os.path.isdir(previous):
        raise ValueError("No previous version is kept.")
    copy_over(previous, root)
    for name in ("latest.json", "recovery.json"):
        if os.path.exists(os.path.join(updates, name)):
            os.remove(os.path.join(updates, name))


def main(arguments):
    parser = argparse.ArgumentParser(description="Stand-in updater working from EA_UPDATE_FEED.")
    parser.add_argument("command", choices=["check", "stage", "apply", "rollback"])
    parser.add_argument("--root", required=True)
    parser.add_argument("--version")
    parser.add_argument("--stage")
    parser.add_argument("--wait-pid", type=int)
    parser.add_argument("--restart", action="store_true")
    options = parser.parse_args(arguments)
    root = os.path.abspath(options.root)
    try:
        if options.command == "check":
            result = check(root)
        elif options.command == "stage":
            result = stage(root, options.version)
        else:
            # Install and restore run after the launcher closes, so their failures are left for
            # the Updates page in last-error.json.
            error_file = os.path.join(root, ".local", "updates", "last-error.json")
            try:
                os.makedirs(os.path.dirname(error_file), exist_ok=True)
                if options.wait_pid:
                    wait(options.wait_pid)
                if options.command == "apply":
                    apply(root, options.stage)
                else:
                    rollback(root)
                if os.path.exists(error_file):
                    os.remove(error_file)
            except (OSError, ValueError, KeyError) as error:
                write(error_file, {"error": str(error)})
                raise
            finally:
                if options.restart:
                    subprocess.Popen(["mono", os.path.join(root, "EnchantedArmsLauncher.exe")], cwd=root,
                                     stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL, start_new_session=True)
            result = {"installed": version_of(root)}
    except (OSError, ValueError, KeyError) as error:
        print(json.dumps({"error": str(error)}))
        return 1
    print(json.dumps(result))
    return 0


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
