# Shared by the stand-ins for Windows programs in this folder: where they keep their state.
state="${HOME}/.local/share/ZalteVia-stubs"
mkdir -p "$state"
# Appends "name args" to the host log.
record() { echo "$*" >> "$state/host.log"; }
