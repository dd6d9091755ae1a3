#!/usr/bin/env bash
# Builds every project of DorleRa.sln into bin/ and runs the xunit tests under Mono
# (with Xvfb for the Windows Forms tests). Ends with a line "N passed, N failed".
set -euo pipefail
cd "$(dirname "$0")"
dotnet build DorleRa.sln -nologo -v q -clp:NoSummary
runner=$(ls -d "${NUGET_PACKAGES:-$HOME/.nuget/packages}"/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe)
dlls=$(ls bin/*.Tests.dll 2>/dev/null || true)
if [ -z "$dlls" ]; then echo "no test assemblies built"; exit 1; fi
export MONO_IOMAP=all
rc=0
xvfb-run -a mono "$runner" $dlls -noshadow -appdomains denied -nologo -xml TestResults.xml || rc=$?
python3 - <<'PY'
import xml.etree.ElementTree as ET
t = ET.parse("TestResults.xml").getroot()
p = sum(int(a.get("passed", 0)) for a in t.iter("assembly"))
f = sum(int(a.get("failed", 0)) + int(a.get("errors", 0)) for a in t.iter("assembly"))
print(f"{p} passed, {f} failed")
PY
exit $rc
