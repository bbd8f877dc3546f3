#!/usr/bin/env bash
# Builds every project and runs the tests under Mono.
set -e
cd "$(dirname "$0")"
dotnet build TorvoNia.slnx -c Release -nologo -v q
out=tests/bin/Release/net48
mono "$out/xunit.console.exe" "$out/Brarovo.Front.Api.TorvoNia.Tests.dll" -parallel none
