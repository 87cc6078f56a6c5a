#!/bin/bash
# Builds if needed and starts HMSBackupService under mono-service (the Windows service host's
# stand-in), with the SQL Server stand-in and a mail server beside it. Ctrl-C or SIGTERM stops the
# service (OnStop) and what was started with it.
cd "$(dirname "$0")" && . ./build.sh
RUN=$ROOT/run BIN=$ROOT/src/bin/Debug/net48
mkdir -p "$RUN"
[ -f "$RUN/Databases.xml" ] || cp stubs/SqlServer/Databases.xml "$RUN/"
export MONO_EVENTLOG_TYPE="local:$RUN/eventlog"
mono stubs/SqlServer/bin/Debug/net48/SqlServer.exe 14330 "$RUN/Databases.xml" > "$RUN/sqlserver.log" 2>&1 &
SQL=$!
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 > "$RUN/mail.log" 2>&1 &
MAIL=$!
echo "Event log:    $RUN/eventlog/HMSBackupService/*.log"
echo "Backups:      $BIN/backups"
echo "Mail:         $RUN/mail.log"
echo "SQL Server stand-in: $RUN/sqlserver.log, databases in $RUN/Databases.xml"
rm -f "$RUN/HMSBackup.lock"
# mono-service takes its working directory (-d) as the service's folder, where Settings.xml is.
mono-service --no-daemon -l:"$RUN/HMSBackup.lock" -d:"$BIN" "$BIN/HMSBackup.exe" &
SERVICE=$!
trap 'kill -TERM $SERVICE 2>/dev/null' INT TERM
wait $SERVICE; wait $SERVICE
kill $SQL $MAIL 2>/dev/null
