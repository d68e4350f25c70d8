#!/usr/bin/env bash
# Starts the program (build it first with ./test.sh): the SQL Server stand-in with the schema on
# 127.0.0.1:14330, an SMTP server on 127.0.0.1:2525 that keeps the mails, Office Line's root in Mono's
# registry, then the host, which runs both add-in tasks on their timers. Data lands in run/.
set -e
cd "$(dirname "$0")"
root=$(pwd)
run="$root/run"
mkdir -p "$run"
schema=
[ -f "$run/zenlera.db" ] || schema=zenlera.ASyncWorker.Shared/sql/netDruckauftraege.sql
trap 'kill $(jobs -p) 2>/dev/null' EXIT
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServerStub.dll 14330 "$run/zenlera.db" $schema &
/usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$run/mails" &
key="/etc/mono/registry/LocalMachine/software/sage/office line/9.0"
mkdir -p "$key"
printf '<values>\n<value name="Root" type="string">%s</value>\n</values>\n' "$root/stubs/OfficeLine/bin" > "$key/values.xml"
for port in 14330 2525; do
  until (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null; do sleep 0.2; done
done
# Mono lays out a class with all its fields' types before any of its methods runs, so the OL task's
# static AssemblyResolve can't load the Office Line assembly that its own fields need: Mono finds it in
# <Root>/Shared through MONO_PATH instead (it is not copied beside the add-in).
export MONO_PATH="$root/stubs/OfficeLine/bin/Shared" MONO_IOMAP=all MONO_EVENTLOG_TYPE="local:$run/eventlog"
mono example/bin/Debug/net48/zenlera.ASyncWorker.Host.exe
