@echo off
rem Stand-in for the LiteClip 2.1.0 installer, served by the stand-in update server. It installs nothing.
echo This stands in for the LiteClip 2.1.0 installer and installs nothing.
pause
