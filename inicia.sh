#!/usr/bin/env bash
# Starts the launcher against the stand-in server on this machine:
#   ./inicia.sh [VERSION]      (default 1.0.0; a later run with another version publishes an update)
# Builds what it needs, publishes .demo/publicado/VERSION (the stand-in game as Ralnera.exe and a few
# generated data files), starts the stand-in server on 127.0.0.1, then the launcher, under xvfb-run
# when there is no display. The server stops when the launcher ends.
set -euo pipefail
cd "$(dirname "$0")"
version="${1:-1.0.0}"
puerto="${RALNERA_PUERTO:-8642}"
for p in Ralnera.csproj stubs/Servidor/Servidor.csproj stubs/Juego/Juego.csproj; do
  dotnet build -nologo -v q "$p" >/dev/null
done
mkdir -p .demo/publicado
pub=".demo/publicado/$version"
if [ ! -d "$pub" ]; then
  anterior=$(ls -td .demo/publicado/*/ 2>/dev/null | head -1 || true)
  if [ -n "$anterior" ]; then
    # A new version: the previous one with its version file changed.
    cp -r "$anterior" "$pub"
  else
    mkdir -p "$pub/Ralnera_Data/Managed" "$pub/Ralnera_Data/StreamingAssets"
    head -c 48000000 /dev/urandom > "$pub/Ralnera_Data/data.unity3d"
    head -c 24000000 /dev/urandom > "$pub/Ralnera_Data/resources.assets"
    head -c 12000000 /dev/urandom > "$pub/Ralnera_Data/sharedassets0.assets"
    head -c 2000000 /dev/urandom > "$pub/Ralnera_Data/Managed/Assembly-CSharp.dll"
    head -c 300000 /dev/urandom > "$pub/Ralnera_Data/StreamingAssets/musica.ogg"
  fi
  cp stubs/Juego/bin/Debug/net48/Ralnera.exe "$pub/Ralnera.exe"
  echo "$version" > "$pub/Ralnera_Data/version.txt"
fi
# Release notes for every published version.
{
  printf '{"versiones":{'
  coma=""
  for d in .demo/publicado/*/; do
    v=$(basename "$d")
    printf '%s"%s":{"es":["Versión %s publicada.","Mejoras de estabilidad."],"en":["Version %s published.","Stability improvements."]}' "$coma" "$v" "$v" "$v"
    coma=","
  done
  printf '}}'
} > .demo/novedades.json
mono stubs/Servidor/bin/Debug/net48/Servidor.exe --puerto "$puerto" --carpeta "$pub" --version "$version" \
  --novedades .demo/novedades.json --cuenta demo@ralnera.example:demo1234 --kbps "${RALNERA_KBPS:-4096}" > .demo/servidor.log &
servidor=$!
trap 'kill $servidor 2>/dev/null' EXIT
# The launcher asks the server as soon as its page loads: wait until the server listens.
for i in $(seq 100); do (: > "/dev/tcp/127.0.0.1/$puerto") 2>/dev/null && break; sleep 0.1; done
export RALNERA_SERVIDOR="http://127.0.0.1:$puerto" PATH="$PWD/stubs/bin:$PATH" MONO_IOMAP=all
if [ -n "${DISPLAY:-}" ]; then
  mono bin/Debug/net48/Ralnera.exe
else
  xvfb-run -a -s "-screen 0 1280x800x24" mono bin/Debug/net48/Ralnera.exe
fi
