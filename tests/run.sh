#!/bin/bash
# Builds RegExtension, then runs it under mono as a user would, on an extension made in a temporary folder.
cd "$(dirname "$0")/.." && dotnet build -v q src/RegExtension >/dev/null || exit 1
exe=$PWD/src/RegExtension/bin/Debug/net48/RegExtension.exe
dir=$(mktemp -d) && trap 'rm -rf "$dir"' EXIT
export MONO_REGISTRY_PATH=$dir/reg
clsid=12345678-aaaa-bbbb-cccc-1234567890ab
key=$dir/reg/ClassesRoot/clsid/{$clsid}
printf 'Name=Demo\nCLSID=%s\n' $clsid >"$dir/Ext.edf"
printf 'CLSID=none\n' >"$dir/Bad.edf"
: >"$dir/Ext.dll" && : >"$dir/Bad.dll"
passed=0 failed=0
run() { out=$(mono "$exe" "$@" 2>&1); code=$?; }
check() { # check NAME CONDITION, on the last run's $out and $code
    if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1: $code $out"; fi
}
run /v "$dir/Ext.dll"
check register '((code == 0)) && [[ $out == *"Validated .dll"*"Ext.dll was registered." ]] &&
    grep -q "$dir/Ext.dll</value>" "$key/inprocserver32/values.xml" && grep -q Apartment "$key/inprocserver32/values.xml" &&
    grep -q "{$clsid}</value>" "$key/values.xml" && grep -q DllSurrogate "${key/clsid/appid}/values.xml" &&
    grep -q "$dir/Ext.edf" "$key/hysys/values.xml" && grep -q "Demo</value>" "$key/hysys/values.xml"'
run /s "$dir/Ext.dll"
check silent '((code == 0)) && [[ -z $out ]]'
run /u "$dir/Ext.dll"
check unregister '((code == 0)) && [[ $out == *"Ext.dll was unregistered." && ! -e $key && ! -e ${key/clsid/appid} ]]'
run
check usage '((code != 0)) && [[ $out == Usage* ]]'
run "$dir/Ext.dll" "$dir/Bad.dll"
check two-files '((code != 0)) && [[ $out == Usage* ]]'
run "$dir/None.dll"
check E10001 '((code != 0)) && [[ $out == E10001* ]]'
run "$dir/Bad.dll"
check E10002 '((code != 0)) && [[ $out == E10002*"FATAL ERROR"* ]]'
MONO_REGISTRY_PATH=$dir/Ext.edf run "$dir/Ext.dll"
check registry '((code != 0)) && [[ $out == *"FATAL ERROR"*"Registration of"* ]]'
run ""
check empty '((code != 0)) && [[ $out == "An unmanaged exception"* ]]'
echo "$passed passed, $failed failed"
((failed == 0))
