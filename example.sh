#!/usr/bin/env bash
# Runs the example on a pay-in XML file: ./example.sh payin.xml [source]
# Builds it, starts the database stand-in if it is not running, loads the SQL, opens the example's settlement
# (NSE, N, 2024045) around today if it is not open, and calls SavePayinupload. The server is left running.
set -euo pipefail
cd "$(dirname "$0")"
. ./dbserver.sh
install_packages
dotnet build example/Example.csproj -nologo -v q
start_db
load_sql
sql demat -e "insert into sett_mst (ctrl_exc_cd, ctrl_cbook_type, sett_no, sett_status, start_date, end_date, ctrl_sett_cd)
  select 'NSE', 'N', 2024045, 'N', curdate() - interval 1 day, curdate() + interval 1 day, 10 from dual
  where not exists (select 1 from sett_mst where ctrl_exc_cd = 'NSE' and ctrl_cbook_type = 'N' and sett_no = 2024045
  and curdate() between start_date and end_date)"
mono example/bin/Debug/net48/Example.exe "$(realpath "$1")" "${@:2}"
