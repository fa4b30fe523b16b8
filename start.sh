#!/bin/bash
# Starts the SQL Server stand-in with db/Web_SCM.sql and the .sql files given (your own rows), then the
# program pointed at it; the stand-in stops when the program ends.
here=$(dirname "$0")
dotnet build "$here/src" -v q -nologo && dotnet build "$here/stubs/SqlServer" -v q -nologo || exit 1
mono "$here/stubs/SqlServer/bin/Debug/net48/SqlServer.exe" 1433 "$here/db/Web_SCM.sql" "$@" &
server=$!
trap "kill $server" EXIT
sleep 2
mono "$here/src/bin/Debug/net48/WindowsApplication1.exe" "Data Source=tcp:127.0.0.1,1433;Initial Catalog=Web_SCM;User ID=sa;Password=x"
