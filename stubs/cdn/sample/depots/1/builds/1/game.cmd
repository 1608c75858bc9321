@echo off
echo Start option:
type option.txt
echo.
pause
