#!/bin/sh
# Stand-in for Progress OpenEdge's proutil, for trying and testing the analyser where OpenEdge cannot be had.
# "proutil.bat DB -C dbanalys|describe" prints the text file beside DB named after the verb (DB without .db,
# then .dbanalys or .describe): the report that the real proutil would print for that database.
if [ "$2" != "-C" ] || { [ "$3" != dbanalys ] && [ "$3" != describe ]; }; then
    echo "proutil stand-in: only 'DB -C dbanalys' and 'DB -C describe' are known" >&2
    exit 1
fi
cat "${1%.db}.$3"
