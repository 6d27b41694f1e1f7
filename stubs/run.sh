#!/usr/bin/env bash
# Runs the court stand-in (stubs/CourtApi) on 127.0.0.1:$PORT in the background, then the phone stand-in
# (stubs/Device) pointed at it, passing this script's arguments and stdin to the phone; the court stops when the
# phone quits. PORT (default 5080) and DATA (default stubs/CourtApi/data.json) may be set; the court's output
# (LOG/ERR/PUSH lines) goes to $COURT_LOG.
set -e
cd "$(dirname "$0")/.."
PORT=${PORT:-5080}
DATA=${DATA:-stubs/CourtApi/data.json}
COURT_LOG=${COURT_LOG:-${TMPDIR:-/tmp}/pelrolin-court-$PORT.log}

if (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; then
	echo "port $PORT is in use; set PORT to a free one" >&2
	exit 1
fi
dotnet build stubs/CourtApi/CourtApi.csproj -c Release -nologo -v q -clp:NoSummary >&2
dotnet stubs/CourtApi/bin/Release/net10.0/CourtApi.dll "$DATA" --urls "http://127.0.0.1:$PORT" >"$COURT_LOG" 2>&1 &
COURT=$!
trap 'kill $COURT 2>/dev/null' EXIT

for i in $(seq 150); do
	if (exec 3<>"/dev/tcp/127.0.0.1/$PORT") 2>/dev/null; then break; fi
	if ! kill -0 $COURT 2>/dev/null || [ "$i" = 150 ]; then cat "$COURT_LOG" >&2; exit 1; fi
	sleep 0.2
done
echo "court stand-in on http://127.0.0.1:$PORT (output in $COURT_LOG)" >&2

PELROLIN_API_URL="http://127.0.0.1:$PORT/services/api/" dotnet run --project stubs/Device --no-launch-profile -- "$@"
