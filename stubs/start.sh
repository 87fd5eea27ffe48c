#!/usr/bin/env bash
# Starts PostgreSQL (Debian's package, on loopback only) and the SQL Server stand-in of stubs/ in
# front of it, unless they are running already. Both stay up in the background.
#   STANDIN_PORT     port of the stand-in (default 14330)
#   STANDIN_PG_PORT  port of PostgreSQL (default 54329)
#   STANDIN_DIR      where PostgreSQL's data, the stand-in's build and the logs go (default /tmp/dao-standin)
set -euo pipefail
aqui=$(cd "$(dirname "$0")" && pwd)
porta=${STANDIN_PORT:-14330}
porta_pg=${STANDIN_PG_PORT:-54329}
dir=${STANDIN_DIR:-/tmp/dao-standin}
bin=$(ls -d /usr/lib/postgresql/*/bin | sort -V | tail -n 1)
mkdir -p "$dir"

como_postgres() { if [ "$(id -u)" = 0 ]; then runuser -u postgres -- "$@"; else "$@"; fi; }

if ! "$bin/pg_isready" -q -h 127.0.0.1 -p "$porta_pg"; then
  rm -rf "$dir/pg"; mkdir -p "$dir/pg"
  [ "$(id -u)" = 0 ] && chown postgres "$dir" "$dir/pg"
  como_postgres "$bin/initdb" -D "$dir/pg" -U postgres -A trust -E UTF8 --locale=C.UTF-8 \
    --locale-provider=icu --icu-locale=pt-BR > "$dir/initdb.log"
  como_postgres "$bin/pg_ctl" -D "$dir/pg" -l "$dir/pg.log" -w \
    -o "-c listen_addresses=127.0.0.1 -p $porta_pg -k $dir/pg" start > /dev/null
  "$bin/createdb" -h 127.0.0.1 -p "$porta_pg" -U postgres dao
fi

if ! (exec 3<>"/dev/tcp/127.0.0.1/$porta") 2>/dev/null; then
  dotnet build "$aqui/SqlServerStandIn.csproj" -c Release -o "$dir/standin" -nologo -v q > "$dir/build.log" \
    || { cat "$dir/build.log"; exit 1; }
  nohup dotnet "$dir/standin/SqlServerStandIn.dll" "$porta" \
    "Host=127.0.0.1;Port=$porta_pg;Username=postgres;Database=dao" > "$dir/standin.log" 2>&1 &
  for _ in $(seq 1 100); do
    (exec 3<>"/dev/tcp/127.0.0.1/$porta") 2>/dev/null && break
    sleep 0.2
  done
  (exec 3<>"/dev/tcp/127.0.0.1/$porta") 2>/dev/null || { cat "$dir/standin.log"; exit 1; }
fi
echo "PostgreSQL on 127.0.0.1:$porta_pg, SQL Server stand-in on 127.0.0.1:$porta"
