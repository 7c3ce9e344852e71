#!/bin/bash
# Stand-in for the official download servers: builds the stand-in components into stubs/www, writes
# DIR/components.json for them and serves them on 127.0.0.1:8765; runs COMMAND, if given, while serving.
set -e
here=$PWD; mkdir -p "$1"; out=$(cd "$1" && pwd); shift; port=8765
cd "$(dirname "$0")"; rm -rf www; mkdir -p www/LunaTranslator www/PaddleOCR/det www/eSpeakNG/espeak-ng-data
mcs -out:www/LunaTranslator/LunaTranslator.exe LunaTranslator.cs
mcs -out:www/MicrosoftEdgeWebview2Setup.exe MicrosoftEdgeWebview2Setup.cs
touch www/PaddleOCR/det/inference.pdmodel www/eSpeakNG/espeak-ng-data/phontab
cd www; c=
for n in LunaTranslator PaddleOCR eSpeakNG WebView2; do
 f=$n.zip; if [ $n = WebView2 ]; then f=MicrosoftEdgeWebview2Setup.exe; else (cd $n && python3 -m zipfile -c ../$f *); fi
 c=$c${c:+,}"{\"name\":\"$n\",\"file\":\"$f\",\"url\":\"http://127.0.0.1:$port/$f\",\"size\":$(stat -c%s $f),\"sha256\":\"$(sha256sum $f | cut -c1-64)\"}"
done
echo "[$c]" > "$out/components.json"
python3 -m http.server -b 127.0.0.1 $port >/dev/null 2>&1 & trap "kill $!" EXIT
if [ $# = 0 ]; then wait; else cd "$here"; "$@"; fi
