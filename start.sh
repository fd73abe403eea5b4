#!/usr/bin/env bash
# Starts the program against the stand-ins: the Modbus device stand-in for each charge point of
# stubs/KnxConnector/installation.txt (127.0.0.1:5020 and :5021) and for slot 2's external meter
# (127.0.0.2:5022), the host CyvaBex with EChargeIIApp.dll, and in the foreground the KNX connector
# stand-in, at which the user types (`<co> <value>`, `log basic|extended`, `exit`).
# Output of the devices and the host goes to run/*.log.
set -e
cd "$(dirname "$0")"
for p in stubs/ModbusDevice/ModbusDevice.csproj stubs/KnxConnector/KnxConnector.csproj CyvaBex/CyvaBex.csproj EChargeIIApp/EChargeIIApp.csproj; do
  dotnet build "$p" -nologo -v q > /dev/null
done
mkdir -p run
trap 'kill $(jobs -p) 2> /dev/null' EXIT
device=stubs/ModbusDevice/bin/Debug/net10.0/ModbusDevice.dll
dotnet $device 127.0.0.1:5020 stubs/ModbusDevice/data/amedio.txt < /dev/null > run/device-5020.log &
dotnet $device 127.0.0.1:5021 stubs/ModbusDevice/data/amedio.txt < /dev/null > run/device-5021.log &
dotnet $device 127.0.0.2:5022 stubs/ModbusDevice/data/meter.txt < /dev/null > run/meter-5022.log &
app=$PWD/EChargeIIApp/bin/Debug/net10.0/EChargeIIApp.dll
(sleep 2; cd CyvaBex/bin/Debug/net10.0 && exec ./CyvaBex "$app" 127.0.0.1) > run/cyvabex.log 2>&1 &
dotnet stubs/KnxConnector/bin/Debug/net10.0/KnxConnector.dll stubs/KnxConnector/installation.txt
