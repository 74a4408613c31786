@echo off
rem Stand-in for the OpenAI Codex CLI (codex) that DrareTor Studio starts from its external AI panel.
rem Point the Studio at it with DRARETOR_CODEX_CLI=<this file>. It answers --help with the options the
rem Studio probes for (--no-daemon), and otherwise records how it was started (arguments, folder and
rem DRARETOR_AGENT_INSTANCE) in codex-stand-in.log in the folder it runs in, the project folder.
if "%~1"=="--help" (
  echo Usage: codex [OPTIONS] [PROMPT]
  echo       --no-daemon  Run this session without the shared app-server daemon
  exit /b 0
)
echo %DATE% %TIME% args=%* cwd=%CD% DRARETOR_AGENT_INSTANCE=%DRARETOR_AGENT_INSTANCE%>> codex-stand-in.log
echo Codex stand-in started in %CD% for Studio instance %DRARETOR_AGENT_INSTANCE%.
pause
