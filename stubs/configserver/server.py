#!/usr/bin/env python3
# Stand-in for the config/file server that JoinInLauncher2.Common's LauncherProcess updates from (another program).
# Serves a folder given to it on 127.0.0.1:
#   versions.txt                lines "kind | name | version" (a pageset: "pageset | application | type | version");
#                               kind is config, file, extension or pageset; "#" starts a comment line
#   config/NAME                 the config file
#   files/NAME                  supported files, served as they are
#   extensions/NAME/...         extensions, served as NAME.zip with the entries under NAME/
#   pagesets/APPLICATION TYPE/  page sets, served as "APPLICATION TYPE.zip" the same way
# GET /renrenia/v1/configurations/{build_id}/version answers {"data": record}; the query (window_name) is ignored.
# Checksums are the ones ChecksumValidator checks; a version's checksum is fixed the first time it is listed
# (change a served file without raising its version and clients see a checksum that no longer matches).
# Each request is logged on stderr.
import argparse
import hashlib
import io
import json
import os
import re
import unicodedata
import zipfile
from functools import cmp_to_key
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, unquote, urlsplit

FOLDERS = {"config": "config", "file": "files", "extension": "extensions", "pageset": "pagesets"}
RECORD_PATH = re.compile(r"^/renrenia/v1/configurations/(-?\d+)/version$")
# Primary order of ASCII under .NET's culture-aware string.CompareTo (ICU root collation); case is tertiary.
PRIMARY = {c: i for i, c in enumerate(" _-,;:!?.'\"()[]{}@*/\\&#%`^+<=>|~$0123456789abcdefghijklmnopqrstuvwxyz")}


def culture_compare(x, y):
    """string.CompareTo as .NET on ICU orders ASCII; other characters by code point after ASCII."""
    def key(s):
        return ([PRIMARY.get(c.lower(), 1000 + ord(c.lower())) for c in s], [c != c.lower() for c in s])
    kx, ky = key(x), key(y)
    return (kx > ky) - (kx < ky)


def is_letter_or_digit(c):
    category = unicodedata.category(c)
    return category[0] == "L" or category == "Nd"


def compare_paths(x, y):
    """ChecksumValidator's StringCompareLikeJava."""
    for i in range(len(x)):
        if x[i] == y[i]:
            if i == len(y) - 1 and len(x) > len(y):
                return -1
            continue
        result = culture_compare(x, y)
        return result if is_letter_or_digit(x[i]) or is_letter_or_digit(y[i]) else -result
    return 1 if len(x) < len(y) else 0


def md5_hex(data):
    return hashlib.md5(data).hexdigest().upper()


def folder_files(folder):
    """(path relative to the folder with "/", full path) of every file under it, as Directory.EnumerateFiles finds them."""
    for parent, _, names in os.walk(folder, followlinks=True):
        for name in names:
            full = os.path.join(parent, name)
            yield os.path.relpath(full, folder).replace(os.sep, "/"), full


def archive_checksum(folder):
    """MD5 of the files' MD5s put together in the order ChecksumValidator sorts their paths."""
    files = sorted(folder_files(folder), key=cmp_to_key(lambda a, b: compare_paths(a[0], b[0])))
    hashes = ""
    for _, full in files:
        with open(full, "rb") as f:
            hashes += md5_hex(f.read())
    return md5_hex(hashes.encode("utf-8"))


def zip_folder(folder, top):
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_DEFLATED) as archive:
        for relative, full in folder_files(folder):
            archive.write(full, top + "/" + relative)
    return buffer.getvalue()


class ServedFolder:
    def __init__(self, root):
        self.root = os.path.realpath(root)
        self.checksums = {}

    def local(self, relative):
        """Full path of a served item, None when it would leave the served folder."""
        path = os.path.realpath(os.path.join(self.root, relative))
        return path if path.startswith(self.root + os.sep) else None

    def read_versions(self):
        with open(os.path.join(self.root, "versions.txt"), encoding="utf-8") as f:
            for line in f:
                parts = [part.strip() for part in line.split("|")]
                if len(parts) < 3 or parts[0].startswith("#"):
                    continue
                yield parts[0], parts[1:-1], int(parts[-1])

    def checksum(self, kind, name, version):
        key = (kind, name, version)
        if key not in self.checksums:
            path = self.local(os.path.join(FOLDERS[kind], name))
            if kind == "extension":
                self.checksums[key] = archive_checksum(path)
            else:
                with open(path, "rb") as f:
                    self.checksums[key] = md5_hex(f.read())
        return self.checksums[key]

    def record(self, base):
        def url(kind, name):
            return base + "/" + quote(FOLDERS[kind] + "/" + name)

        record = {"list_of_supported_files": [], "list_of_extensions": [], "list_of_applications": []}
        applications = {}
        for kind, names, version in self.read_versions():
            name = " ".join(names)
            if kind == "config":
                record.update(config_file_name=name, config_file_version=version,
                              config_file_path=url(kind, name), config_file_checksum=self.checksum(kind, name, version))
            elif kind == "file":
                record["list_of_supported_files"].append({"file_name": name, "version": version,
                                                          "extension_path": url(kind, name),
                                                          "checksum": self.checksum(kind, name, version)})
            elif kind == "extension":
                record["list_of_extensions"].append({"supported_site_name": name, "version": version,
                                                     "extension_path": url(kind, name + ".zip"),
                                                     "checksum": self.checksum(kind, name, version)})
            elif kind == "pageset":
                if names[0] not in applications:
                    applications[names[0]] = {"name": names[0], "pagesets": []}
                    record["list_of_applications"].append(applications[names[0]])
                applications[names[0]]["pagesets"].append({"type": names[1], "version": version,
                                                           "pageset_path": url(kind, name + ".zip")})
        return record

    def content(self, relative):
        """A served file's bytes, or a served folder zipped when the request names it with ".zip"."""
        path = self.local(relative)
        if path is not None and os.path.isfile(path):
            with open(path, "rb") as f:
                return f.read()
        if relative.endswith(".zip"):
            folder = self.local(relative[:-4])
            if folder is not None and os.path.isdir(folder):
                return zip_folder(folder, os.path.basename(folder))
        return None


def handler_for(served):
    class Handler(BaseHTTPRequestHandler):
        def do_GET(self):
            path = unquote(urlsplit(self.path).path)
            if RECORD_PATH.match(path):
                body = json.dumps({"data": served.record("http://" + self.headers["Host"])}).encode("utf-8")
                content_type = "application/json"
            else:
                body = served.content(path.lstrip("/"))
                content_type = "application/octet-stream"
            if body is None:
                self.send_error(404)
                return
            self.send_response(200)
            self.send_header("Content-Type", content_type)
            self.send_header("Content-Length", str(len(body)))
            self.end_headers()
            self.wfile.write(body)

    return Handler


def main():
    parser = argparse.ArgumentParser(description="Config/file server stand-in for the launcher's update job")
    parser.add_argument("--port", type=int, default=8080, help="port on 127.0.0.1 (0: any free one)")
    parser.add_argument("--root", required=True, help="the served folder")
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), handler_for(ServedFolder(args.root)))
    print("Serving %s on http://127.0.0.1:%d" % (os.path.abspath(args.root), server.server_address[1]), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
