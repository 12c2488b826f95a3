#!/usr/bin/env bash
# Shared setup for the start command, the tests and CI on Linux: installs Mono, Xvfb and the
# servers the stand-ins need from Debian's packages, starts what is not running, then runs the
# command given as arguments in that environment. Usage: bash stubs/setup.sh COMMAND [ARGS...]
set -e
here=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
packages="mono-complete mono-4.0-service xvfb xauth openssh-server vsftpd openssl ca-certificates-mono python3 procps"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
export MONO_IOMAP=all
# Windows' hosts: sc.exe on PATH, and the machine identity.
export PATH="$here/bin:$PATH"
python3 -c "import sys; sys.path.insert(0, '$here'); import registry; registry.machine_guid()"
# Windows has its DPAPI machine key from install; Mono makes its own on first use, and processes
# that make it at once can hold different keys. Make it once, before anything runs.
if [ -z "$(ls -A /usr/share/.mono/keypairs 2>/dev/null)" ]; then
  echo "System.Security.Cryptography.ProtectedData.Protect(new byte[1], null, System.Security.Cryptography.DataProtectionScope.LocalMachine);" | csharp -r:System.Security >/dev/null
fi
if [ -z "$DISPLAY" ]; then
  export DISPLAY=:77
  # A socket or lock left by an ended session is not a running server.
  if ! pgrep -f "^Xvfb :77" >/dev/null; then
    rm -f /tmp/.X77-lock /tmp/.X11-unix/X77
    (setsid Xvfb :77 -screen 0 1400x900x24 >/dev/null 2>&1 &)
    for i in $(seq 50); do [ -e /tmp/.X11-unix/X77 ] && break; sleep 0.2; done
  fi
  echo "Display: Xvfb on $DISPLAY"
fi
# SFTP and FTP servers on 127.0.0.1 for remote locations, with a dedicated account.
user=prirelix password=prirelix-remote
if ! id "$user" >/dev/null 2>&1; then
  useradd -m -s /bin/bash "$user"
  echo "$user:$password" | chpasswd
  mkdir -p "/home/$user/backups" && chown "$user:$user" "/home/$user/backups"
fi
if ! pgrep -f "sshd -p 2222" >/dev/null; then
  ssh-keygen -A >/dev/null
  mkdir -p /run/sshd
  /usr/sbin/sshd -p 2222 -o ListenAddress=127.0.0.1 -o PasswordAuthentication=yes -o PidFile=/run/sshd-prirelix.pid
fi
if ! pgrep -f prirelix-vsftpd.conf >/dev/null; then
  mkdir -p /var/run/vsftpd/empty
  cat > /etc/prirelix-vsftpd.conf <<CONF
listen=YES
listen_address=127.0.0.1
listen_port=2121
background=YES
anonymous_enable=NO
local_enable=YES
write_enable=YES
seccomp_sandbox=NO
pasv_min_port=30000
pasv_max_port=30100
secure_chroot_dir=/var/run/vsftpd/empty
pam_service_name=vsftpd
CONF
  /usr/sbin/vsftpd /etc/prirelix-vsftpd.conf
fi
fingerprint=$(ssh-keygen -lf /etc/ssh/ssh_host_ed25519_key.pub | awk '{print $2}')
echo "SFTP: sftp://127.0.0.1:2222/home/$user/backups  host key ssh-ed25519 255 ${fingerprint#SHA256:}"
echo "FTP:  ftp://127.0.0.1:2121/home/$user/backups"
echo "Account: $user / $password"
export PRIRELIX_SFTP_HOSTKEY="ssh-ed25519 255 ${fingerprint#SHA256:}" PRIRELIX_REMOTE_USER=$user PRIRELIX_REMOTE_PASSWORD=$password
# A local CA that Mono trusts, and one certificate for localhost and the vendor's host names.
pki=/etc/prirelix-pki
if [ ! -f $pki/server.crt ]; then
  mkdir -p $pki
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=PrireLix local test CA" -keyout $pki/ca.key -out $pki/ca.crt 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=localhost" -keyout $pki/server.key -out $pki/server.csr 2>/dev/null
  printf 'subjectAltName=DNS:localhost,IP:127.0.0.1,DNS:licensing.dradetec.example,DNS:licensing.dradetec.com\nextendedKeyUsage=serverAuth\n' > $pki/server.ext
  openssl x509 -req -in $pki/server.csr -CA $pki/ca.crt -CAkey $pki/ca.key -CAcreateserial -days 3650 -extfile $pki/server.ext -out $pki/server.crt 2>/dev/null
  cp $pki/ca.crt /usr/local/share/ca-certificates/prirelix-local-ca.crt
  update-ca-certificates >/dev/null 2>&1
fi
# The S3 stand-in: bucket "backups" under /var/lib/prirelix-s3, listings paged three entries at a time.
export PRIRELIX_S3_URL=https://localhost:9443 PRIRELIX_S3_ROOT=/var/lib/prirelix-s3 PRIRELIX_S3_ACCESS=PRIRELIXTESTKEY PRIRELIX_S3_SECRET=prirelix-test-secret
mkdir -p $PRIRELIX_S3_ROOT/backups
if ! pgrep -f "stubs/s3.py" >/dev/null; then
  (setsid python3 "$here/s3.py" --root $PRIRELIX_S3_ROOT --port 9443 --cert $pki/server.crt --key $pki/server.key --access $PRIRELIX_S3_ACCESS --secret $PRIRELIX_S3_SECRET --page-size 3 >/dev/null 2>&1 &)
  sleep 1
fi
echo "S3:   $PRIRELIX_S3_URL/backups/PREFIX/  region us-east-1  access key $PRIRELIX_S3_ACCESS  secret $PRIRELIX_S3_SECRET  (objects in $PRIRELIX_S3_ROOT/backups)"
# The vendor's licence and version services: their host names point at this machine.
grep -q "licensing.dradetec.example" /etc/hosts || echo "127.0.0.1 licensing.dradetec.example licensing.dradetec.com" >> /etc/hosts
export PRIRELIX_LATEST_FILE=/etc/prirelix-pki/latest-version
[ -f $PRIRELIX_LATEST_FILE ] || echo "1.0.0" > $PRIRELIX_LATEST_FILE
if ! pgrep -f "stubs/vendor.py" >/dev/null; then
  (setsid python3 "$here/vendor.py" --cert $pki/server.crt --key $pki/server.key --latest-file $PRIRELIX_LATEST_FILE >/dev/null 2>&1 &)
  sleep 1
fi
echo "Vendor services: https://licensing.dradetec.example and https://licensing.dradetec.com (licences refused; latest version $(cat $PRIRELIX_LATEST_FILE), set in $PRIRELIX_LATEST_FILE)"
[ $# -gt 0 ] && exec "$@"
