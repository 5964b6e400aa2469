#!/usr/bin/env bash
# Starts PostgreSQL on this machine (as root) and creates the database "backend" anew from db/schema.sql.
# The SQL Server stand-in connects as postgres/postgres over 127.0.0.1.
set -euo pipefail
cd "$(dirname "$0")"
pg_ctlcluster 15 main status >/dev/null || pg_ctlcluster 15 main start
su postgres -c "psql -q -v ON_ERROR_STOP=1 -c \"ALTER USER postgres PASSWORD 'postgres'\" -c 'SET client_min_messages = warning' -c 'DROP DATABASE IF EXISTS backend WITH (FORCE)' -c 'CREATE DATABASE backend'"
su postgres -c "psql -q -v ON_ERROR_STOP=1 -d backend" < schema.sql
