#!/usr/bin/env bash
# Installs Debian's rabbitmq-server where missing, enables its management plugin, starts the broker
# in the background if it is not running, and waits until the management API answers on
# localhost:15672 with the package's default guest user (loopback only).
set -euo pipefail
api=http://localhost:15672/api/overview
answers() { curl -sf -u guest:guest "$api" >/dev/null 2>&1; }
answers && exit 0
if ! command -v rabbitmq-server >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq rabbitmq-server curl >/dev/null
fi
if rabbitmqctl status >/dev/null 2>&1; then
  rabbitmq-plugins enable rabbitmq_management >/dev/null
else
  rabbitmq-plugins --offline enable rabbitmq_management >/dev/null
  # Without systemd here, the broker is started directly, as the package's user.
  # Nothing that outlives this script keeps the caller's output open.
  (cd /var/lib/rabbitmq && exec setsid runuser -u rabbitmq -- env HOME=/var/lib/rabbitmq rabbitmq-server) \
    </dev/null >/var/log/rabbitmq/console.log 2>&1 &
fi
for _ in $(seq 1 120); do
  answers && exit 0
  sleep 1
done
echo "start-broker: the management API did not answer at $api" >&2
exit 1
