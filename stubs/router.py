#!/usr/bin/python3
"""Stand-in for a MikroTik router on RouterOS v7, as TorsaTor talks to it (MikrotikClient,
FtpUploader, RouterScanner): the REST API at http://127.0.0.1:{8099,80,87}/rest/... (Basic auth,
admin/secret until the program changes it), FTP on the folder that /file lists (pyftpdlib, passive),
and MNDP discovery answers on UDP 127.0.0.1:5678. Menus live in memory, seeded on start; files live
in --dir. Debug: GET /__state shows everything, POST /__reset makes it a fresh device again.
Run: ../shared/isolated /usr/bin/python3 stubs/router.py [--dir D] [--ports 8099,80] [--ftp-port 21]
"""
import argparse, base64, datetime, ipaddress, json, logging, os, re, secrets, shutil, socket, struct
import sys, tempfile, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qsl

LOCK = threading.RLock()
ThreadingHTTPServer.request_queue_size = 64
ST = {}                    # menu path -> list of items, or dict for a singleton menu
FILE_IDS = {}              # file name under --dir -> stable .id
CNT = [0]
SKEW = [0.0]               # seconds added to the real clock by /system/clock/set time/date
START = time.time()
ROOT = ""
LOGF = None
FLAGS = {"disabled", "enabled", "allow-remote-requests", "update-time", "dont-require-permissions", "hotspot",
         "container", "running", "add-default-route", "use-peer-dns", "time-zone-autodetect", "ddns-enabled"}
UNIQUE = {"/ip/hotspot/user", "/ip/hotspot/user/profile", "/ip/hotspot/profile", "/ip/hotspot", "/system/script",
          "/system/scheduler", "/interface/wireguard", "/user", "/interface/wifi/configuration"}
SINGLE = ["/system/resource", "/system/identity", "/system/routerboard", "/system/clock", "/system/ntp/client",
          "/ip/cloud", "/system/device-mode", "/ip/dns"]
DEFAULTS = {
    "/ip/hotspot/user": {"profile": "default", "disabled": "false", "dynamic": "false", "uptime": "0s",
                         "bytes-in": "0", "bytes-out": "0", "packets-in": "0", "packets-out": "0"},
    "/ip/hotspot/user/profile": {"shared-users": "1", "add-mac-cookie": "true", "idle-timeout": "none",
                                 "keepalive-timeout": "2m", "status-autorefresh": "1m", "default": "false"},
    "/system/script": {"owner": "admin", "policy": "ftp,reboot,read,write,policy,test,password,sniff,sensitive,romon",
                       "dont-require-permissions": "false", "run-count": "0", "invalid": "false"},
    "/system/scheduler": {"owner": "admin", "start-time": "startup", "interval": "0s", "run-count": "0",
                          "disabled": "false", "policy": "ftp,reboot,read,write,policy,test,password,sniff,sensitive,romon"},
    "/interface/wireguard": {"mtu": "1420", "listen-port": "13231", "disabled": "false", "running": "true"},
    "/interface/wireguard/peers": {"disabled": "false", "rx": "0", "tx": "0", "endpoint-port": "0"},
    "/ip/address": {"disabled": "false", "dynamic": "false", "invalid": "false"},
    "/ip/firewall/filter": {"disabled": "false", "dynamic": "false", "invalid": "false", "bytes": "0", "packets": "0"},
    "/ip/firewall/nat": {"disabled": "false", "dynamic": "false", "invalid": "false", "bytes": "0", "packets": "0"},
    "/ip/hotspot/ip-binding": {"type": "regular", "server": "all", "disabled": "false"},
    "/system/ntp/client/servers": {"disabled": "false", "dynamic": "false"},
    "/user": {"group": "full", "disabled": "false"},
}


def log(msg):
    line = time.strftime("%H:%M:%S ") + msg
    print(line, flush=True)
    if LOGF:
        with open(LOGF, "a") as f: f.write(line + "\n")


def new_id():
    CNT[0] += 1
    return "*%X" % CNT[0]


def tz_offset(name):
    try:
        from zoneinfo import ZoneInfo
        return int(ZoneInfo(name).utcoffset(datetime.datetime.utcnow()).total_seconds())
    except Exception:
        return None


