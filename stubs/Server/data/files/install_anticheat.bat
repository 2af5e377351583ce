@echo off
rem Stand-in for the anti-cheat installer, which is not shipped here.
echo The anti-cheat installer is not shipped with the stand-in.
