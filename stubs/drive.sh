#!/usr/bin/env bash
# Stand-in for Windows drive C: under Mono, in the folder of DeepSeekValmerelRelay.exe.
# File.Exists("C:\node") looks for a file literally named `C:\node` in the current directory,
# Process.Start runs the same name as `C:/node`, and node reads `C:\worker.js` and `C:\worker.cfg`
# literally; the worker's remote-assistance-role.json lies beside `C:\worker.js`, that is, here.
# Usage: bash drive.sh <folder of the exe>
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
cd "$1"
node=$(command -v node)
mkdir -p C:
ln -sf "$node" 'C:\node'
ln -sf "$node" C:/node
ln -sf "$stubs/worker.js" 'C:\worker.js'
cp Valmerel-RD.cfg 'C:\worker.cfg'
printf '{"schemaVersion": 1, "distribution": "owner", "supporterEnabled": true}\n' > remote-assistance-role.json
