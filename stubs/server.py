#!/usr/bin/env python3
"""Stand-in for the game's API server and for the portal / file server, one process per engine.

Works from its data folder (--data DIR):
  DIR/accounts.json        accounts (made on the first register; passwords kept as salted hashes)
  DIR/news.json            news, notices and banner, served as /files/news.json
  DIR/patches/<id>/        one folder per game patch (title.txt holds its title), zipped at start
  DIR/launcher/<ver>/O3Memories.exe   an optional newer launcher
  DIR/game/                the game tree: manifest, packs and single files are built from it
  DIR/packs/*.zip          optional extra packs, listed beside the ones built from the tree
  DIR/reports.log          install reports, one JSON line each
  DIR/cert.pem, key.pem    its self-signed certificate for 127.0.0.1, made with openssl when missing
                           (a subject of its own, so that Mono's store keeps each): it answers over
                           HTTPS only, as the launcher asks
The game stand-in (stubs/fifazf.cs) is built into DIR/game/fifazf.exe at start.
"""
import argparse, gzip, hashlib, io, json, os, re, secrets, shutil, ssl, subprocess, threading, time, zipfile
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

HERE = os.path.dirname(os.path.abspath(__file__))
A = None
LOCK = threading.Lock()
BUILT = {}          # name under /files/ -> bytes, or a path on disk


def ver(v):
    return [int(x) if x.isdigit() else 0 for x in (v or '').lstrip('vV').split('.')]


def newer(a, b):
    x, y = ver(a), ver(b)
    n = max(len(x), len(y))
    return x + [0] * (n - len(x)) > y + [0] * (n - len(y))


def sha256(data):
    return hashlib.sha256(data).hexdigest()


def tree(root):
    out = []
    for d, _, names in os.walk(root):
        for n in names:
            full = os.path.join(d, n)
            out.append((os.path.relpath(full, root).replace(os.sep, '/'), full))
    return sorted(out)


def zipped(files):
    buf = io.BytesIO()
    with zipfile.ZipFile(buf, 'w', zipfile.ZIP_DEFLATED) as z:
        for rel, full in files:
            z.write(full, rel)
    return buf.getvalue()


def build_game_exe():
    game = os.path.join(A.data, 'game')
    if not os.path.isdir(game) or not shutil.which('mcs'):
        return
    exe, src = os.path.join(game, 'fifazf.exe'), os.path.join(HERE, 'fifazf.cs')
    if not os.path.exists(exe) or os.path.getmtime(exe) < os.path.getmtime(src):
        subprocess.run(['mcs', '-nologo', '-out:' + exe, src], check=True)


def make_cert():
    cert, key = os.path.join(A.data, 'cert.pem'), os.path.join(A.data, 'key.pem')
    if not os.path.exists(cert):
        subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '3650', '-subj', '/CN=127.0.0.1/O=stand-in ' + secrets.token_hex(4),
                        '-addext', 'subjectAltName=IP:127.0.0.1', '-keyout', key, '-out', cert], check=True, capture_output=True)
    ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    ctx.load_cert_chain(cert, key)
    return ctx


def build():
    """update.json, the manifest and the packs, from the data folder."""
    patches = []
    pdir = os.path.join(A.data, 'patches')
    for pid in sorted(os.listdir(pdir) if os.path.isdir(pdir) else [], key=ver):
        files = [f for f in tree(os.path.join(pdir, pid)) if f[0] != 'title.txt']
        data = zipped(files)
        BUILT['patches/%s.zip' % pid] = data
        tf = os.path.join(pdir, pid, 'title.txt')
        title = open(tf, encoding='utf-8').read().strip() if os.path.exists(tf) else ''
        patches.append({'id': pid, 'title': title, 'url': '{base}patches/%s.zip' % pid, 'size': len(data), 'sha256': sha256(data)})
    update = {'patches': patches}
    ldir = os.path.join(A.data, 'launcher')
    vers = sorted(os.listdir(ldir) if os.path.isdir(ldir) else [], key=ver)
    if vers:
        exe = os.path.join(ldir, vers[-1], 'O3Memories.exe')
        BUILT['launcher/%s/O3Memories.exe' % vers[-1]] = exe
        update['launcher'] = {'version': vers[-1], 'url': '{base}launcher/%s/O3Memories.exe' % vers[-1],
                              'sha256': sha256(open(exe, 'rb').read())}
    BUILT['update.json'] = update

    files = tree(os.path.join(A.data, 'game'))
    manifest = []
    for rel, full in files:
        data = open(full, 'rb').read()
        manifest.append([rel, len(data), hashlib.md5(data).hexdigest()])
    BUILT['game-manifest.json.gz'] = gzip.compress(json.dumps({'files': manifest}).encode())
    packs = []
    md5 = {rel: m for rel, _, m in manifest}
    for n in range(0, len(files), A.pack_files) if A.pack_files else []:
        chunk = files[n:n + A.pack_files]
        packs.append((chunk, {rel: md5[rel] for rel, _ in chunk}, zipped(chunk)))
    xdir = os.path.join(A.data, 'packs')
    for name in sorted(os.listdir(xdir) if os.path.isdir(xdir) else []):
        data = open(os.path.join(xdir, name), 'rb').read()
        with zipfile.ZipFile(io.BytesIO(data)) as z:
            packs.append((None, {e.filename: hashlib.md5(z.read(e)).hexdigest() for e in z.infolist() if not e.is_dir()}, data))
    listed = []
    for i, (_, names, data) in enumerate(packs):
        BUILT['packs/%d.zip' % i] = data
        listed.append({'url': '{base}packs/%d.zip' % i, 'sha256': sha256(data), 'size': len(data), 'files': names})
    BUILT['game-packs.json.gz'] = listed


