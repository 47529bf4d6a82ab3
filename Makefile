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

# The tray on an Xvfb display (with trayer as its system tray), the server stand-in on
# 127.0.0.1:3001 and the device stand-in feeding the sheets of $(FEEDER).
AGENT_KEY ?= local-agent-key
FEEDER ?= $(CURDIR)/feeder
DISPLAY_NUMBER ?= 99

run: build
	dotnet stubs/server/bin/Debug/net10.0/SolvotraServerStub.dll --agent-key $(AGENT_KEY) --storage $(CURDIR)/server-data --jobs job-1 & server=$$!; \
	Xvfb :$(DISPLAY_NUMBER) -screen 0 1280x1024x24 & xvfb=$$!; sleep 1; \
	DISPLAY=:$(DISPLAY_NUMBER) trayer --edge bottom & \
	DISPLAY=:$(DISPLAY_NUMBER) SCANNER_STUB_FEEDER_DIR=$(FEEDER) mono $(APP_OUT)/SOLVOTRA.ScannerAgent.Tray.exe; \
	kill $$server $$xvfb
