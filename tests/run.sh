#!/usr/bin/env bash
# Builds everything, then runs all tests under Xvfb and Mono; the last line is "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
bash build.sh || { echo "0 passed, 1 failed"; exit 1; }
# Printing goes through CUPS: cupsd and its cups-pdf queue XMLPDF (PDFs land in $HOME/PDF) are started when missing.
running() { lpstat -r 2>/dev/null | grep -q "scheduler is running"; }
running || /usr/sbin/cupsd
for i in $(seq 50); do running && break; sleep 0.2; done
lpstat -p XMLPDF >/dev/null 2>&1 || lpadmin -p XMLPDF -E -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd
out=tests/bin/Release/net48
# The runner is started from the test output, so code that looks beside the executable finds its files there.
cp -r "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/." "$out/"
export MONO_IOMAP=all
# Mono's file dialogs remember their last folder here and fail to open when it is gone.
rm -f "$HOME/.mono/mwf_config"
cd "$out"
xvfb-run -a -s "-screen 0 1280x1024x24" mono xunit.console.exe Tests.dll -noshadow -parallel none 2>&1 | tee /tmp/xmlprn-tests.log
line=$(grep -E "^=== TEST EXECUTION SUMMARY|Total: [0-9]+" /tmp/xmlprn-tests.log | tail -1)
total=$(echo "$line" | sed -nE 's/.*Total: ([0-9]+).*/\1/p'); failed=$(echo "$line" | sed -nE 's/.*Failed: ([0-9]+).*/\1/p'); errors=$(echo "$line" | sed -nE 's/.*Errors: ([0-9]+).*/\1/p')
total=${total:-0}; failed=$(( ${failed:-1} + ${errors:-0} ))
echo "$(( total - failed )) passed, $failed failed"
[ "$failed" = 0 ] && [ "$total" -gt 0 ]
