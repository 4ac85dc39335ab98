#!/usr/bin/env bash
# Builds VoteScript into a CounterStrikeSharp folder under run/, starts the rewards stand-in with
# its sample data, then the console server stand-in on standard input; the site stops with it.
set -e
cd "$(dirname "$0")"
css=run/counterstrikesharp
config=$css/configs/plugins/VoteScript
dotnet build src -o $css/plugins/VoteScript -v q -nologo
dotnet build stubs/rewards -o run/rewards -v q -nologo
dotnet build stubs/cs2 -o run/cs2 -v q -nologo
mkdir -p $config
[ -f $config/VoteScript.json ] || cp stubs/cs2/VoteScript.json $config/
dotnet run/rewards/rewards.dll http://127.0.0.1:8787/ stubs/rewards/data.json &
site=$!
trap 'kill $site' EXIT
sleep 1
dotnet run/cs2/cs2.dll $css
