#!/usr/bin/env bash
# Installs what XML Printer needs on Debian, then builds the library, the stand-ins, xmlprn.exe and the tests.
set -e
cd "$(dirname "$0")"
PKGS="mono-complete xvfb xauth fonts-dejavu-core poppler-utils libsqlite3-0 libjs-prototype gocr hunspell-en-us imagemagick xdotool cups printer-driver-cups-pdf"
missing=$(for p in $PKGS; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
# The installer's data folder: CommonApplicationData is /usr/share under Mono.
mkdir -p "/usr/share/XML Printer"
for p in Valrania.XMLPrinter.Lib/Valrania.XMLPrinter.Lib.csproj $(ls Valrania.XMLPrinter/xmlprn.csproj 2>/dev/null) tests/Tests.csproj; do
  dotnet build -nologo -v q -c Release "$p"
done
