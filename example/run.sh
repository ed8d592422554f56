#!/usr/bin/env bash
# 例を動かす: ビルドし、bilibili.tv の代役をサンプルデータで空いているポートに起こし、
# http_proxy をそこへ向けて例を端末で動かし、例が終わったら代役を止める
set -e
cd "$(dirname "$0")/.."
for project in src stubs/BilibiliServer example; do
    dotnet build "$project" -nologo -v q
done
log=$(mktemp)
mono stubs/BilibiliServer/bin/Debug/net48/BilibiliServer.exe 0 stubs/BilibiliServer/site.xml > "$log" &
server=$!
trap 'kill $server; rm -f "$log"' EXIT
until grep -q listening "$log"; do
    kill -0 $server
    sleep 0.2
done
http_proxy=http://127.0.0.1:$(sed -n 's/.*127\.0\.0\.1://p' "$log") mono example/bin/Debug/net48/Example.exe src/bin/Debug/net48/bilibili.dll
