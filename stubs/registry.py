"""Stand-in for the Windows registry values that the Service Control Manager and Windows keep.
Writes keys in the files of Mono's registry emulation (machine-wide, as root), where PrireLix's
Microsoft.Win32.Registry calls and the ServiceController stand-in read them."""
import os, uuid
from xml.sax.saxutils import escape, quoteattr
import xml.etree.ElementTree as ET

ROOT = '/etc/mono/registry/LocalMachine'

def key_dir(path):
    return os.path.join(ROOT, *path.lower().split('\\'))

def read(path):
    f = os.path.join(key_dir(path), 'values.xml')
    if not os.path.exists(f):
        return None
    return {v.get('name'): (v.get('type'), v.text or '') for v in ET.parse(f).getroot()}

def write(path, values):
    d = key_dir(path)
    os.makedirs(d, exist_ok=True)
    body = ''.join('<value name=%s\ntype="%s">%s</value>\n' % (quoteattr(n), t, escape(str(v))) for n, (t, v) in sorted(values.items()))
    tmp = os.path.join(d, 'values.xml.tmp')
    with open(tmp, 'w') as f:
        f.write('<values>\n' + body + '</values>')
    os.replace(tmp, os.path.join(d, 'values.xml'))

def machine_guid():
    """Windows writes MachineGuid once at setup; this writes a fresh one if none is there."""
    key = 'SOFTWARE\\Microsoft\\Cryptography'
    values = read(key) or {}
    if 'MachineGuid' not in values:
        values['MachineGuid'] = ('string', str(uuid.uuid4()))
        write(key, values)
    return values['MachineGuid'][1]
