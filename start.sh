#!/bin/bash
# Starts the back end on 127.0.0.1:5080 with what it needs: the database (db/setup.sh) and the SMS
# gateway's stand-in on 127.0.0.1:5081, where the SMSURL setting points.
set -e
cd "$(dirname "$0")"
bash db/setup.sh
dotnet build src -v q -nologo
dotnet build stubs/SmsGateway -v q -nologo
dotnet stubs/SmsGateway/bin/Debug/net10.0/SmsGateway.dll --urls http://127.0.0.1:5081 &
trap "kill $!" EXIT
dotnet src/bin/Debug/net10.0/CounsellorBL.dll --urls http://127.0.0.1:5080
