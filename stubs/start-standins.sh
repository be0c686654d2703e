#!/usr/bin/env bash
# Starts the stand-ins in the background: the SQL Server stand-in on port 1433 (seeded with the
# sample company on its first start) and the payables API stand-in on 127.0.0.1:5180, the
# address in the programs' App.config. Their output and state stay in stubs/*/data.
# Build them first: dotnet build DataIntegrator.sln
set -e
cd "$(dirname "$0")"
mkdir -p sqlserver/data ralvira-api/data
seed=$(ls sqlserver/data/*.db >/dev/null 2>&1 || echo --seed)
nohup dotnet sqlserver/bin/Debug/net10.0/SqlServerStandIn.dll $seed --data sqlserver/data >> sqlserver/data/standin.log 2>&1 &
nohup dotnet ralvira-api/bin/Debug/net10.0/RalviraApiStandIn.dll --urls http://127.0.0.1:5180 --state ralvira-api/data/state.json >> ralvira-api/data/standin.log 2>&1 &
for port in 1433 5180; do
  for _ in $(seq 100); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done
echo "Stand-ins started: SQL Server on 127.0.0.1,1433 (user sa, password StandIn#1), payables API on http://127.0.0.1:5180/api/Rest"
