# Sourced by ./start and the test command: sets Mono up for the program's Windows habits.
# Backslash paths resolve through MONO_IOMAP, stubs/ goes first on PATH for the explorer.exe
# stand-in, and Mono's machine registry, kept under bin/registry, stands in for the Windows
# registry's SOFTWARE\Microsoft\Cryptography MachineGuid, taken from this machine's own id.
export MONO_IOMAP=all PATH="$PWD/stubs:$PATH" MONO_REGISTRY_PATH="$PWD/bin/registry"
key="$MONO_REGISTRY_PATH/LocalMachine/software/microsoft/cryptography"
mkdir -p "$key"
printf '<values>\n<value name="MachineGuid"\ntype="string">%s</value>\n</values>\n' "$(cat /etc/machine-id)" > "$key/values.xml"
