#!/usr/bin/env bash
# Starts QASharp on the current DISPLAY. When nothing listens on the port of App.config's server
# setting, it first starts the SQL Server stand-in of stubs/ there, with the login of App.config
# and its databases kept in data/.
set -eu
cd "$(dirname "$0")"
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" App.config; }
port=$(setting server | cut -d, -f2)
dotnet build QASharp.csproj -nologo -v q -clp:ErrorsOnly
dotnet build stubs/SqlServerStandIn -nologo -v q -clp:ErrorsOnly
if ! (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null; then
  mkdir -p data
  nohup dotnet stubs/SqlServerStandIn/bin/Debug/net10.0/SqlServerStandIn.dll "$port" data "$(setting uid)" "$(setting pwd)" >data/stand-in.log 2>&1 &
  until (exec 3<>/dev/tcp/127.0.0.1/"$port") 2>/dev/null; do sleep 0.2; done
fi
exec mono bin/Debug/net48/QASharp.exe
