#!/usr/bin/env bash
# The test command: starts the RabbitMQ broker when it isn't running, then builds and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
if ! rabbitmq-diagnostics -q ping >/dev/null 2>&1; then
  rabbitmq-server -detached
  # await_startup fails at once while the node is still coming up, so it is asked again.
  for _ in $(seq 60); do rabbitmqctl -q await_startup >/dev/null 2>&1 && break; sleep 1; done
fi
dotnet test FendeNor.Logging.slnx
