#!/usr/bin/env python3
"""Stand-in for every outside server the launcher talks to (Modrinth API/CDN, Mojang, Fabric, NeoForged and the
launcher's own site), used only for local runs and tests. An HTTPS proxy on 127.0.0.1 answers CONNECT for HOSTS
with TLS of its own (CA made here) and plain http on the same port is the site. It also compiles the Java
stand-ins (stubs/java) and makes the Java 21 stand-in home. State: stubs/.run/; stubs/.run/env is written last.
Usage: python3 stubs/server.py [--port P] [--update-src DIR]
"""
import argparse, datetime, hashlib, hmac, http.server, io, json, os, re, secrets, shlex, shutil, signal
import ssl, struct, subprocess, sys, tarfile, threading, uuid, zipfile, zlib
from urllib.parse import urlsplit, parse_qs

HERE = os.path.dirname(os.path.abspath(__file__))
RUN = os.path.join(HERE, '.run')
HOSTS = ['api.modrinth.com', 'cdn.modrinth.com', 'piston-meta.mojang.com', 'piston-data.mojang.com',
         'libraries.minecraft.net', 'resources.download.minecraft.net', 'meta.fabricmc.net', 'maven.fabricmc.net',
         'maven.neoforged.net']
LAUNCHER_VERSION = '1.1.0'
FABRIC_LOADERS = [('0.16.9', True), ('0.16.8', True), ('0.17.0-beta.1', False)]
FABRIC_INSTALLER = '1.0.1'
NEOFORGE = ['21.0.167', '21.1.70', '21.1.77', '21.1.80-beta']
FILES = {}   # (host, path) -> (bytes, content type)


def log(msg):
    print(msg, file=sys.stderr, flush=True)


def sha(algo, b):
    return hashlib.new(algo, b).hexdigest()


def b62(s, n=8):
    x, out = int(sha('sha1', s.encode()), 16), ''
    for _ in range(n):
        x, r = divmod(x, 62)
        out += '0123456789abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ'[r]
    return out


def mkzip(entries, base=None):
    buf = io.BytesIO(base or b'')
    with zipfile.ZipFile(buf, 'a' if base else 'w', zipfile.ZIP_DEFLATED) as z:
        for name, data in entries:
            zi = zipfile.ZipInfo(name, (1980, 1, 1, 0, 0, 0))
            zi.compress_type, zi.external_attr = zipfile.ZIP_DEFLATED, 0o644 << 16
            z.writestr(zi, data)
    return buf.getvalue()


