#!/bin/sh
# Stand-in for netsh.exe, the Windows firewall's command line, which the control service runs to
# delete and add its firewall rule. This machine's firewall is left alone: each rule it is told to
# delete or add is kept, by name with its arguments, as one line in netsh_rules.txt beside it, so
# that what the control service set can be read back. It always ends with success.
echo "$*" >> "$(dirname "$0")/netsh_rules.txt"
exit 0
