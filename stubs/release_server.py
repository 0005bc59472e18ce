#!/usr/bin/env python3
"""Stand-in for the release server (Brand.ApiUrl, overridden by --api).

Usage: release_server.py VERSION [PORT]
Compiles stubs/Q7MACRO.cs with mcs, packs it with q7-version.json into a zip whose one top
folder is Q7MACRO, writes release/manifest.json for it and serves both on 127.0.0.1:PORT.
Files are read from disk on each request, so manifest.json can be edited while it runs."""
import functools, hashlib, http.server, json, os, subprocess, sys, tempfile, zipfile

version = sys.argv[1]
port = int(sys.argv[2]) if len(sys.argv) > 2 else 8765
root = tempfile.mkdtemp(prefix='q7-release-')
release = os.path.join(root, 'release')
os.makedirs(release)

exe = os.path.join(root, 'Q7MACRO.exe')
source = os.path.join(os.path.dirname(os.path.abspath(__file__)), 'Q7MACRO.cs')
subprocess.run(['mcs', '-out:' + exe, source], check=True)

package = 'Q7MACRO-%s.zip' % version
with zipfile.ZipFile(os.path.join(release, package), 'w', zipfile.ZIP_DEFLATED) as z:
    z.write(exe, 'Q7MACRO/Q7MACRO.exe')
    z.writestr('Q7MACRO/q7-version.json', json.dumps({'version': version}))
with open(os.path.join(release, package), 'rb') as f:
    sha256 = hashlib.sha256(f.read()).hexdigest()

manifest = {
    'version': version,
    'min_app_version': '1.0.0',
    'package_url': 'http://127.0.0.1:%d/release/%s' % (port, package),
    'sha256': sha256,
    'root_folder_name': 'Q7MACRO',
    'min_launcher_version': '1.0.0',
    'changelog': 'Version %s.' % version,
    'changelog_i18n': {'tr': 'Sürüm %s.' % version, 'es': 'Versión %s.' % version},
}
with open(os.path.join(release, 'manifest.json'), 'w', encoding='utf-8') as f:
    json.dump(manifest, f, ensure_ascii=False, indent=2)

print('serving %s on http://127.0.0.1:%d' % (root, port), flush=True)
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=root)
http.server.ThreadingHTTPServer(('127.0.0.1', port), handler).serve_forever()
