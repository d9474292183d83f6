#!/usr/bin/env bash
# Runs a command (e.g. `dotnet test RENRITIA.slnx`) with the servers the mail and sign-in code
# talk to, on 127.0.0.1, and stops them afterwards:
#   - SMTP on port 2525: Debian's python3-aiosmtpd, storing each mail in the maildir SMTP_MAILDIR
#     (exported; a new temporary folder unless already set)
#   - the AppCore token server stand-in (stubs/AppCoreTokenServer) on port 9010
# with the vbnc stand-in (stubs/vbnc) on PATH, for the VB scripts.
set -euo pipefail
here="$(cd "$(dirname "$0")" && pwd)"
made=""
export PATH="$here/vbnc:$PATH"
[ -n "${SMTP_MAILDIR:-}" ] || { made="$(mktemp -d)"; SMTP_MAILDIR="$made/mail"; }
export SMTP_MAILDIR
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$SMTP_MAILDIR" & smtp=$!
/usr/bin/python3 "$here/AppCoreTokenServer/token_server.py" 9010 2>/dev/null & token=$!
trap 'kill $smtp $token 2>/dev/null || true; [ -z "$made" ] || rm -rf "$made"' EXIT
for port in 2525 9010; do
  for i in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.1; done
done
"$@"
