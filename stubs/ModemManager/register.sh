#!/bin/sh
# Stand-in for the USB modem manager's installer: registers the stand-in API assembly where the modem plug-in looks
# it up (HKCR\VMCAPI\CLSID, then HKCR\[Wow6432Node\]CLSID\{clsid}\InProcServer32 value CodeBase), in Mono's file
# registry (HKCR is Mono's machine store: $MONO_REGISTRY_PATH, else /etc/mono/registry; key names are lower-case).
# Usage: register.sh <path to ModemManager.dll, best the copy next to the program>
set -e
dll=$(readlink -f "$1")
[ -f "$dll" ] || { echo "usage: $0 <path to ModemManager.dll>" >&2; exit 1; }
root=${MONO_REGISTRY_PATH:-/etc/mono/registry}/ClassesRoot
clsid='{32b82768-9ce0-4460-94c2-8f251d799249}'

value() # <key dir> <value name> <data>
{
    mkdir -p "$1"
    printf '<values>\n<value name="%s"\ntype="string">%s</value>\n</values>\n' "$2" "$3" > "$1/values.xml"
}

value "$root/vmcapi/clsid" "" "$clsid"
for k in clsid wow6432node/clsid; do
    value "$root/$k/$clsid/inprocserver32" CodeBase "file://$dll"
done
