#!/usr/bin/env bash
# Runs the tests (built by ./build.sh) under mono and Xvfb; the last line is 'N passed, N failed'.
cd "$(dirname "$0")/.."
runner="${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe"
# one temporary folder for all the tests write: under Mono the plug-in's data files land beside XDG_DATA_HOME (see README),
# and Mono's file dialog keeps its last folder under HOME (a folder gone by the next run crashes its reader thread)
tmp="$(mktemp -d)" && mkdir "$tmp/share" "$tmp/temp"
export HOME="$tmp" TMPDIR="$tmp/temp" XDG_DATA_HOME="$tmp/share" OCTANE_STANDIN_DEVICES="$tmp/devices"
xvfb-run -a -s "-screen 0 1400x900x24" mono "$runner" out/OctaneRenderForAutoCAD.Tests.dll -noappdomain -parallel none -xml out/test-results.xml
status=$?
rm -rf "$tmp"
summary=$(grep -o '<assembly [^>]*' out/test-results.xml 2>/dev/null | head -1)
total=$(sed -n 's/.* total="\([0-9]*\)".*/\1/p' <<<"$summary"); failed=$(sed -n 's/.* failed="\([0-9]*\)".*/\1/p' <<<"$summary")
errors=$(sed -n 's/.* errors="\([0-9]*\)".*/\1/p' <<<"$summary"); skipped=$(sed -n 's/.* skipped="\([0-9]*\)".*/\1/p' <<<"$summary")
echo "$(( ${total:-0} - ${failed:-0} - ${errors:-0} - ${skipped:-0} )) passed, $(( ${failed:-0} + ${errors:-0} )) failed"
[ -n "$summary" ] && [ "$status" -eq 0 ]