def accounts_file():
    return os.path.join(A.data, 'accounts.json')


def load_accounts():
    f = accounts_file()
    return json.load(open(f, encoding='utf-8')) if os.path.exists(f) else {}


def save_accounts(acc):
    with open(accounts_file(), 'w', encoding='utf-8') as f:
        json.dump(acc, f, ensure_ascii=False, indent=1)


def hashed(pw, salt):
    return hashlib.sha256((salt + pw).encode()).hexdigest()


def checked(acc, body):
    a = acc.get(body.get('username') or '')
    return a if a and a['hash'] == hashed(body.get('password') or '', a['salt']) else None


WRONG = {'ok': False, 'reason': 'Sai tên đăng nhập hoặc mật khẩu.'}


def login(body):
    a = checked(load_accounts(), body)
    if not a:
        return WRONG
    if A.only and body['username'] not in A.only:
        return {'ok': False, 'reason': 'Máy chủ này hiện chỉ mở cho admin.'}
    if newer(A.min_launcher, body.get('launcher')):
        return {'ok': False, 'update': True, 'reason': 'Launcher đã cũ: cần launcher %s trở lên.' % A.min_launcher}
    patches = BUILT['update.json']['patches']
    if patches and newer(patches[-1]['id'], body.get('game')):
        return {'ok': False, 'update': True, 'reason': 'Game đã cũ: cần cập nhật lên bản %s.' % patches[-1]['id']}
    return {'ok': True, 'ikey': a['ikey'], 'token': secrets.token_hex(16), 'email': a['verified'], 'email_addr': a['email']}


def register(body):
    name, pw = (body.get('username') or '').strip(), body.get('password') or ''
    if not name or not pw:
        return {'ok': False, 'reason': 'Nhập tên đăng nhập và mật khẩu.'}
    acc = load_accounts()
    if name in acc:
        return {'ok': False, 'reason': 'Tên đăng nhập đã có người dùng.'}
    if len(acc) >= A.cap:
        return {'ok': False, 'reason': 'Máy chủ đã đủ %d người chơi, tạm ngừng đăng ký.' % A.cap}
    salt = secrets.token_hex(8)
    acc[name] = {'salt': salt, 'hash': hashed(pw, salt), 'ikey': secrets.token_hex(8), 'email': '', 'verified': False}
    save_accounts(acc)
    return {'ok': True}


def change(body, what):
    acc = load_accounts()
    a = checked(acc, body)
    if not a:
        return WRONG
    if what == 'password':
        if not body.get('new_password'):
            return {'ok': False, 'reason': 'Nhập mật khẩu mới.'}
        a['hash'] = hashed(body['new_password'], a['salt'])
    else:
        if not re.match(r'^[^@\s]+@[^@\s]+$', body.get('email') or ''):
            return {'ok': False, 'reason': 'Địa chỉ email không hợp lệ.'}
        a['email'], a['verified'] = body['email'], True
    save_accounts(acc)
    return {'ok': True}


def report(body):
    with open(os.path.join(A.data, 'reports.log'), 'a', encoding='utf-8') as f:
        f.write(json.dumps(body, ensure_ascii=False) + '\n')
    return {'ok': True}


