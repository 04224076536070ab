@echo off
start "" "%~dp0EvbeVia.exe"
