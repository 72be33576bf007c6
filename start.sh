#!/bin/bash
# Starts the SQL Server stand-in, the FastCGI server and nginx; Ctrl-C stops all three.
# Usage: ./start.sh [database file]   (then open http://127.0.0.1:8080/)
cd "$(dirname "$0")"
app=$PWD/src/SweetAlert/SweetAlert
trap 'kill $(jobs -p) 2>/dev/null' EXIT
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll 14330 "${1:-$app/App_Data/timetable.db}" "$app/App_Data/schema.sql" &
fastcgi-mono-server4 /applications=/:"$app" /socket=tcp:127.0.0.1:9000 &
nginx -p "$app" -c "$PWD/nginx.conf" &
wait
