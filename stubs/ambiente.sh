# Ambiente para rodar o MonitorPC fora do Windows com os substitutos (stand-ins) de stubs/.
# Uso: . stubs/ambiente.sh   (a partir da raiz do repositório)
STUBS="$(cd "$(dirname "${BASH_SOURCE:-$0}")" && pwd)"
export PATH="$STUBS/bin:$PATH"                              # comandos do Windows
export MONO_IOMAP=all                                       # caminhos com barra invertida
export MONITORPC_SENSORES="$STUBS/amostra/sensores.txt"     # substituto do LibreHardwareMonitor
export MONITORPC_WMI="$STUBS/amostra/wmi.txt"               # substituto do WMI
export MONITORPC_SAIDAS="$STUBS/amostra/saidas"             # o que os comandos do Windows imprimem
export MONITORPC_TEMP="${MONITORPC_TEMP:-/tmp/monitorpc}"
export MONO_EVENTLOG_TYPE="local:$MONITORPC_TEMP/eventos"   # EventLog do Mono
export MONITORPC_DADOS="$MONITORPC_TEMP/dados"              # pasta de dados gerenciada
export MONITORPC_INSTALACAO="$MONITORPC_TEMP/instalado"     # onde o instalador copia o programa
export MONO_REGISTRY_PATH="$MONITORPC_TEMP/registro"        # HKEY_LOCAL_MACHINE (cópia da amostra)
export MONITORPC_SERVICOS="$MONITORPC_TEMP/servicos_parados.txt" # serviços que o "net stop" parou
export SystemRoot="$MONITORPC_TEMP/windows"                 # pasta do Windows
export XDG_DATA_HOME="$MONITORPC_TEMP/local"                 # AppData\Local (perfis de navegador)
export XDG_CONFIG_HOME="$MONITORPC_TEMP/roaming"            # AppData\Roaming
export XDG_DESKTOP_DIR="$MONITORPC_TEMP/desktop"            # Área de Trabalho (arquivos do suporte)
export TMPDIR="$MONITORPC_TEMP/temp"                        # temporários do usuário (a limpeza apaga)
mkdir -p "$MONITORPC_TEMP/eventos" "$MONITORPC_DADOS" "$TMPDIR" "$SystemRoot/Temp" "$MONO_REGISTRY_PATH"
cp -rn "$STUBS/amostra/registro/." "$MONO_REGISTRY_PATH/"
