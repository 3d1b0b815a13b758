#!/usr/bin/env bash
# Stand-in for the registration database that chemrpslibrary talks to (not part of this code base).
# As root, on a fresh machine too: installs PostgreSQL 15 and Debian's RDKit cartridge when missing,
# starts the cluster and (re)creates the database named in src/chemrpslibrary/App.config with its
# logins and the stand-in schema of registration-db.sql beside this file. It can run twice.
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
if ! dpkg -s postgresql-15 postgresql-15-rdkit >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y postgresql postgresql-15-rdkit
fi
# Debian's cartridge script declares its two @= operators with COMMUTATOR '=' and NEGATOR '<>',
# which PostgreSQL 15 refuses; each @= becomes its own commutator, without a negator.
perl -0pi -e "s/(CREATE OPERATOR \@= \([^)]*?)COMMUTATOR = '=',\n\s*NEGATOR = '<>',/\${1}COMMUTATOR = '\@=',/g" \
  /usr/share/postgresql/15/extension/rdkit--4.2.0.sql
pg_lsclusters -h | grep -q '^15 *main ' || pg_createcluster 15 main
pg_ctlcluster 15 main status >/dev/null 2>&1 || pg_ctlcluster 15 main start
until pg_isready -q -h localhost -p 5432; do sleep 1; done
db=$(sed -n 's/.*key="GetUserDBConnectinfo".*Database=\([^;"]*\).*/\1/p' "$here/../src/chemrpslibrary/App.config")
runuser -u postgres -- psql -X -q -v ON_ERROR_STOP=1 -v db="$db" -d postgres < "$here/registration-db.sql"
echo "registration database $db ready"
