#!/bin/bash
# Stand-in for the .NET Framework's caspol.exe (code access security policy). For
# -q -machine -addgroup <parent> -url <url> <permission set> it appends the new code group
# (level, parent, url, permission set) as one line to security.config beside itself.
# Each line it prints ends in CR LF, as on Windows.
level= parent= url= permissionSet=
while [ $# -gt 0 ]; do
  case $1 in
    -q) ;;
    -machine) level=Machine ;;
    -addgroup) parent=$2; shift ;;
    -url) url=$2; shift ;;
    -*) printf 'ERROR: Unknown option %s\r\n' "$1"; exit 1 ;;
    *) permissionSet=$1 ;;
  esac
  shift
done
if [ -z "$level" ] || [ -z "$parent" ] || [ -z "$url" ] || [ -z "$permissionSet" ]; then
  printf 'ERROR: Usage: caspol -q -machine -addgroup <parent> -url <url> <permission set>\r\n'
  exit 1
fi
echo "level=$level parent=$parent url=$url permissionset=$permissionSet" >> "$(dirname "$0")/security.config"
printf 'Added union code group with "-url" membership condition to the %s level.\r\nSuccess\r\n' "$level"
