#!/bin/sh
# Starts SolbeDor.exe as the service (mono-service) with the API stand-in and the driver stand-in, in a folder of its own
# with its own registry (MONO_REGISTRY_PATH). Build first (README). Usage: stubs/run-service.sh [DIR] [PORT]
# Output: DIR/service.log. Stop: kill -TERM $(cat DIR/service.pid) runs OnStop ("Service stopping" in the log); Mono's exit
# after it can hang on sleeping pool threads, then kill -KILL it. End the API stand-in with kill $(cat DIR/api.pid).
set -e
ROOT=$(cd "$(dirname "$0")/.." && pwd)
DIR=${1:-/tmp/solbedor}; PORT=${2:-5890}
SERVERS="[{\"name\":\"http://127.0.0.1:$PORT/\",\"cost\":10}]"
KEY="$DIR/reg/LocalMachine/software/evroria"
mkdir -p "$DIR/bin" "$KEY"
cp "$ROOT"/GalteRo/bin/Debug/*.dll "$ROOT"/GalteRo/bin/Debug/*.exe "$ROOT"/GalteRo/bin/Debug/*.config "$DIR/bin/"
[ -d "$DIR/apidata" ] || cp -r "$ROOT/stubs/ApiServer/data" "$DIR/apidata"
touch "$DIR/driver.jsonl"
[ -f "$KEY/values.xml" ] || cat > "$KEY/values.xml" <<XML
<values>
<value name="GroupKey" type="string">local-group</value>
<value name="APIServers" type="string">$SERVERS</value>
<value name="CoreAPIServers" type="string">$SERVERS</value>
<value name="AppsAPIServers" type="string">$SERVERS</value>
</values>
XML
# The core database comes from the vendor's CDN, which no setting points here: lay one holding only its version and the
# signature hash that ValidateCoreDatabase looks for (<OS major.minor><cpu>.db).
CORE="$DIR/bin/$(uname -r | cut -d. -f1,2)$(uname -m | sed 's/x86_64/x64/;s/aarch64/arm64/').db"
[ -f "$CORE" ] || python3 -c "import sqlite3,sys; c=sqlite3.connect(sys.argv[1]); c.executescript('CREATE TABLE Core (Hash TEXT PRIMARY KEY); CREATE TABLE CoreVersion (Value INTEGER);'); c.execute('INSERT INTO CoreVersion VALUES (?)', (1,)); c.execute('INSERT INTO Core VALUES (?)', ('7ECB661F50F34A941A44DAC7241F7D08',)); c.commit()" "$CORE"
mono "$ROOT/stubs/ApiServer/bin/Debug/ApiServer.exe" "$PORT" "$DIR/apidata" > "$DIR/api.log" 2>&1 &
echo $! > "$DIR/api.pid"
sleep 1
rm -f "$DIR/service.lock"
MONO_REGISTRY_PATH="$DIR/reg" MONO_IOMAP=all EvroRiaDebug=true DRIVERAPI_INPUT="$DIR/driver.jsonl" \
	mono-service --no-daemon -l:"$DIR/service.lock" -d:"$DIR/bin" SolbeDor.exe > "$DIR/service.log" 2>&1 &
echo $! > "$DIR/service.pid"
echo "SolbeDor pid $(cat "$DIR/service.pid"), output in $DIR/service.log"
