#!/bin/sh
# Stand-in for a Linux runtime node reached over SSH (the Studio's Add Node / Prepare Node).
# Starts Debian's OpenSSH server (apt-get install openssh-server sudo) on 127.0.0.1 with its own host key,
# a root login by key (written to $DIR/id_ed25519), and the user draretor with the password draretor and
# sudo without a password. Sessions, sudo's included, find the systemctl stand-in (copied to $DIR/bin)
# first on their PATH, because this machine runs no systemd.
# Usage: stubs/ssh-host/start.sh [directory=/tmp/draretor-ssh-host] [port=2222]
set -eu
DIR=${1:-/tmp/draretor-ssh-host}
PORT=${2:-2222}
DIR=$(mkdir -p "$DIR" && cd "$DIR" && pwd)
BIN=$DIR/bin
PATHS=$BIN:/usr/local/sbin:/usr/local/bin:/usr/sbin:/usr/bin:/sbin:/bin
mkdir -p "$BIN" /run/sshd
install -m 755 "$(dirname "$0")/systemctl" "$BIN/systemctl"
id draretor >/dev/null 2>&1 || useradd -m -s /bin/bash draretor
echo 'draretor:draretor' | chpasswd
printf 'draretor ALL=(ALL) NOPASSWD: ALL\nDefaults:draretor secure_path="%s"\n' "$PATHS" > /etc/sudoers.d/draretor-ssh-host
chmod 440 /etc/sudoers.d/draretor-ssh-host
[ -f "$DIR/ssh_host_ed25519_key" ] || ssh-keygen -q -t ed25519 -N '' -f "$DIR/ssh_host_ed25519_key"
[ -f "$DIR/id_ed25519" ] || ssh-keygen -q -t ed25519 -N '' -f "$DIR/id_ed25519"
cp "$DIR/id_ed25519.pub" "$DIR/authorized_keys"
chmod 600 "$DIR/authorized_keys"
cat > "$DIR/sshd_config" <<CONFIG
Port $PORT
ListenAddress 127.0.0.1
HostKey $DIR/ssh_host_ed25519_key
PidFile $DIR/sshd.pid
PermitRootLogin yes
PasswordAuthentication yes
AuthorizedKeysFile $DIR/authorized_keys
StrictModes no
UsePAM yes
Subsystem sftp /usr/lib/openssh/sftp-server
SetEnv PATH=$PATHS
CONFIG
/usr/sbin/sshd -f "$DIR/sshd_config"
sleep 1
echo "SSH host on 127.0.0.1:$PORT (sshd pid $(cat "$DIR/sshd.pid")); user draretor, password draretor; root key: $DIR/id_ed25519"
ssh-keygen -lf "$DIR/ssh_host_ed25519_key.pub"
