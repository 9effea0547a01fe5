#!/usr/bin/env bash
# End-to-end checks of the bot's jobs: the built bot, run as its users run it, against the Discord stand-in in stubs/.
cd "$(dirname "$0")/.."
export UseSharedCompilation=false MSBUILDDISABLENODEREUSE=1 DOTNET_CLI_USE_MSBUILD_SERVER=0
tmp=$(mktemp -d)
passed=0
failed=0
dotnet build src -o "$tmp/bot" > "$tmp/build.log" || { cat "$tmp/build.log"; echo "0 passed, 1 failed"; exit 1; }
mkfifo "$tmp/chat"
setsid dotnet run stubs/DiscordServer.cs -- --urls http://127.0.0.1:5199 < "$tmp/chat" > "$tmp/chat.out" 2>&1 &
server=$!
exec 3> "$tmp/chat"
trap 'kill -- -$server $bot 2>/dev/null; wait; rm -rf "$tmp"' EXIT

wait_until()
{
    for i in $(seq 600); do
        "$@" 2>/dev/null && return 0
        sleep 0.2
    done
    return 1
}
replied()
{
    for line in "$@"; do
        grep -qxF -- "$line" "$tmp/chat.out" || return 1
    done
}
check()
{
    if "${@:2}"; then passed=$((passed + 1)); echo "ok: $1"; else failed=$((failed + 1)); echo "FAILED: $1"; fi
}
say()
{
    echo "$1" >&3
}

wait_until bash -c 'echo > /dev/tcp/127.0.0.1/5199'
mkdir -p "$tmp/bot/conf" "$tmp/work"
echo "stand-in token" > "$tmp/bot/conf/token.txt"
(cd "$tmp/work" && DISCORD_API_URL=http://127.0.0.1:5199/api/ exec dotnet "$tmp/bot/Bot.dll" > "$tmp/bot.out" 2>&1) &
bot=$!
check "start: log.txt records the gateway's Ready" wait_until grep -q "Gateway: Ready" "$tmp/bot/log.txt"
say "%Too early."
say "Elvovik What is this?"
check "ask, unknown" wait_until replied "I don't know what 'What is this?' Means. Tell me by typing how you'd respond to that message with a % in front of it!" "Example for 'How are you?': %I'm great today, thanks!"
check "teach: nothing before a phrase is asked" test ! -e "$tmp/work/.txt"
say "%It is a test."
check "teach: confirms" wait_until replied "Alright, I'll respond with It is a test. when someone says What is this? to me from now on."
check "teach: the reply's file" grep -qxF "It is a test." "$tmp/work/whatisthis.txt"
say "elvovik what IS this"
check "ask, known" wait_until replied "It is a test."
say "!help"
check "!help" wait_until replied "Fuck off, cunt."
say "!realhelp"
check "!realhelp" wait_until replied '`VELVINOR V. 1.1`' "Made by (you guessed it!) Elvovik" "Next planned feature: Multiuser support and moods!" "P.S. Fuck off, cunt."
echo "$passed passed, $failed failed"
[ $failed = 0 ]
