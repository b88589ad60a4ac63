#!/bin/sh
# Stand-in for GARDENORUpdater.exe, the maker's updater, which the control service starts in its
# working directory before it stops. Nothing is trusted on this machine (see Wintrust.c), so no
# update is applied: it waits until the control service that started it has exited, removes the
# .restart marker and starts the control service again from that folder.
while kill -0 "$PPID" 2>/dev/null; do
	sleep 1
done
rm -f .restart
exec ./gardenor_control_service.exe
