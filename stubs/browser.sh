#!/bin/sh
# Stand-in for the browser, for runs here: xdg-open hands it the URL (through BROWSER, set by
# run-client.sh), and it records the URL in .standins/browser.log beside itself.
echo "$*" >> "$(dirname "$0")/browser.log"