POSTS = {'/launcher/login': login, '/launcher/register': register, '/launcher/report': report,
         '/launcher/password': lambda b: change(b, 'password'), '/launcher/email': lambda b: change(b, 'email')}


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def log_message(self, *args):
        if not A.quiet:
            super().log_message(*args)

    def send(self, code, data, kind='application/json', extra=()):
        self.send_response(code)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(data)))
        for k, v in extra:
            self.send_header(k, v)
        self.end_headers()
        step = A.rate * 1024 // 10 if A.rate else max(1, len(data))
        for i in range(0, len(data), step):
            self.wfile.write(data[i:i + step])
            if A.rate:
                time.sleep(0.1)

    def reply(self, obj):
        self.send(200, json.dumps(obj, ensure_ascii=False).replace('{base}', self.base()).encode())

    def base(self):
        return 'https://%s/files/' % (self.headers.get('Host') or '127.0.0.1:%d' % A.port)

    def do_POST(self):
        path = urlsplit(self.path).path
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0))
        if path not in POSTS:
            return self.send(404, b'{}')
        with LOCK:
            self.reply(POSTS[path](json.loads(body or b'{}')))

    def do_GET(self):
        path = unquote(urlsplit(self.path).path)
        if path == '/launcher/status':
            with LOCK:
                return self.reply({'ok': True, 'players': len(load_accounts())})
        if path == '/rank/ranking.json':
            with LOCK:
                return self.reply({'accounts': len(load_accounts()), 'cap': A.cap})
        if not path.startswith('/files/'):
            return self.send(404, b'{}')
        name = path[len('/files/'):]
        if name == 'news.json':
            return self.file(os.path.join(A.data, 'news.json'))
        if name.startswith('game/'):
            root = os.path.realpath(os.path.join(A.data, 'game'))
            full = os.path.realpath(os.path.join(root, name[5:]))
            return self.file(full) if full.startswith(root + os.sep) else self.send(404, b'{}')
        got = BUILT.get(name)
        if isinstance(got, dict) or isinstance(got, list):
            data = json.dumps(got if isinstance(got, dict) else {'packs': got}).replace('{base}', self.base()).encode()
            return self.send(200, gzip.compress(data) if name.endswith('.gz') else data)
        if isinstance(got, str):
            return self.file(got)
        if got is None:
            return self.send(404, b'{}')
        self.ranged(got)

    def file(self, full):
        if not os.path.isfile(full):
            return self.send(404, b'{}')
        self.ranged(open(full, 'rb').read())

    def ranged(self, data):
        m = re.match(r'bytes=(\d+)-(\d*)$', self.headers.get('Range') or '')
        if not m:
            return self.send(200, data, 'application/octet-stream', [('Accept-Ranges', 'bytes')])
        start = int(m.group(1))
        end = min(int(m.group(2)) if m.group(2) else len(data) - 1, len(data) - 1)
        if start >= len(data):
            return self.send(416, b'', 'application/octet-stream', [('Content-Range', 'bytes */%d' % len(data))])
        self.send(206, data[start:end + 1], 'application/octet-stream',
                  [('Content-Range', 'bytes %d-%d/%d' % (start, end, len(data)))])


def main():
    global A
    p = argparse.ArgumentParser(description='Stand-in game API and file server.')
    p.add_argument('--port', type=int, required=True)
    p.add_argument('--data', required=True)
    p.add_argument('--min-launcher', default='v1.8.3')
    p.add_argument('--only', default='', help='comma-separated names that may sign in (empty: all)')
    p.add_argument('--cap', type=int, default=800)
    p.add_argument('--pack-files', type=int, default=1000, help='files per pack built from the tree (0: none)')
    p.add_argument('--rate', type=int, default=0, help='KB/s per reply, to watch progress (0: no limit)')
    p.add_argument('--quiet', action='store_true')
    A = p.parse_args()
    A.only = [n for n in A.only.split(',') if n]
    tls = make_cert()
    build_game_exe()
    build()
    srv = ThreadingHTTPServer(('127.0.0.1', A.port), Handler)
    srv.socket = tls.wrap_socket(srv.socket, server_side=True, do_handshake_on_connect=False)
    print('stand-in server on https://127.0.0.1:%d, data %s' % (A.port, A.data), flush=True)
    srv.serve_forever()


if __name__ == '__main__':
    main()
