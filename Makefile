# Builds the agent (net48, run under Mono), its tests and the two stand-ins in stubs/.
APP_OUT := src/bin/Debug/net48
TEST_OUT := tests/SOLVOTRA.ScannerAgent.Tray.Tests/bin/Debug/net48
XUNIT := $(HOME)/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe
export MONO_IOMAP := all

.PHONY: build test run

build:
	dotnet build stubs/server/SolvotraServerStub.csproj
	dotnet build tests/SOLVOTRA.ScannerAgent.Tray.Tests/SOLVOTRA.ScannerAgent.Tray.Tests.csproj
	gcc -shared -fPIC -O2 -o $(APP_OUT)/SolvotraTwainScan.dll stubs/twain/SolvotraTwainScan.c
	cp $(APP_OUT)/SolvotraTwainScan.dll $(TEST_OUT)/

test: build
	xvfb-run -a mono $(XUNIT) $(TEST_OUT)/SOLVOTRA.ScannerAgent.Tray.Tests.dll -parallel none -noshadow

run: build
	bash stubs/run-tray.sh
