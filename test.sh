#!/usr/bin/env bash
# Builds the solution and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
MONO_IOMAP=all dotnet test Priveren.Web.Mail.slnx
