#!/bin/sh
# Builds Sample1, then runs it as a user would on pages drawn with ImageMagick.
root=$(cd "$(dirname "$0")/.." && pwd)
dotnet build "$root/Sample1.csproj" -o "$root/bin/test" -v q -nologo >/dev/null || exit 1
cd "$(mktemp -d)"
pass=0 fail=0
run() { timeout 120 dotnet "$root/bin/test/Sample1.dll" "$@" >out.txt 2>&1; }
# check NAME PATTERN [COUNT]: the output has COUNT (1) lines that match.
check() {
	if [ "$(grep -Ec -- "$2" out.txt)" = "${3:-1}" ]; then pass=$((pass+1)); else fail=$((fail+1)); echo "FAILED: $1"; cat out.txt; fi
}
draw() { s=$1; shift; convert -size $s xc:white -font DejaVu-Sans -pointsize 60 -draw "text 50,120 'HELLO'" -draw "text 50,300 'WORLD'" "$@"; }

run
check usage "使用方法"

draw 800x400 p1.png
draw 800x400 -background white -rotate 3 -gravity center -extent 800x400 p2.png
draw 800x400 -rotate 90 p3.png
convert p1.png p2.png p3.png pages.tif
draw 500x500 other.jpg
printf '800 400\n30 60 500 120\n30 240 500 120\n' >one.fmt
printf 'pages.tif\nother.jpg\n' >image.txt
run one.fmt
check "field 1 of each page" "field\(1\):HELLO$" 3
check "field 2 of each page" "field\(2\):WORLD$" 3
check "tilt" "時計回りに-(2\.[5-9]|3\.[0-4])[0-9]*度傾き"
check "turn" "時計回りに270度回転"
check "no match" "マッチするフォーマットが見つかりませんでした"

printf '500 500\n' >two.fmt
printf 'other.jpg\n' >image.txt
run one.fmt two.fmt
check "second format" "^2番目のフォーマットがマッチ"

flock "${TMPDIR:-/tmp}/IdrFormEngine.lock" timeout 120 dotnet "$root/bin/test/Sample1.dll" one.fmt >out.txt 2>&1
check "in use" "SDKは使用中です"

run none.fmt
check "missing format" "Error No =601"

printf 'none.tif\nother.jpg\n' >image.txt
run one.fmt
check "missing image" "Error No =606"
check "next file after a missing image" "^-----other.jpgの1ページ"

rm image.txt
run one.fmt
check "no image.txt" "System例外が発生しました"

echo "$pass passed, $fail failed"
[ $fail = 0 ]