def png(seed, n=16):
    c = bytes.fromhex(sha('sha1', seed.encode())[:6])
    d = bytes(255 - v for v in c)
    rows = b''.join(b'\0' + b''.join(c if (x // 4 + y // 4) % 2 else d for x in range(n)) for y in range(n))
    chunk = lambda t, b: struct.pack('>I', len(b)) + t + b + struct.pack('>I', zlib.crc32(t + b))
    return (b'\x89PNG\r\n\x1a\n' + chunk(b'IHDR', struct.pack('>IIBBBBB', n, n, 8, 2, 0, 0, 0))
            + chunk(b'IDAT', zlib.compress(rows)) + chunk(b'IEND', b''))


def jdump(o):
    return json.dumps(o, ensure_ascii=False).encode()


def write(path, data):
    with open(path, 'wb' if isinstance(data, bytes) else 'w') as f:
        f.write(data)


def put(host, path, data, ctype='application/octet-stream'):
    FILES[(host, path)] = (data, ctype)
    return f'https://{host}{path}'


def run(*cmd):
    r = subprocess.run(cmd, stdout=subprocess.DEVNULL, stderr=subprocess.PIPE, text=True)
    if r.returncode:
        sys.exit(f'[stubs] {cmd[0]} failed: {r.stderr}')


# ---------------------------------------------------------------- certificates
def make_certs():
    d = os.path.join(RUN, 'certs')
    os.makedirs(d, exist_ok=True)
    ca, cakey = os.path.join(d, 'ca.pem'), os.path.join(d, 'ca.key')
    ec = ['-newkey', 'ec', '-pkeyopt', 'ec_paramgen_curve:prime256v1', '-nodes']
    if not (os.path.exists(ca) and os.path.exists(cakey)):
        for f in os.listdir(d):
            os.remove(os.path.join(d, f))
        run('openssl', 'req', '-x509', *ec, '-keyout', cakey, '-out', ca, '-days', '3650',
            '-subj', '/CN=IxteBex stand-in CA', '-addext', 'basicConstraints=critical,CA:TRUE',
            '-addext', 'keyUsage=critical,keyCertSign,cRLSign')
    ctxs = {}
    for h in HOSTS:
        crt, key, csr, ext = (os.path.join(d, h + s) for s in ('.pem', '.key', '.csr', '.ext'))
        if not os.path.exists(crt):
            run('openssl', 'req', '-new', *ec, '-keyout', key, '-out', csr, '-subj', '/CN=' + h)
            write(ext, f'subjectAltName=DNS:{h}\nbasicConstraints=CA:FALSE\nkeyUsage=critical,digitalSignature\n'
                  'extendedKeyUsage=serverAuth\nauthorityKeyIdentifier=keyid\n')
            run('openssl', 'x509', '-req', '-in', csr, '-CA', ca, '-CAkey', cakey, '-set_serial',
                str(secrets.randbits(63)), '-days', '800', '-extfile', ext, '-out', crt)
        c = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
        c.load_cert_chain(crt, key)
        c.set_alpn_protocols(['http/1.1'])
        ctxs[h] = c
    bundle = os.path.join(RUN, 'ca-bundle.pem')
    system = next((p for p in (os.environ.get('SSL_CERT_FILE'), '/etc/ssl/certs/ca-certificates.crt',
                               '/etc/pki/tls/certs/ca-bundle.crt')
                   if p and os.path.isfile(p) and os.path.realpath(p) != os.path.realpath(bundle)), None)
    with open(bundle + '.tmp', 'wb') as out:
        if system:   # system CAs first, so the bundle also works for the real hosts
            out.write(open(system, 'rb').read().rstrip(b'\n') + b'\n')
        out.write(open(ca, 'rb').read())
    os.replace(bundle + '.tmp', bundle)
    return ctxs, bundle


# ---------------------------------------------------------------- Java stand-ins
JARS = {'game': ('net.minecraft.client.main.Main', 'net/minecraft'),
        'fabric-installer': ('net.fabricmc.installer.Main', 'net/fabricmc/installer'),
        'fabric-loader': (None, 'net/fabricmc/loader'),
        'neoforge-installer': ('net.neoforged.installer.Main', 'net/neoforged/installer'),
        'neoforge-loader': (None, 'cpw')}


def build_jars():
    src = os.path.join(HERE, 'java')
    sources = [os.path.join(r, f) for r, _, fs in os.walk(src) for f in fs if f.endswith('.java')]
    jd = os.path.join(RUN, 'jars')
    out = {k: os.path.join(jd, k + '.jar') for k in JARS}
    newest = max(os.path.getmtime(s) for s in sources)
    if not all(os.path.exists(p) and os.path.getmtime(p) > newest for p in out.values()):
        shutil.rmtree(jd, ignore_errors=True)
        classes = os.path.join(jd, 'classes')
        log('[stubs] compiling Java stand-ins')
        run('javac', '--release', '17', '-d', classes, *sources)
        for k, (main, pkg) in JARS.items():
            run('jar', '--create', '--file', out[k], '--date', '2024-01-01T00:00:00Z',
                *(['--main-class', main] if main else []), '-C', classes, pkg)
    return {k: open(p, 'rb').read() for k, p in out.items()}


def make_java21():
    java17 = os.path.realpath(shutil.which('java') or '/usr/lib/jvm/java-17-openjdk-amd64/bin/java')
    home = os.path.join(RUN, 'java21')
    shutil.rmtree(home, ignore_errors=True)
    shutil.copytree(os.path.join(HERE, 'java21'), home)
    p = os.path.join(home, 'bin', 'java')
    write(p, open(p).read().replace('@JAVA17@', java17))
    os.chmod(p, 0o755)
    return home


# ---------------------------------------------------------------- Mojang, Fabric, NeoForged
def maven_path(name, classifier=None):
    g, a, v = name.split(':')[:3]
    return f"{g.replace('.', '/')}/{a}/{v}/{a}-{v}{'-' + classifier if classifier else ''}.jar"


def artifact(host, path, data):
    return {'path': path, 'sha1': sha('sha1', data), 'size': len(data), 'url': put(host, '/' + path, data)}


def mojang_lib(name, rules=None, natives=None):
    lib = {'name': name, 'downloads': {}}
    if natives:
        lib['natives'] = {o: 'natives-' + o for o in natives}
        lib['extract'] = {'exclude': ['META-INF/']}
        lib['downloads']['classifiers'] = {
            'natives-' + o: artifact('libraries.minecraft.net', maven_path(name, 'natives-' + o), mkzip(
                [('META-INF/MANIFEST.MF', 'Manifest-Version: 1.0\r\n\r\n'), (f, f'native stand-in for {o}\n')]))
            for o, f in natives.items()}
    else:
        lib['downloads']['artifact'] = artifact('libraries.minecraft.net', maven_path(name),
                                                mkzip([(name.split(':')[1] + '.properties', f'name={name}\n')]))
    if rules:
        lib['rules'] = rules
    return lib


def build_mojang(game_jar):
    client = {'sha1': sha('sha1', game_jar), 'size': len(game_jar)}
    client['url'] = put('piston-data.mojang.com', f"/v1/objects/{client['sha1']}/client.jar", game_jar)
    objs = {'minecraft/lang/en_us.json': jdump({'menu.singleplayer': 'Singleplayer', 'menu.multiplayer': 'Multiplayer'}),
            'icons/icon_16x16.png': png('icon')}
    index = {'objects': {}}
    for name, data in objs.items():
        h = sha('sha1', data)
        index['objects'][name] = {'hash': h, 'size': len(data)}
        put('resources.download.minecraft.net', f'/{h[:2]}/{h}', data)

    def asset_index(iid):
        b = jdump(index)
        return {'id': iid, 'sha1': sha('sha1', b), 'size': len(b), 'totalSize': sum(len(d) for d in objs.values()),
                'url': put('piston-meta.mojang.com', f"/v1/packages/{sha('sha1', b)}/{iid}.json", b, 'application/json')}

    def feature(f, *v):
        return {'rules': [{'action': 'allow', 'features': {f: True}}], 'value': list(v)}

    modern_args = {
        'game': ['--username', '${auth_player_name}', '--version', '${version_name}', '--gameDir', '${game_directory}',
                 '--assetsDir', '${assets_root}', '--assetIndex', '${assets_index_name}', '--uuid', '${auth_uuid}',
                 '--accessToken', '${auth_access_token}', '--userType', '${user_type}', '--versionType', '${version_type}',
                 feature('is_quick_play_multiplayer', '--quickPlayMultiplayer', '${quickPlayMultiplayer}'),
                 feature('has_custom_resolution', '--width', '${resolution_width}', '--height', '${resolution_height}')],
        'jvm': [{'rules': [{'action': 'allow', 'os': {'name': 'osx'}}], 'value': ['-XstartOnFirstThread']},
                '-Djava.library.path=${natives_directory}', '-Dminecraft.launcher.brand=${launcher_name}', '-cp', '${classpath}']}
    modern_libs = [mojang_lib('com.mojang:logging:1.2.7'),
                   mojang_lib('ca.weblite:java-objc-bridge:1.1', rules=[{'action': 'allow', 'os': {'name': 'osx'}}])]
    versions = []
    for vid, date, legacy in [('1.21.1', '2024-08-08T12:24:45+00:00', False), ('1.21', '2024-06-13T08:24:03+00:00', False),
                              ('1.12.2', '2017-09-18T08:39:46+00:00', True)]:
        v = {'id': vid, 'type': 'release', 'mainClass': 'net.minecraft.client.main.Main', 'time': date, 'releaseTime': date,
             'assetIndex': asset_index('1.12' if legacy else '17'), 'assets': '1.12' if legacy else '17',
             'downloads': {'client': client}, 'minimumLauncherVersion': 18 if legacy else 21,
             'javaVersion': {'component': 'java-runtime-delta', 'majorVersion': 17 if legacy else 21}}
        if legacy:
            v['libraries'] = [mojang_lib('com.mojang:patchy:1.3.9'), mojang_lib(
                'org.lwjgl.lwjgl:lwjgl-platform:2.9.4-nightly-20150209',
                natives={'linux': 'liblwjgl.so', 'windows': 'lwjgl.dll', 'osx': 'liblwjgl.dylib'})]
            v['minecraftArguments'] = ('--username ${auth_player_name} --version ${version_name} --gameDir ${game_directory} '
                                       '--assetsDir ${assets_root} --assetIndex ${assets_index_name} --uuid ${auth_uuid} '
                                       '--accessToken ${auth_access_token} --userType ${user_type}')
        else:
            v['libraries'], v['arguments'] = modern_libs, modern_args
        b = jdump(v)
        h = sha('sha1', b)
        versions.append({'id': vid, 'type': 'release', 'time': date, 'releaseTime': date, 'sha1': h, 'complianceLevel': 1,
                         'url': put('piston-meta.mojang.com', f'/v1/packages/{h}/{vid}.json', b, 'application/json')})
    put('piston-meta.mojang.com', '/mc/game/version_manifest_v2.json',
        jdump({'latest': {'release': versions[0]['id'], 'snapshot': versions[0]['id']}, 'versions': versions}),
        'application/json')
    return [v['id'] for v in versions]


def build_loaders(jars, mc_versions):
    for mc in mc_versions:
        put('meta.fabricmc.net', f'/v2/versions/loader/{mc}', jdump([
            {'loader': {'maven': f'net.fabricmc:fabric-loader:{v}', 'version': v, 'stable': st},
             'intermediary': {'maven': f'net.fabricmc:intermediary:{mc}', 'version': mc},
             'installer': {'version': FABRIC_INSTALLER}} for v, st in FABRIC_LOADERS]), 'application/json')
    put('maven.fabricmc.net', f'/net/fabricmc/fabric-installer/{FABRIC_INSTALLER}/fabric-installer-{FABRIC_INSTALLER}.jar',
        jars['fabric-installer'])
    for v, _ in FABRIC_LOADERS:
        put('maven.fabricmc.net', '/' + maven_path(f'net.fabricmc:fabric-loader:{v}'), jars['fabric-loader'])
    base = '/releases/net/neoforged/neoforge'
    vs = ''.join(f'<version>{v}</version>' for v in NEOFORGE)
    put('maven.neoforged.net', base + '/maven-metadata.xml', (
        '<?xml version="1.0" encoding="UTF-8"?>\n<metadata><groupId>net.neoforged</groupId><artifactId>neoforge</artifactId>'
        f'<versioning><latest>{NEOFORGE[-1]}</latest><release>{NEOFORGE[-1]}</release><versions>{vs}</versions>'
        '<lastUpdated>20241001000000</lastUpdated></versioning></metadata>\n').encode(), 'application/xml')
    for v in NEOFORGE:
        put('maven.neoforged.net', f'{base}/{v}/neoforge-{v}-installer.jar', mkzip(
            [('neoforge-version.txt', v), ('neoforge-loader.jar', jars['neoforge-loader'])], jars['neoforge-installer']))


# ---------------------------------------------------------------- Modrinth
SIDES = {'client': ('required', 'unsupported'), 'both': ('required', 'required'), 'optional': ('optional', 'optional')}
PROJECTS, VERSIONS, BY_HASH = {}, {}, {}   # id -> project, id -> version, hash -> version id
NOT_FOUND = 404, {'error': 'not_found', 'description': 'the requested item or route was not found'}


def project_file(ptype, p, vn, loaders, gvs):
    if ptype == 'resourcepack':
        return mkzip([('pack.mcmeta', jdump({'pack': {'pack_format': 34, 'description': p['title']}})), ('pack.png', png(p['slug']))])
    if ptype == 'shader':
        return mkzip([('shaders/shaders.properties', f'# {p["title"]} {vn}\n'), ('shaders/final.fsh', '#version 120\nvoid main() {}\n')])
    mod_id = p['slug'].replace('-', '_')
    files = [('META-INF/MANIFEST.MF', 'Manifest-Version: 1.0\r\n\r\n')]
    if {'fabric', 'quilt'} & set(loaders):
        files.append(('fabric.mod.json', jdump({'schemaVersion': 1, 'id': mod_id, 'version': vn, 'name': p['title'],
                      'description': p['description'], 'authors': [p['author']], 'depends': {'minecraft': gvs}})))
    for ld, toml in (('neoforge', 'neoforge.mods.toml'), ('forge', 'mods.toml')):
        if ld in loaders:
            files.append(('META-INF/' + toml, f'modLoader="javafml"\nloaderVersion="[1,)"\nlicense="MIT"\n[[mods]]\n'
                          f'modId="{mod_id}"\nversion="{vn}"\ndisplayName="{p["title"]}"\n'))
    return mkzip(files)


def build_modrinth():
    data = json.load(open(os.path.join(HERE, 'modrinth.json')))
    for ptype in ('mod', 'resourcepack', 'shader'):
        for slug, title, author, cats, env, desc, rows in data[ptype]:
            pid = b62('project:' + slug)
            cs, ss = SIDES[env]
            p = {'id': pid, 'slug': slug, 'project_type': ptype, 'title': title, 'description': desc, 'author': author,
                 'categories': cats.split(), 'client_side': cs, 'server_side': ss, 'team': b62('team:' + author),
                 'downloads': int(sha('md5', slug.encode())[:5], 16) * 3,
                 'icon_url': put('cdn.modrinth.com', f'/data/{pid}/icon.png', png(slug), 'image/png')}
            vers = []
            for row in rows:
                vn, gvs, lds, date, *vt = row.split('|')
                gvs, lds = gvs.split(), lds.split()
                vid = b62(f'version:{slug}:{vn}:{lds[0]}')
                body = project_file(ptype, p, vn, lds, gvs)
                fname = f'{slug}-{vn}.zip' if ptype != 'mod' else f'{slug}-{vn}-{lds[0]}.jar'
                f = {'hashes': {'sha1': sha('sha1', body), 'sha512': sha('sha512', body)}, 'filename': fname, 'primary': True,
                     'size': len(body), 'url': put('cdn.modrinth.com', f'/data/{pid}/versions/{vid}/{fname}', body,
                                'application/java-archive' if fname.endswith('.jar') else 'application/zip')}
                v = {'id': vid, 'project_id': pid, 'author_id': p['team'], 'name': f'{title} {vn}', 'version_number': vn,
                     'date_published': date + 'T12:00:00.000000Z', 'version_type': (vt or ['release'])[0],
                     'game_versions': gvs, 'loaders': lds, 'files': [f], 'dependencies': []}
                VERSIONS[vid] = v
                BY_HASH.update({f['hashes']['sha1']: vid, f['hashes']['sha512']: vid})
                vers.append(v)
            vers.sort(key=lambda v: v['date_published'], reverse=True)
            p['versions'] = [v['id'] for v in vers]
            p['game_versions'] = sorted({g for v in vers for g in v['game_versions']}, key=lambda g: [int(x) for x in g.split('.')])
            p['loaders'] = sorted({ld for v in vers for ld in v['loaders']})
            p['published'], p['updated'] = vers[-1]['date_published'], vers[0]['date_published']
            PROJECTS[pid] = p


def find_project(key):
    return PROJECTS.get(key) or next((p for p in PROJECTS.values() if p['slug'] == key.lower()), None)


def json_list(qs, name):
    raw = qs.get(name, [None])[0]
    if raw is None:
        return None
    val = json.loads(raw)
    if not isinstance(val, list):
        raise ValueError(name + ' must be a JSON array')
    return [str(x) for x in val]


FACETS = {'project_type': lambda p: [p['project_type']], 'versions': lambda p: p['game_versions'],
          'categories': lambda p: p['categories'] + p['loaders'], 'client_side': lambda p: [p['client_side']],
          'server_side': lambda p: [p['server_side']], 'project_id': lambda p: [p['id']]}


def facet_match(p, f):
    m = re.fullmatch(r'([a-z_]+)\s*(!=|:|=)\s*(.*)', f)
    if not m or m.group(1) not in FACETS:
        raise ValueError('invalid facet: ' + f)
    hit = m.group(3) in FACETS[m.group(1)](p)
    return not hit if m.group(2) == '!=' else hit


def search(qs):
    q = qs.get('query', [''])[0].lower().split()
    groups = json.loads(qs.get('facets', ['[]'])[0])
    if not isinstance(groups, list):
        raise ValueError('facets must be a JSON array')
    limit, offset = int(qs.get('limit', ['10'])[0]), int(qs.get('offset', ['0'])[0])
    if not 0 <= limit <= 100 or offset < 0:
        raise ValueError('limit must be 0..100 and offset >= 0')
    hits = [p for p in PROJECTS.values()
            if all(w in f"{p['title']} {p['description']} {p['slug']}".lower() for w in q)
            and all(any(facet_match(p, f) for f in ([g] if isinstance(g, str) else g)) for g in groups)]
    by = {'newest': 'published', 'updated': 'updated'}.get(qs.get('index', [''])[0])   # default: relevance
    hits.sort(key=lambda p: (p[by],) if by else (all(w in p['title'].lower() for w in q), p['downloads']), reverse=True)
    return {'hits': [{'project_id': p['id'], 'project_type': p['project_type'], 'slug': p['slug'], 'author': p['author'],
                      'title': p['title'], 'description': p['description'], 'categories': p['categories'] + p['loaders'],
                      'versions': p['game_versions'], 'downloads': p['downloads'], 'icon_url': p['icon_url'],
                      'date_created': p['published'], 'date_modified': p['updated'], 'latest_version': p['versions'][0],
                      'client_side': p['client_side'], 'server_side': p['server_side']} for p in hits[offset:offset + limit]],
            'offset': offset, 'limit': limit, 'total_hits': len(hits)}


def fits(v, gv, ld):
    return (not gv or set(gv) & set(v['game_versions'])) and (not ld or set(ld) & set(v['loaders']))


def modrinth(method, path, qs, body):
    if not path.startswith('/v2/'):
        return NOT_FOUND
    parts = path[4:].strip('/').split('/')
    if method == 'GET' and parts == ['search']:
        return 200, search(qs)
    if method == 'GET' and parts == ['projects']:
        return 200, [p for p in map(find_project, json_list(qs, 'ids') or []) if p]
    if method == 'GET' and parts[0] == 'project' and len(parts) in (2, 3):
        p = find_project(parts[1])
        if not p or len(parts) == 3 and parts[2] != 'version':
            return NOT_FOUND
        if len(parts) == 2:
            return 200, p
        gv, ld = json_list(qs, 'game_versions'), json_list(qs, 'loaders')
        return 200, [v for v in map(VERSIONS.get, p['versions']) if fits(v, gv, ld)]
    if method == 'GET' and parts[0] == 'version' and len(parts) == 2:
        v = VERSIONS.get(parts[1])
        return (200, v) if v else NOT_FOUND
    if method == 'POST' and parts in (['version_files'], ['version_files', 'update']):
        req = json.loads(body or b'{}')
        if req.get('algorithm', 'sha1') not in ('sha1', 'sha512') or not isinstance(req.get('hashes'), list):
            raise ValueError('expected {"hashes": [...], "algorithm": "sha1"|"sha512"}')
        found = {str(h): VERSIONS.get(BY_HASH.get(str(h).lower())) for h in req['hashes']}
        found = {h: v for h, v in found.items() if v and v['files'][0]['hashes'][req.get('algorithm', 'sha1')] == h.lower()}
        if parts == ['version_files']:
            return 200, found
        gv, ld = req.get('game_versions'), req.get('loaders')   # newest version of each file's project that meets them
        newest = {h: next((n for n in map(VERSIONS.get, PROJECTS[v['project_id']]['versions']) if fits(n, gv, ld)), None)
                  for h, v in found.items()}
        return 200, {h: n for h, n in newest.items() if n}
    return NOT_FOUND


# ---------------------------------------------------------------- launcher site
PROFILES = {
    'survival': {'mc': '1.21.1', 'neoforge': True, 'display_name': 'Выживание',
                 'description': 'Сервер выживания с модами на NeoForge', 'server_address': '127.0.0.1:25565', 'icon': True,
                 'mods': ['survival-core-1.0.0.jar', 'survival-tweaks-1.2.0.jar'], 'catalogue': 'neo-armory'},
    'creative': {'mc': '1.21.1', 'neoforge': False, 'display_name': 'Творчество',
                 'description': 'Ванильный творческий мир', 'icon': True, 'mods': ['creative-tools-0.3.0.jar']},
    'classic': {'mc': '1.12.2', 'neoforge': False, 'display_name': 'Классика',
                'description': 'Старая версия игры без модов', 'mods': ['classic-extras-1.0.0.jar']}}
ACCOUNTS, LOCK = {}, threading.Lock()
AUTH_ERRORS = {'account_not_found': (404, 'Аккаунт не найден'), 'wrong_password': (401, 'Неверный пароль'),
               'account_exists': (409, 'Аккаунт с таким именем уже существует'),
               'invalid_request': (400, 'Некорректный запрос')}


def build_site():
    for key, pr in PROFILES.items():
        for name in pr['mods']:
            mod_id, ver = name[:-4].rsplit('-', 1)
            put('site', f'/modpacks/{key}/files/{name}', mkzip([
                ('META-INF/MANIFEST.MF', 'Manifest-Version: 1.0\r\n\r\n'),
                ('META-INF/neoforge.mods.toml' if pr['neoforge'] else 'fabric.mod.json',
                 f'modId="{mod_id}"\nversion="{ver}"\n' if pr['neoforge'] else jdump({'schemaVersion': 1, 'id': mod_id, 'version': ver}))]),
                'application/java-archive')
        if pr.get('icon'):
            put('site', f'/icons/{key}.png', png('profile:' + key), 'image/png')


def site_json(path, site):
    if path == '/links.json':
        return {'profiles_url': site + '/profiles.json', 'launcher_version': LAUNCHER_VERSION,
                'launcher_download_url': site + '/download', 'launcher_update_base': site + '/updates'}
    if path == '/profiles.json':
        out = {}
        for key, pr in PROFILES.items():
            out[key] = {k: pr[k] for k in ('mc', 'neoforge', 'display_name', 'description', 'server_address') if k in pr}
            if pr.get('icon'):
                out[key]['icon_url'] = f'{site}/icons/{key}.png'
            out[key]['modpack'] = {'manifest_url': f'{site}/modpacks/{key}/manifest.json'}
        return out
    m = re.fullmatch(r'/modpacks/([^/]+)/manifest\.json', path)
    if m and m.group(1) in PROFILES:
        pr, mods = PROFILES[m.group(1)], []
        for name in pr['mods']:
            data = FILES[('site', f'/modpacks/{m.group(1)}/files/{name}')][0]
            mods.append({'filename': name, 'sha512': sha('sha512', data), 'url': f'{site}/modpacks/{m.group(1)}/files/{name}'})
        if pr.get('catalogue'):
            p = find_project(pr['catalogue'])
            v = next(VERSIONS[i] for i in p['versions'] if pr['mc'] in VERSIONS[i]['game_versions'])
            f = v['files'][0]
            mods.append({'filename': f['filename'], 'sha512': f['hashes']['sha512'], 'url': f['url'],
                         'source': 'modrinth', 'version_id': v['id']})
        return {'mods': mods}
    return None


def hash_password(password, salt):
    return hashlib.pbkdf2_hmac('sha256', password.encode(), salt, 60000)


def session(acc, client_token=None):
    exp = datetime.datetime.now(datetime.timezone.utc) + datetime.timedelta(hours=12)
    return {'username': acc['username'], 'uuid': acc['uuid'], 'accessToken': secrets.token_hex(16),
            'clientToken': client_token or secrets.token_hex(16), 'expires': exp.strftime('%Y-%m-%dT%H:%M:%SZ')}


def auth(action, body):
    def err(code):
        return AUTH_ERRORS[code][0], {'code': code, 'message': AUTH_ERRORS[code][1]}
    try:
        req = json.loads(body or b'')
    except ValueError:
        return err('invalid_request')
    fields = {'login': ('username', 'password'), 'register': ('username', 'password'),
              'password': ('username', 'current_password', 'new_password')}.get(action)
    if not fields:
        return 404, {'code': 'not_found', 'message': 'Неизвестный метод'}
    if not isinstance(req, dict) or not all(isinstance(req.get(f), str) and req[f] for f in fields):
        return err('invalid_request')
    name, ct = req['username'].strip(), req.get('clientToken') if isinstance(req.get('clientToken'), str) else None
    with LOCK:
        acc = ACCOUNTS.get(name.lower())
        if action == 'register':
            if not re.fullmatch(r'[A-Za-z0-9_]{3,16}', name):
                return 400, {'code': 'invalid_request', 'message': 'Ник: 3–16 латинских букв, цифр или _'}
            if acc:
                return err('account_exists')
            salt = secrets.token_bytes(16)
            acc = ACCOUNTS[name.lower()] = {'username': name, 'uuid': uuid.uuid4().hex, 'salt': salt,
                                            'hash': hash_password(req['password'], salt)}
            return 200, session(acc, ct)
        if not acc:
            return err('account_not_found')
        given = req['password'] if action == 'login' else req['current_password']
        if not hmac.compare_digest(hash_password(given, acc['salt']), acc['hash']):
            return err('wrong_password')
        if action == 'password':
            acc['salt'] = secrets.token_bytes(16)
            acc['hash'] = hash_password(req['new_password'], acc['salt'])
        return 200, session(acc, ct)


def build_updates(src, dest):
    tag_dir = os.path.join(dest, LAUNCHER_VERSION)
    shutil.rmtree(dest, ignore_errors=True)   # nothing left over from an earlier run's tests
    os.makedirs(tag_dir)
    def norm(ti):
        ti.mtime, ti.uid, ti.gid, ti.uname, ti.gname = 0, 0, 0, '', ''
        return ti
    names = sorted(os.path.relpath(os.path.join(r, f), src) for r, _, fs in os.walk(src) for f in fs)
    for plat in ('linux-x64', 'linux-arm64', 'osx-x64', 'osx-arm64'):
        fn, buf = f'IxteBex-bin-{plat}.tar.gz', io.BytesIO()
        with tarfile.open(fileobj=buf, mode='w:gz', format=tarfile.PAX_FORMAT) as t:
            for n in names:
                t.add(os.path.join(src, n), n, recursive=False, filter=norm)
        write(os.path.join(tag_dir, fn), buf.getvalue())
        write(os.path.join(tag_dir, fn + '.sha256'), f'{sha("sha256", buf.getvalue())}  {fn}\n')


# ---------------------------------------------------------------- HTTP
class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    timeout = 120
    vhost = None   # None = plain http launcher site

    def log_message(self, fmt, *args):
        log(f'[{self.vhost or "site"}] ' + (fmt % args))

    def do_CONNECT(self):
        host, _, port = self.path.rpartition(':')
        if self.vhost or host not in CTX or port != '443':
            self.close_connection = True
            return self.reply(403, b'only these hosts are served: ' + ', '.join(HOSTS).encode() + b'\n', 'text/plain')
        self.send_response(200, 'Connection Established')
        self.end_headers()
        self.wfile.flush()
        self.close_connection = True
        try:
            tls = CTX[host].wrap_socket(self.connection, server_side=True)
        except (ssl.SSLError, OSError) as e:
            return log(f'[{host}] TLS handshake failed: {e}')
        try:
            HOST_HANDLERS[host](tls, self.client_address, self.server)
        except (ssl.SSLError, OSError) as e:
            log(f'[{host}] connection error: {e}')
        finally:
            tls.close()

    def do_GET(self):   # also HEAD and POST
        self.dispatch(self.command)
    do_HEAD = do_POST = do_GET

    def reply(self, code, data, ctype='application/json; charset=utf-8', extra=()):
        if not isinstance(data, bytes):
            data = jdump(data)
        self.send_response(code)
        self.send_header('Content-Type', ctype)
        self.send_header('Content-Length', str(len(data)))
        for k, v in extra:
            self.send_header(k, v)
        self.end_headers()
        if self.command != 'HEAD':
            self.wfile.write(data)

    def dispatch(self, method):
        body = self.rfile.read(int(self.headers.get('Content-Length') or 0)) if method == 'POST' else b''
        u = urlsplit(self.path)
        path, qs = u.path, parse_qs(u.query)
        try:
            if self.vhost == 'api.modrinth.com':
                return self.reply(*modrinth(method, path, qs, body))
            if self.vhost is None:
                return self.site(method, path, body)
            f = FILES.get((self.vhost, path))
            m = re.fullmatch(r'(.+)\.(sha1|sha256|sha512|md5)', path)
            if f is None and m and (self.vhost, m.group(1)) in FILES:   # maven-style checksum sidecars
                f = (sha(m.group(2), FILES[(self.vhost, m.group(1))][0]).encode(), 'text/plain')
            if f is None and self.vhost == 'meta.fabricmc.net' and path.startswith('/v2/versions/loader/'):
                f = (b'[]', 'application/json')   # unknown game version: no loaders, like the real meta
            if f is None or method == 'POST':
                return self.reply(404, b'Not Found\n', 'text/plain')
            self.reply(200, f[0], f[1])
        except (ValueError, KeyError, TypeError) as e:
            self.reply(400, {'error': 'invalid_input', 'description': str(e)})

    def site(self, method, path, body):
        site = 'http://' + self.headers.get('Host', f'127.0.0.1:{self.server.server_address[1]}')
        if method == 'POST':
            m = re.fullmatch(r'/api/auth/(\w+)', path)
            return self.reply(*auth(m.group(1), body)) if m else self.reply(404, {'code': 'not_found', 'message': 'Не найдено'})
        doc = site_json(path, site)
        if doc is not None:
            return self.reply(200, doc)
        if path == '/download':
            return self.reply(302, b'', 'text/plain', [('Location', f'{site}/updates/{LAUNCHER_VERSION}/IxteBex-bin-linux-x64.tar.gz')])
        m = re.fullmatch(r'/updates/([\w.+-]+)/(IxteBex-bin-[\w.-]+)', path)
        if m and '..' not in path:
            p = os.path.join(UPDATES, m.group(1), m.group(2))
            if os.path.isfile(p):
                with open(p, 'rb') as f:
                    return self.reply(200, f.read(), 'text/plain' if p.endswith('.sha256') else 'application/octet-stream')
        f = FILES.get(('site', path))
        self.reply(*((200, f[0], f[1]) if f else (404, b'Not Found\n', 'text/plain')))


class Server(http.server.ThreadingHTTPServer):
    daemon_threads = True

    def handle_error(self, request, client_address):
        log(f'[stubs] error from {client_address}: {sys.exc_info()[1]!r}')


def main():
    global CTX, HOST_HANDLERS, UPDATES
    ap = argparse.ArgumentParser(description='Stand-in servers for IxteBex (local runs and tests only)')
    ap.add_argument('--port', type=int, default=0)
    ap.add_argument('--update-src', default=os.path.join(HERE, 'update'))
    args = ap.parse_args()
    env = os.path.join(RUN, 'env')
    os.makedirs(RUN, exist_ok=True)
    if os.path.exists(env):
        os.remove(env)
    CTX, bundle = make_certs()
    HOST_HANDLERS = {h: type('Handler_' + h, (Handler,), {'vhost': h}) for h in HOSTS}
    jars = build_jars()
    java_home = make_java21()
    build_loaders(jars, build_mojang(jars['game']))
    build_modrinth()
    build_site()
    UPDATES = os.path.join(RUN, 'updates')
    build_updates(os.path.abspath(args.update_src), UPDATES)
    srv = Server(('127.0.0.1', args.port), Handler)
    url = f'http://127.0.0.1:{srv.server_address[1]}'
    values = {'HTTPS_PROXY': url, 'https_proxy': url, 'SSL_CERT_FILE': bundle, 'IXTEBEX_SITE_URL': url,
              'IXTEBEX_STUB_UPDATES': UPDATES, 'JAVA_HOME': java_home}

    def stop(*_):
        threading.Thread(target=srv.shutdown, daemon=True).start()
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    text = ''.join(f'export {k}={shlex.quote(v)}\n' for k, v in values.items())
    write(env + '.tmp', text)
    os.replace(env + '.tmp', env)   # last: its presence means ready
    log(f'[stubs] ready on {url}; env in {env}')
    try:
        srv.serve_forever()
    finally:
        if os.path.exists(env) and open(env).read() == text:   # only our own env file
            os.remove(env)
        log('[stubs] stopped')


if __name__ == '__main__':
    main()
