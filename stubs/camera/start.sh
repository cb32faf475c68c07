#!/usr/bin/env bash
# Stand-in camera host: the camera is a device, so this machine plays it. Run as root: it starts an
# OpenSSH server on 127.0.0.1:2222 whose user camera (password camera) runs the stand-in soclient
# and bdrtoolkit beside it, with a fresh state. A second run does no harm.
set -e
here=$(cd "$(dirname "$0")" && pwd)
conf=/etc/ssh/camera-stand-in
if [ ! -x /usr/sbin/sshd ] || ! command -v zip >/dev/null; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq openssh-server zip >/dev/null
fi
id camera >/dev/null 2>&1 || { useradd -m -s /bin/bash camera; echo camera:camera | chpasswd; }
install -m 755 "$here/soclient" "$here/bdrtoolkit" /usr/local/bin/
mkdir -p /settings "$conf" /run/sshd
chown camera /settings
rm -rf ~camera/.camera /settings/*
[ -f "$conf/host_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$conf/host_key"
cat > "$conf/sshd_config" <<CONF
Port 2222
ListenAddress 127.0.0.1
HostKey $conf/host_key
PidFile $conf/sshd.pid
PasswordAuthentication yes
UsePAM no
CONF
(exec 3<>/dev/tcp/127.0.0.1/2222) 2>/dev/null || /usr/sbin/sshd -f "$conf/sshd_config"
