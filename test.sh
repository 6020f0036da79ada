#!/usr/bin/env bash
# Builds everything and runs every test, on a clean checkout. Installs the Debian packages
# the WinForms tests need (Mono, Xvfb, libgdiplus) where they are missing.
set -euo pipefail
cd "$(dirname "$0")"

missing=()
command -v mono >/dev/null 2>&1 || missing+=(mono-complete)
command -v xvfb-run >/dev/null 2>&1 || missing+=(xvfb xauth)
ldconfig -p 2>/dev/null | grep -q libgdiplus || missing+=(libgdiplus)
if [ ${#missing[@]} -gt 0 ]; then
    apt-get update -qq
    DEBIAN_FRONTEND=noninteractive apt-get install -y -qq "${missing[@]}" >/dev/null
fi

# Every project: the engine, the WPF program, the WinForms program and both test projects.
dotnet build DiskAnalyzer.sln -v q -nologo

# The engine's tests (net10.0).
dotnet test tests/DiskAnalyzer.Tests/DiskAnalyzer.Tests.csproj --no-build -v q -nologo

# The WinForms program and its tests (net48), run under Mono in a virtual X display with the
# console runner that restore brings (xunit.runner.console).
nuget_packages="$(dotnet nuget locals global-packages -l | sed 's/^global-packages: //')"
xvfb-run -a mono "${nuget_packages%/}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    tests/DiskAnalyzerApp.Tests/bin/Debug/net48/DiskAnalyzerApp.Tests.dll
