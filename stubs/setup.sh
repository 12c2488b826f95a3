#!/usr/bin/env bash
# Shared setup for the start command, the tests and CI on Linux: installs Mono, Xvfb and the
# servers the stand-ins need from Debian's packages, starts what is not running, then runs the
# command given as arguments in that environment. Usage: bash stubs/setup.sh COMMAND [ARGS...]
set -e
here=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
packages="mono-complete mono-4.0-service xvfb xauth openssh-server vsftpd openssl ca-certificates-mono python3"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
export MONO_IOMAP=all
# Windows' hosts: sc.exe and the desktop's opener on PATH, and the machine identity.
export PATH="$here/bin:$PATH"
python3 -c "import sys; sys.path.insert(0, '$here'); import registry; registry.machine_guid()"
if [ -z "$DISPLAY" ]; then
  export DISPLAY=:77
  if ! xdpyinfo -display :77 >/dev/null 2>&1 && [ ! -e /tmp/.X11-unix/X77 ]; then
    (Xvfb :77 -screen 0 1400x900x24 >/dev/null 2>&1 &)
    sleep 1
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
[ $# -gt 0 ] && exec "$@"
