@echo off
rem Registers (1) or unregisters (0) a program to run at logon through the Windows task scheduler.
rem Usage: taskscheduler.bat 1 TaskName "'C:\path\program.exe'"   or   taskscheduler.bat 0 TaskName
if "%~1"=="1" schtasks /Create /F /RL HIGHEST /SC ONLOGON /TN %2 /TR %3
if "%~1"=="0" schtasks /Delete /F /TN %2
