#!/usr/bin/env python3
# Stand-in for the updater's download server: serves FOLDER's files as
# http://www.downloads.example/downloads/asgard3/NAME to requests that come in
# proxy form (the updater reaches it through http_proxy). Usage: PORT FOLDER
import functools, http.server, sys, urllib.parse


class Handler(http.server.SimpleHTTPRequestHandler):
    def translate_path(self, path):
        path = urllib.parse.urlsplit(path).path
        return super().translate_path(path.removeprefix("/downloads/asgard3"))


handler = functools.partial(Handler, directory=sys.argv[2])
http.server.HTTPServer(("127.0.0.1", int(sys.argv[1])), handler).serve_forever()
