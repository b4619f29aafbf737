#!/usr/bin/env python3
"""Stand-ins for the launcher's outside servers, on 127.0.0.1:
- the update server (Python's own http.server): serves a folder of client files, with archivos.txt
  computed from that folder when asked for: the version from its version.txt, then one
  "path<TAB>size<TAB>md5" line per file;
- the game's login server: a plain TCP listener that accepts connections and closes them.
It first builds the stand-in game client, Main.exe, into the folder from stubs/Main.cs with mcs.
Usage: servers.py [folder] [update_port] [game_port]  (defaults: stubs/cliente 8090 44406)"""
import functools, hashlib, http.server, os, socket, subprocess, sys, threading

HERE = os.path.dirname(os.path.abspath(__file__))
NOT_LISTED = {"archivos.txt", "version.txt", "noticias.txt"}


def file_list(folder):
    with open(os.path.join(folder, "version.txt"), encoding="utf-8") as f:
        lines = [f.read().strip()]
    for root, dirs, files in os.walk(folder):
        dirs.sort()
        for name in sorted(files):
            path = os.path.join(root, name)
            relative = os.path.relpath(path, folder).replace(os.sep, "/")
            if relative in NOT_LISTED:
                continue
            with open(path, "rb") as f:
                md5 = hashlib.md5(f.read()).hexdigest()
            lines.append(f"{relative}\t{os.path.getsize(path)}\t{md5}")
    return ("\n".join(lines) + "\n").encode("utf-8")


class Handler(http.server.SimpleHTTPRequestHandler):
    def do_GET(self):
        if self.path.split("?")[0] != "/archivos.txt":
            return super().do_GET()
        body = file_list(self.directory)
        self.send_response(200)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def login_server(port):
    with socket.create_server(("127.0.0.1", port)) as server:
        while True:
            connection, _ = server.accept()
            connection.close()


def main():
    folder = os.path.abspath(sys.argv[1] if len(sys.argv) > 1 else os.path.join(HERE, "cliente"))
    update_port = int(sys.argv[2]) if len(sys.argv) > 2 else 8090
    game_port = int(sys.argv[3]) if len(sys.argv) > 3 else 44406
    subprocess.run(["mcs", "-nologo", "-out:" + os.path.join(folder, "Main.exe"), os.path.join(HERE, "Main.cs")], check=True)
    threading.Thread(target=login_server, args=(game_port,), daemon=True).start()
    handler = functools.partial(Handler, directory=folder)
    with http.server.ThreadingHTTPServer(("127.0.0.1", update_port), handler) as server:
        print(f"update server on 127.0.0.1:{update_port} serving {folder}; login server on 127.0.0.1:{game_port}", flush=True)
        server.serve_forever()


if __name__ == "__main__":
    main()