def fmt_off(s):
    return "%s%02d:%02d" % ("-" if s < 0 else "+", abs(s) // 3600, abs(s) % 3600 // 60)


def now_local():   # the router's wall clock: UTC + its gmt-offset (+ any clock set)
    c = ST.get("/system/clock", {})
    off = tz_offset(c.get("time-zone-name", "UTC")) or 0
    return datetime.datetime.utcfromtimestamp(time.time() + SKEW[0] + off)


def ros_dur(sec):
    sec, out = int(sec), ""
    for unit, n in (("w", 604800), ("d", 86400), ("h", 3600), ("m", 60)):
        if sec >= n: out += "%d%s" % (sec // n, unit); sec %= n
    return out + ("%ds" % sec if sec or not out else "")


def seed():
    ST.clear(); FILE_IDS.clear(); SKEW[0] = 0.0; CNT[0] = 0
    ST["/system/clock"] = {"time-zone-name": "Asia/Bangkok", "time-zone-autodetect": "false", "dst-active": "false"}
    d = lambda mins: (now_local() + datetime.timedelta(minutes=mins)).strftime("%Y-%m-%d %H:%M:%S")
    p1 = "profile_1Hour-se:-co:500-pr:-lu:7-lp:7-ut:0d 01:00:00-bt:--kt:false-nu:true-np:true-tp:2-cl:6-ct:N-mb:1"
    p2 = "profile_1Day-se:-co:1000-pr:-lu:7-lp:7-ut:1d 00:00:00-bt:2048-kt:false-nu:true-np:true-tp:2-cl:8-ct:X-mb:1"
    mac = ["48:8F:5A:3C:21:0%d" % i for i in range(10)]
    ST.update({
        "/system/resource": {"cpu-load": "3", "free-memory": "812646400", "total-memory": "1073741824",
                             "version": "7.16.2 (stable)", "board-name": "hAP ax^2", "architecture-name": "arm64",
                             "platform": "MikroTik", "cpu": "ARM64", "cpu-count": "4", "cpu-frequency": "864",
                             "free-hdd-space": "95432704", "total-hdd-space": "134217728",
                             "build-time": "2024-11-13 10:09:20", "factory-software": "7.5"},
        "/system/identity": {"name": "HotspotLab"},
        "/system/routerboard": {"routerboard": "true", "board-name": "hAP ax^2", "model": "C52iG-5HaxD2HaxD",
                                "serial-number": "HF90A7C3D21", "firmware-type": "ipq6000", "factory-firmware": "7.5",
                                "current-firmware": "7.16.2", "upgrade-firmware": "7.16.2"},
        "/system/ntp/client": {"enabled": "false", "mode": "unicast", "servers": "", "vrf": "main", "status": "stopped"},
        "/ip/cloud": {"ddns-enabled": "false", "update-time": "false", "status": "unknown"},
        "/system/device-mode": {"mode": "advanced", "hotspot": "true", "container": "false", "scheduler": "true",
                                "fetch": "true", "socks": "true"},
        "/ip/dns": {"servers": "8.8.8.8,1.1.1.1", "dynamic-servers": "", "allow-remote-requests": "true",
                    "cache-size": "2048KiB", "cache-used": "37KiB", "max-udp-packet-size": "4096"},
    })
    ST["/system/clock"]["gmt-offset"] = fmt_off(tz_offset("Asia/Bangkok") or 0)
    menus = {
        "/user": [{"name": "admin", "group": "full", "_password": "secret", "last-logged-in": d(-60)}],
        "/ip/service": [{"name": n, "port": p, "disabled": dis, "address": "", "invalid": "false"} for n, p, dis in
                        (("telnet", "23", "true"), ("ftp", "21", "false"), ("www", "80", "false"), ("ssh", "22", "false"),
                         ("www-ssl", "443", "true"), ("api", "8728", "false"), ("winbox", "8291", "false"),
                         ("api-ssl", "8729", "true"))],
        "/interface/ethernet": [{"name": "ether%d" % i, "default-name": "ether%d" % i, "mac-address": mac[i],
                                 "mtu": "1500", "running": "true" if i < 3 else "false", "disabled": "false",
                                 "speed": "1G-baseT-full"} for i in range(1, 6)],
        "/interface/wifi/configuration": [{"name": "cfg-5g", "ssid": "HotspotLab", "country": "Thailand"},
                                          {"name": "cfg-2g", "ssid": "HotspotLab-2G", "country": "Thailand"}],
        "/interface/wifi": [{"name": "wifi1", "default-name": "wifi1", "configuration": "cfg-5g", "band": "5ghz-ax",
                             "mac-address": mac[6], "disabled": "false", "running": "true"},
                            {"name": "wifi2", "default-name": "wifi2", "configuration": "cfg-2g", "band": "2ghz-ax",
                             "mac-address": mac[7], "disabled": "false", "running": "true"}],
        "/interface/wireless": [{"name": "wlan1", "default-name": "wlan1", "ssid": "HotspotLab-Legacy",
                                 "band": "2ghz-b/g/n", "mode": "ap-bridge", "mac-address": mac[8], "disabled": "true"}],
        "/ip/dhcp-client": [{"interface": "ether1", "status": "bound", "address": "100.64.12.34/24",
                             "gateway": "100.64.12.1", "add-default-route": "true", "use-peer-dns": "true",
                             "disabled": "false", "dynamic": "false", "invalid": "false"}],
        "/interface/list/member": [{"list": "WAN", "interface": "ether1", "disabled": "false", "dynamic": "false"},
                                   {"list": "LAN", "interface": "bridge", "disabled": "false", "dynamic": "false"}],
        "/system/script": [], "/system/scheduler": [], "/system/ntp/client/servers": [],
        "/interface/wireguard": [], "/interface/wireguard/peers": [],
        "/ip/hotspot": [{"name": "hotspot1", "interface": "bridge-hotspot", "profile": "hsprof1",
                         "address-pool": "hs-pool-1", "idle-timeout": "5m", "keepalive-timeout": "none",
                         "addresses-per-mac": "unlimited", "disabled": "false", "invalid": "false", "HTTPS": "false"}],
        "/ip/hotspot/profile": [
            {"name": "default", "default": "true", "hotspot-address": "0.0.0.0", "dns-name": "",
             "html-directory": "hotspot", "login-by": "cookie,http-chap", "http-cookie-lifetime": "3d"},
            {"name": "hsprof1", "default": "false", "hotspot-address": "10.5.50.1", "dns-name": "login.wifi",
             "html-directory": "hotspot", "login-by": "cookie,http-chap,http-pap", "http-cookie-lifetime": "3d"}],
        "/ip/hotspot/user/profile": [
            dict(DEFAULTS["/ip/hotspot/user/profile"], name="default", default="true"),
            dict(DEFAULTS["/ip/hotspot/user/profile"], name=p1, **{"rate-limit": "2M/5M"}),
            dict(DEFAULTS["/ip/hotspot/user/profile"], name=p2, **{"rate-limit": "5M/10M"})],
        # A user's counters hold its finished sessions; both seeded vouchers are in their first one.
        "/ip/hotspot/user": [
            dict(DEFAULTS["/ip/hotspot/user"], name="482915", password="482915", profile=p1,
                 **{"mac-address": mac[2],
                    "comment": "TicketPro-pn:1Hour-dc:%s-ot:1-em:0-po:P-da:%s-ex:%s-mc:%s" % (d(-180), d(-21), d(39), mac[2])}),
            dict(DEFAULTS["/ip/hotspot/user"], name="731064", password="731064", profile=p1,
                 comment="TicketPro-pn:1Hour-dc:%s-ot:1-em:0-po:P" % d(-180)),
            dict(DEFAULTS["/ip/hotspot/user"], name="K7P2QX9A", password="K7P2QX9A", profile=p2,
                 **{"limit-bytes-total": "2147483648",
                    "comment": "TicketPro-pn:1Day-dc:%s-ot:1-em:0-po:B-da:%s-ex:%s" % (d(-600), d(-300), d(1140))}),
            dict(DEFAULTS["/ip/hotspot/user"], name="HX4N9Q", password="HX4N9Q", profile="default", comment="TP-ADMIN")],
        "/ip/hotspot/active": [
            {"server": "hotspot1", "user": "482915", "address": "10.5.50.12", "mac-address": mac[2], "login-by": "http-pap",
             "uptime": "21m4s", "idle-time": "0s", "bytes-in": "48211040", "bytes-out": "3120944", "radius": "false"},
            {"server": "hotspot1", "user": "K7P2QX9A", "address": "10.5.50.17", "mac-address": mac[3], "login-by": "cookie",
             "uptime": "3h12m", "idle-time": "4s", "bytes-in": "912003110", "bytes-out": "61204455", "radius": "false"}],
        "/ip/hotspot/host": [
            {"mac-address": mac[2], "address": "10.5.50.12", "to-address": "10.5.50.12", "server": "hotspot1",
             "uptime": "25m", "authorized": "true", "bypassed": "false"},
            {"mac-address": mac[3], "address": "10.5.50.17", "to-address": "10.5.50.17", "server": "hotspot1",
             "uptime": "3h15m", "authorized": "true", "bypassed": "false"},
            {"mac-address": mac[4], "address": "10.5.50.20", "to-address": "10.5.50.20", "server": "hotspot1",
             "uptime": "2m", "authorized": "false", "bypassed": "false"},
            {"mac-address": mac[5], "address": "10.5.50.250", "to-address": "10.5.50.250", "server": "hotspot1",
             "uptime": "2d", "authorized": "false", "bypassed": "true"}],
        "/ip/hotspot/ip-binding": [
            {"mac-address": mac[5], "address": "10.5.50.250", "to-address": "", "server": "all", "type": "bypassed",
             "comment": "office printer", "disabled": "false"},
            {"mac-address": "6A:11:22:33:44:55", "address": "", "to-address": "", "server": "all", "type": "blocked",
             "comment": "", "disabled": "false"}],
        "/ip/dhcp-server/lease": [
            {"address": "10.5.50.12", "active-address": "10.5.50.12", "mac-address": mac[2], "host-name": "Galaxy-A15",
             "status": "bound", "server": "hs-dhcp", "dynamic": "true"},
            {"address": "10.5.50.17", "active-address": "10.5.50.17", "mac-address": mac[3], "host-name": "iPhone",
             "status": "bound", "server": "hs-dhcp", "dynamic": "true"},
            {"address": "10.5.50.20", "active-address": "10.5.50.20", "mac-address": mac[4], "host-name": "",
             "status": "bound", "server": "hs-dhcp", "dynamic": "true"}],
        "/ip/address": [
            {"address": "192.168.88.1/24", "network": "192.168.88.0", "interface": "bridge", "disabled": "false"},
            {"address": "10.5.50.1/24", "network": "10.5.50.0", "interface": "bridge-hotspot", "disabled": "false"},
            {"address": "100.64.12.34/24", "network": "100.64.12.0", "interface": "ether1", "dynamic": "true"}],
        "/ip/firewall/filter": [
            {"chain": "input", "action": "accept", "connection-state": "established,related,untracked",
             "comment": "defconf: accept established,related,untracked"},
            {"chain": "input", "action": "accept", "protocol": "icmp", "comment": "defconf: accept ICMP"},
            {"chain": "input", "action": "drop", "in-interface-list": "!LAN", "comment": "defconf: drop all not coming from LAN"}],
        "/ip/firewall/nat": [{"chain": "srcnat", "action": "masquerade", "out-interface-list": "WAN",
                              "comment": "defconf: masquerade"}],
    }
    for path, items in menus.items():
        ST[path] = []
        for it in items:
            full = {".id": new_id()}
            full.update(DEFAULTS.get(path, {}))
            full.update(it)
            ST[path].append(full)


def seed_files():
    os.makedirs(os.path.join(ROOT, "hotspot"), exist_ok=True)
    pages = {"login.html": "<html><body><form name=\"login\" action=\"$(link-login-only)\" method=\"post\">"
                           "<input name=\"username\"><input name=\"password\" type=\"password\"></form></body></html>\n",
             "status.html": "<html><body>$(username) $(uptime)</body></html>\n",
             "logout.html": "<html><body>logged out</body></html>\n"}
    for n, t in pages.items():
        with open(os.path.join(ROOT, "hotspot", n), "w") as f: f.write(t)


# ---- /file: the folder FTP serves -----------------------------------------------------------
def files():
    out = []
    for dp, dirs, fns in os.walk(ROOT):
        dirs.sort()
        for nm in sorted(dirs) + sorted(fns):
            full = os.path.join(dp, nm)
            rel = os.path.relpath(full, ROOT).replace(os.sep, "/")
            if rel not in FILE_IDS: FILE_IDS[rel] = new_id()
            st, isdir = os.stat(full), os.path.isdir(full)
            ext = os.path.splitext(nm)[1]
            it = {".id": FILE_IDS[rel], "name": rel, "type": "directory" if isdir else (ext + " file" if ext else "file"),
                  "creation-time": datetime.datetime.fromtimestamp(st.st_mtime).strftime("%Y-%m-%d %H:%M:%S")}
            if not isdir:
                it["size"] = str(st.st_size)
                if st.st_size < 4096:   # RouterOS shows contents of small files only
                    try:
                        with open(full, "rb") as f: it["contents"] = f.read().decode("utf-8")
                    except Exception: pass
            out.append(it)
    return out


def file_path(name):
    full = os.path.normpath(os.path.join(ROOT, name.lstrip("/")))
    if not full.startswith(os.path.normpath(ROOT) + os.sep): raise ValueError("bad file name")
    return full


def write_file(name, text):
    full = file_path(name)
    os.makedirs(os.path.dirname(full), exist_ok=True)
    with open(full, "w") as f: f.write(text)


# ---- generic menu operations --------------------------------------------------------------
class Bad(Exception):
    pass


def norm(body):
    if not isinstance(body, dict): raise Bad("expected a JSON object")
    out = {}
    for k, v in body.items():
        if isinstance(v, bool): v = "true" if v else "false"
        elif v is None: v = ""
        elif isinstance(v, (int, float)): v = str(int(v)) if float(v).is_integer() else str(v)
        elif not isinstance(v, str): v = json.dumps(v)
        if k in FLAGS and v in ("yes", "no"): v = "true" if v == "yes" else "false"
        out[k] = v
    return out


def items(p):
    return files() if p == "/file" else ST[p]


def find(p, key):
    for it in items(p):
        if it[".id"] == key: return it
    for it in items(p):
        if it.get("name") == key: return it
    return None


def view(p, it):
    v = {k: val for k, val in it.items() if not k.startswith("_")}
    if p == "/interface/wifi":   # the client reads ssid from the nested configuration object
        cfg = find("/interface/wifi/configuration", it.get("configuration", ""))
        if cfg: v["configuration"] = dict(cfg)
    elif p == "/system/clock":
        now = now_local()
        v.update({"time": now.strftime("%H:%M:%S"), "date": now.strftime("%Y-%m-%d")})
    elif p == "/system/resource":
        v["uptime"] = ros_dur(time.time() - START)
    return v


def check(p, props, it):
    name = props.get("name")
    if p in UNIQUE and name is not None:
        for o in ST[p]:
            if o is not it and o.get("name") == name:
                raise Bad("failure: already have item with such name")
    if p == "/ip/hotspot/user":
        if it is None and not name: raise Bad("failure: name not specified")
        prof = props.get("profile")
        if prof is not None and not any(x.get("name") == prof for x in ST["/ip/hotspot/user/profile"]):
            raise Bad("input does not match any value of profile")
        srv = props.get("server")
        if srv not in (None, "", "all") and not any(x.get("name") == srv for x in ST["/ip/hotspot"]):
            raise Bad("input does not match any value of server")
    if p == "/interface/wifi" and "ssid" in props:   # v7 wifi keeps ssid on its configuration
        raise Bad("unknown parameter ssid")


def settle(p, it):
    if p == "/user" and "password" in it: it["_password"] = it.pop("password")
    if p == "/interface/wireguard":
        if "private-key" not in it: it["private-key"] = base64.b64encode(secrets.token_bytes(32)).decode()
        if "public-key" not in it: it["public-key"] = base64.b64encode(secrets.token_bytes(32)).decode()
        it["running"] = "false" if it.get("disabled") == "true" else "true"
    if p == "/interface/wireguard/peers" and it.get("endpoint-address", "").startswith("127.") and "last-handshake" not in it:
        it.update({"last-handshake": "4s", "rx": "2960", "tx": "3404"})   # the hub stand-in sits on loopback
    if p == "/ip/address" and "address" in it:
        try: it["network"] = str(ipaddress.ip_interface(it["address"]).network.network_address)
        except ValueError: raise Bad("invalid value for argument address")
    if p == "/system/clock" and "time-zone-name" in it:
        off = tz_offset(it["time-zone-name"])
        if off is None: raise Bad("invalid value for argument time-zone-name")
        it["gmt-offset"] = fmt_off(off)


def create(p, body):
    props = norm(body)
    if p == "/file" and props.get("type") == "directory":
        os.makedirs(file_path(props.get("name", "")), exist_ok=True)
    elif p == "/file":
        write_file(props.get("name", ""), props.get("contents", ""))
    if p == "/file":
        return find("/file", props.get("name", "").lstrip("/"))
    before = props.pop("place-before", None)
    check(p, props, None)
    it = {".id": new_id()}
    it.update(DEFAULTS.get(p, {}))
    it.update(props)
    settle(p, it)
    lst = ST[p]
    idx = next((i for i, o in enumerate(lst) if o[".id"] == before), len(lst))
    lst.insert(idx, it)
    return it


def update(p, it, body):
    props = norm(body)
    props.pop(".id", None); props.pop("numbers", None)
    if p == "/file":
        write_file(it["name"], props.get("contents", it.get("contents", "")))
        return find("/file", it[".id"])
    check(p, props, it)
    new = dict(it); new.update(props)
    settle(p, new)
    it.clear(); it.update(new)
    return it


def remove(p, it):
    if it.get("default") == "true": raise Bad("failure: default item can not be removed")
    if p == "/file":
        full = file_path(it["name"])
        shutil.rmtree(full) if os.path.isdir(full) else os.remove(full)
    else:
        ST[p].remove(it)


# ---- scripts: tp-bulk / tp-bulk-del are carried out, anything else is only stored ----------
STR = r'"(?:[^"\\]|\\.)*"'
BULK = re.compile(r'^\s*((?::local \w+ (?:%s|[^;\s]+);\s*)*):foreach n in=\{((?:%s;?)*)\} do=\{\s*'
                  r':do \{ (/ip hotspot user (?:add [^{}]*?|remove \[find where name=\$n\];)) \} on-error=\{\}\s*\}\s*$' % (STR, STR))


def unq(s):
    return re.sub(r'\\(.)', r'\1', s[1:-1]) if s.startswith('"') else s


def run_script(it):
    it["run-count"] = str(int(it.get("run-count", "0")) + 1)
    it["last-started"] = now_local().strftime("%Y-%m-%d %H:%M:%S")
    m = BULK.match(it.get("source", ""))
    if not m:
        log("  script %s stored text not run" % it.get("name"))
        return
    local = {k: unq(v) for k, v in re.findall(r':local (\w+) (%s|[^;\s]+);' % STR, m.group(1))}
    names, cmd, done = [unq(s) for s in re.findall(STR, m.group(2))], m.group(3), 0
    for n in names:
        env = dict(local, n=n)
        try:
            if cmd.startswith("/ip hotspot user add"):
                args = re.findall(r'([\w-]+)=(\$\w+|%s|\S+)' % STR, cmd[len("/ip hotspot user add"):])
                create("/ip/hotspot/user", {k: env.get(v[1:], "") if v.startswith("$") else unq(v) for k, v in args})
            else:
                for u in [u for u in ST["/ip/hotspot/user"] if u.get("name") == n]: remove("/ip/hotspot/user", u)
            done += 1
        except Bad:
            pass   # on-error={}
    log("  script %s: %s for %d/%d names" % (it.get("name"), cmd.split(" [")[0], done, len(names)))


# ---- REST dispatch ------------------------------------------------------------------------
def ids_of(body):
    return [x for x in re.split(r"[,\s]+", str(body.get(".id", body.get("numbers", "")))) if x]


def command(p, cmd, body):
    if cmd == "add": return {"ret": create(p, body)[".id"]}
    if cmd == "print": return [view(p, i) for i in items(p)]
    if cmd not in ("set", "remove", "enable", "disable", "run") or (cmd == "run" and p != "/system/script"):
        raise Bad("no such command")
    targets = [find(p, i) for i in ids_of(body)]
    if not targets or None in targets: raise Bad("no such item")
    for it in targets:
        if cmd == "set": update(p, it, body)
        elif cmd == "remove": remove(p, it)
        elif cmd == "run": run_script(it)
        else: update(p, it, {"disabled": "true" if cmd == "disable" else "false"})
    return []


def rest(method, p, query, body):
    p = "/" + p.strip("/")
    if p in SINGLE:
        if method == "GET": return 200, view(p, ST[p])
        if method == "PATCH": return 200, view(p, update(p, ST[p], body))
        raise Bad("no such command")
    base, _, last = p.rpartition("/")
    if base in SINGLE and method == "POST":
        if last in ("set", "update"):   # /x/set, /system/device-mode/update
            props = norm(body)
            if base == "/system/clock" and ("time" in props or "date" in props):
                now = now_local()
                t = datetime.datetime.strptime(props.pop("date", now.strftime("%Y-%m-%d")) + " " +
                                               props.pop("time", now.strftime("%H:%M:%S")), "%Y-%m-%d %H:%M:%S")
                SKEW[0] += (t - now).total_seconds()
            if base == "/system/device-mode" and props.get("mode") == "advanced": props.setdefault("hotspot", "true")
            update(base, ST[base], props)
            return 200, []
        if last == "print": return 200, view(base, ST[base])
        raise Bad("no such command")
    if isinstance(ST.get(p), list) or p == "/file":
        if method == "GET":
            flt = [(k, v) for k, v in query if k != ".proplist"]
            props = [x for k, v in query if k == ".proplist" for x in v.split(",")]
            out = [view(p, i) for i in items(p) if all(i.get(k) == v for k, v in flt)]
            return 200, [{k: v for k, v in o.items() if k in props or k == ".id"} for o in out] if props else out
        if method == "PUT": return 201, view(p, create(p, body))
        raise Bad("no such command")
    if isinstance(ST.get(base), list) or base == "/file":
        if method == "POST": return 200, command(base, last, body)
        it = find(base, last)
        if it is None: raise Bad("no such item")
        if method == "GET": return 200, view(base, it)
        if method == "PATCH": return 200, view(base, update(base, it, body))
        if method == "DELETE": remove(base, it); return 204, None
    raise Bad("no such command or directory (%s)" % p.strip("/").replace("/", " "))


def auth_ok(user, pw):
    return any(u.get("name") == user and u.get("_password", "") == pw and u.get("disabled") != "true" for u in ST["/user"])


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"   # so Expect: 100-continue gets its 100 at once

    def log_message(self, *a):
        pass

    def reply(self, code, obj):
        data = b"" if obj is None else json.dumps(obj).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.send_header("Connection", "close")
        if code == 401: self.send_header("WWW-Authenticate", 'Basic realm="RouterOS"')
        self.end_headers()
        self.wfile.write(data)
        self.close_connection = True
        log("%s :%d %s -> %d" % (self.command, self.server.server_port, self.path, code))

    def handle_any(self):
        u = urlsplit(self.path)
        n = int(self.headers.get("Content-Length") or 0)
        raw = self.rfile.read(n) if n else b""
        with LOCK:
            if u.path == "/__state":
                return self.reply(200, {"menus": ST, "files": files()})
            if u.path == "/__reset" and self.command == "POST":
                for e in os.listdir(ROOT):
                    f = os.path.join(ROOT, e)
                    shutil.rmtree(f) if os.path.isdir(f) else os.remove(f)
                seed(); seed_files()
                return self.reply(200, {"ok": True})
            if not u.path.startswith("/rest"):
                return self.reply(400, {"error": 400, "message": "Bad Request", "detail": "REST lives under /rest"})
            user, pw = "", ""
            try:
                a = self.headers.get("Authorization", "")
                user, _, pw = base64.b64decode(a[6:]).decode("utf-8").partition(":") if a.startswith("Basic ") else ("", "", "")
            except Exception: pass
            if not auth_ok(user, pw):
                return self.reply(401, {"error": 401, "message": "Unauthorized"})
            try:
                body = json.loads(raw.decode("utf-8")) if raw.strip() else {}
                code, obj = rest(self.command, u.path[5:], parse_qsl(u.query, keep_blank_values=True), body)
                self.reply(code, obj)
            except (Bad, ValueError, OSError) as e:
                self.reply(400, {"error": 400, "message": "Bad Request", "detail": str(e)})

    do_GET = do_PUT = do_PATCH = do_DELETE = do_POST = handle_any


# ---- FTP and MNDP -------------------------------------------------------------------------
def serve_ftp(port):
    from pyftpdlib.authorizers import DummyAuthorizer, AuthenticationFailed
    from pyftpdlib.handlers import FTPHandler
    from pyftpdlib.servers import FTPServer

    class Auth(DummyAuthorizer):   # checks the router's current /user passwords on every login
        def validate_authentication(self, user, pw, handler):
            with LOCK:
                if not auth_ok(user, pw): raise AuthenticationFailed("Login incorrect.")
        def get_home_dir(self, user): return ROOT
        def has_perm(self, user, perm, path=None): return True
        def get_perms(self, user): return "elradfmwMT"
        def get_msg_login(self, user): return "User %s logged in." % user
        def get_msg_quit(self, user): return "Goodbye."
    FTPHandler.authorizer = Auth()
    FTPHandler.banner = "%s FTP server (MikroTik 7.16.2) ready" % ST["/system/identity"]["name"]
    FTPServer(("127.0.0.1", port), FTPHandler).serve_forever()


def tlv(t, v):
    return struct.pack(">HH", t, len(v)) + v


def serve_mndp(port):
    s = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    s.bind(("127.0.0.1", port))
    seq = 0
    while True:
        data, addr = s.recvfrom(2048)
        if b"\x00\x01\x00\x06" in data: continue   # another router's announcement, not a probe
        with LOCK:
            mac = bytes.fromhex(ST["/interface/ethernet"][0]["mac-address"].replace(":", "")) if ST["/interface/ethernet"] else b"\0" * 6
            pkt = struct.pack(">HH", 0, seq & 0xFFFF) + tlv(1, mac) + tlv(5, ST["/system/identity"]["name"].encode()) + \
                tlv(7, ST["/system/resource"]["version"].encode()) + tlv(8, b"MikroTik") + \
                tlv(10, struct.pack("<I", int(time.time() - START))) + tlv(12, ST["/system/resource"]["board-name"].encode()) + \
                tlv(16, b"bridge") + tlv(17, socket.inet_aton("127.0.0.1"))
        seq += 1
        s.sendto(pkt, addr)
        log("MNDP probe from %s:%d answered" % addr)


def main():
    global ROOT, LOGF
    ap = argparse.ArgumentParser(description="RouterOS v7 stand-in (REST, FTP, MNDP) on 127.0.0.1")
    ap.add_argument("--dir", help="router storage = FTP root (default: a new temp dir)")
    ap.add_argument("--ports", default="8099,80,87", help="REST ports, comma separated (87: where one-click setup moves www)")
    ap.add_argument("--ftp-port", type=int, default=21)
    ap.add_argument("--mndp-port", type=int, default=5678)
    ap.add_argument("--log", help="also append the request log to this file")
    a = ap.parse_args()
    ROOT = os.path.abspath(a.dir or tempfile.mkdtemp(prefix="router-"))
    LOGF = a.log
    fresh = not os.path.isdir(ROOT) or not os.listdir(ROOT)
    os.makedirs(ROOT, exist_ok=True)
    logging.basicConfig(level=logging.INFO, format="%(asctime)s FTP %(message)s", datefmt="%H:%M:%S",
                        handlers=[logging.StreamHandler(sys.stdout)] + ([logging.FileHandler(LOGF)] if LOGF else []))
    seed()
    if fresh: seed_files()
    for port in [int(x) for x in a.ports.split(",") if x]:
        srv = ThreadingHTTPServer(("127.0.0.1", port), Handler)
        srv.daemon_threads = True
        threading.Thread(target=srv.serve_forever, daemon=True).start()
    threading.Thread(target=serve_ftp, args=(a.ftp_port,), daemon=True).start()
    threading.Thread(target=serve_mndp, args=(a.mndp_port,), daemon=True).start()
    log("router stand-in up: REST %s, FTP %d, MNDP udp %d, files in %s" % (a.ports, a.ftp_port, a.mndp_port, ROOT))
    while True:
        time.sleep(3600)


if __name__ == "__main__":
    main()
