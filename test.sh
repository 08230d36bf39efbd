#!/usr/bin/env bash
# Makes the contact database (MariaDB, DSN WorkgroupShare), then builds the solution and runs the
# tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
src/db/setup.sh
TZ=Asia/Tokyo MONO_IOMAP=all dotnet test Priveren.Web.Mail.slnx
