#!/bin/sh
exec mono FASServer.exe < /dev/null
