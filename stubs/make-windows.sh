#!/bin/bash
# Stand-in for a Windows computer's driver store, for running under Mono: lays out a small Windows folder
# (INF\oem*.inf, the driver store's package folders) and a file-backed registry (MONO_REGISTRY_PATH) with
# the driver database, the device instances and their driver keys, so that the driver view, the driver
# backup and the restore view work on real packages instead of the sample data.
#
# Usage:  bash stubs/make-windows.sh TARGETDIR
# then:   cd TARGETDIR && MONO_REGISTRY_PATH=TARGETDIR/registry xvfb-run -a mono /path/to/DeviceTorravo.exe
#
# Under Mono the Windows folder is "" and paths are not mapped, so the program reads "INF" and one folder
# literally named "System32\DriverStore\FileRepository" (backslashes in its name) from the working
# directory. Mono stores each registry key as a lower-case directory holding a values.xml.
#
# Three packages: oem3.inf (network, driver database with descriptors, bound to a device), oem7.inf (audio,
# driver database, hardware IDs from its INF, bound to a device) and oem12.inf (system, not in the
# database: found by content, bound to no device). Mono has no cfgmgr32, so every device counts as not
# connected: the bound packages show as "nicht angeschlossen", the third one as unused.
set -e

if [ $# -ne 1 ]; then
    echo "Aufruf: bash $0 ZIELORDNER" >&2
    exit 2
fi
WIN=$1
mkdir -p "$WIN"
WIN=$(cd "$WIN" && pwd)
REPO="$WIN/System32\\DriverStore\\FileRepository"
REG="$WIN/registry/LocalMachine"
rm -rf "$WIN/INF" "$REPO" "$WIN/registry"
mkdir -p "$WIN/INF" "$REPO" "$REG"

NOTE="Stand-in for a Windows computer's driver store, for running under Mono (stubs/make-windows.sh)"

# ---- driver packages -------------------------------------------------------------------------------

# The INF text from stdin with CRLF line ends, as Windows ships them.
inf_text() { sed 's/$/\r/'; }

# package FOLDER INFNAME PUBLISHED: the INF from stdin goes into the package folder and, unchanged, to
# INF\PUBLISHED (Windows publishes a byte-equal copy); a placeholder catalogue beside it and a placeholder
# driver file in the subfolder amd64, as many packages have one.
package() {
    local dir="$REPO/$1" base=${2%.inf}
    mkdir -p "$dir/amd64"
    inf_text > "$dir/$2"
    cp "$dir/$2" "$WIN/INF/$3"
    printf '; %s: placeholder catalogue, not signed\r\n' "$NOTE" > "$dir/$base.cat"
    { printf '; %s: placeholder driver file\r\n' "$NOTE"; head -c 2048 /dev/zero | tr '\0' 'M'; } > "$dir/amd64/$base.sys"
}

NET=standinnet.inf_amd64_3f2a9c1d7b6e4a50
AUDIO=standinaudio.inf_amd64_8c41e07a92d35b16
SYS=standinsystem.inf_amd64_d0b7f36e1a4c8259

package "$NET" standinnet.inf oem3.inf <<EOF
; $NOTE
[Version]
Signature   = "\$WINDOWS NT\$"
Class       = Net
ClassGuid   = {4d36e972-e325-11ce-bfc1-08002be10318}
Provider    = %ProviderName%
CatalogFile = standinnet.cat
DriverVer   = 05/20/2025,2.4.1.7
PnpLockdown = 1

[Manufacturer]
%MfgName% = Contoso, NTamd64

[Contoso.NTamd64]
%Contoso.DeviceDesc% = StandInNet_Install, PCI\VEN_FFF0&DEV_0E01&SUBSYS_0001FFF0
%Contoso.DeviceDesc% = StandInNet_Install, PCI\VEN_FFF0&DEV_0E01

[StandInNet_Install.NT]
CopyFiles = StandInNet_Files

[StandInNet_Files]
standinnet.sys

[DestinationDirs]
StandInNet_Files = 13

[SourceDisksNames]
1 = %DiskName%

[SourceDisksFiles]
standinnet.sys = 1,amd64

[Strings]
ProviderName       = "Contoso Ltd."
MfgName            = "Contoso Ltd."
Contoso.DeviceDesc = "Contoso Gigabit Ethernet Adapter"
DiskName           = "Contoso Driver Disk"
EOF

package "$AUDIO" standinaudio.inf oem7.inf <<EOF
; $NOTE
[Version]
Signature   = "\$WINDOWS NT\$"
Class       = MEDIA
ClassGuid   = {4d36e96c-e325-11ce-bfc1-08002be10318}
Provider    = %ProviderName%
CatalogFile = standinaudio.cat
DriverVer   = 02/11/2025,6.1.0.12
PnpLockdown = 1

[Manufacturer]
%MfgName% = Fabrikam, NTamd64

[Fabrikam.NTamd64]
%Fabrikam.DeviceDesc% = StandInAudio_Install, HDAUDIO\FUNC_01&VEN_FFF1&DEV_0A01

[StandInAudio_Install.NT]
CopyFiles = StandInAudio_Files

[StandInAudio_Files]
standinaudio.sys

[DestinationDirs]
StandInAudio_Files = 13

[SourceDisksNames]
1 = %DiskName%

[SourceDisksFiles]
standinaudio.sys = 1,amd64

[Strings]
ProviderName        = "Fabrikam, Inc."
MfgName             = "Fabrikam, Inc."
Fabrikam.DeviceDesc = "Fabrikam High Definition Audio"
DiskName            = "Fabrikam Driver Disk"
EOF

package "$SYS" standinsystem.inf oem12.inf <<EOF
; $NOTE
[Version]
Signature   = "\$WINDOWS NT\$"
Class       = System
ClassGuid   = {4d36e97d-e325-11ce-bfc1-08002be10318}
Provider    = %ProviderName%
CatalogFile = standinsystem.cat
DriverVer   = 11/04/2024,1.0.3.0
PnpLockdown = 1

[Manufacturer]
%MfgName% = Litware, NTamd64

[Litware.NTamd64]
%Litware.DeviceDesc% = StandInSystem_Install, ACPI\FAB0001

[StandInSystem_Install.NT]
CopyFiles = StandInSystem_Files

[StandInSystem_Files]
standinsystem.sys

[DestinationDirs]
StandInSystem_Files = 13

[SourceDisksNames]
1 = %DiskName%

[SourceDisksFiles]
standinsystem.sys = 1,amd64

[Strings]
ProviderName       = "Litware, Inc."
MfgName            = "Litware, Inc."
Litware.DeviceDesc = "Litware System Management Controller"
DiskName           = "Litware Driver Disk"
EOF

# ---- registry --------------------------------------------------------------------------------------

# key 'PATH\UNDER\HKLM': starts that key's values.xml (Mono: lower-case directories); the value
# functions below append to it and 'end' closes it.
key() {
    CUR="$REG/$(printf '%s' "$1" | tr '\\' '/' | tr 'A-Z' 'a-z')/values.xml"
    mkdir -p "$(dirname "$CUR")"
    printf '<!-- %s -->\n<values>\n' "$NOTE" > "$CUR"
}
end() { printf '</values>\n' >> "$CUR"; }
xml() { printf '%s' "$1" | sed -e 's/&/\&amp;/g' -e 's/</\&lt;/g' -e 's/>/\&gt;/g' -e 's/"/\&quot;/g'; }
sz() { printf '<value name="%s"\ntype="string">%s</value>\n' "$(xml "$1")" "$(xml "$2")" >> "$CUR"; }
dword() { printf '<value name="%s"\ntype="int">%s</value>\n' "$(xml "$1")" "$2" >> "$CUR"; }
binary() { printf '<value name="%s"\ntype="bytearray">%s</value>\n' "$(xml "$1")" "$2" >> "$CUR"; }
multi() {
    local name=$1; shift
    printf '<value name="%s"\ntype="string-array">\n' "$(xml "$name")" >> "$CUR"
    for s in "$@"; do printf '<string>%s</string>\n' "$(xml "$s")" >> "$CUR"; done
    printf '</value>\n' >> "$CUR"
}

# Little-endian bytes as printf escapes: le VALUE COUNT.
le() { local i; for ((i = 0; i < $2; i++)); do printf '\\x%02x' $(( ($1 >> (8 * i)) & 255 )); done; }
# FILETIME of a UTC day (YYYY-MM-DD), as little-endian escapes.
filetime() { le $(( ($(date -u -d "$1" +%s) + 11644473600) * 10000000 )) 8; }
# A GUID {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx} in its binary layout.
guidbytes() {
    local g=${1//[\{\}-]/} i
    le $((16#${g:0:8})) 4; le $((16#${g:8:4})) 2; le $((16#${g:12:4})) 2
    for ((i = 16; i < 32; i += 2)); do printf '\\x%s' "${g:i:2}"; done
}
# The driver database's Version value: 8 unread bytes, class GUID, FILETIME, version a.b.c.d as four
# 16-bit fields, highest first (little-endian 64-bit).
versionvalue() {
    local IFS=. v; read -r -a v <<< "$3"
    printf "$(le 0 8)$(guidbytes "$1")$(filetime "$2")$(le $(( (v[0] << 48) | (v[1] << 32) | (v[2] << 16) | v[3] )) 8)" | base64 -w0
}
datedata() { printf "$(filetime "$1")" | base64 -w0; }

NETCLASS={4d36e972-e325-11ce-bfc1-08002be10318}
MEDIACLASS={4d36e96c-e325-11ce-bfc1-08002be10318}
SYSCLASS={4d36e97d-e325-11ce-bfc1-08002be10318}
SIGNER="Microsoft Windows Hardware Compatibility Publisher"
DB='DRIVERS\DriverDatabase'
CLASS='SYSTEM\CurrentControlSet\Control\Class'
ENUM='SYSTEM\CurrentControlSet\Enum'

# Setup classes: name of each class GUID.
key "$CLASS\\$NETCLASS";   sz Class Net;    end
key "$CLASS\\$MEDIACLASS"; sz Class MEDIA;  end
key "$CLASS\\$SYSCLASS";   sz Class System; end

# Driver database: published inf -> package, and the package records.
key "$DB\\DriverInfFiles\\oem3.inf"; multi "" "$NET"; sz Active "$NET"; end
key "$DB\\DriverInfFiles\\oem7.inf"; multi "" "$AUDIO"; sz Active "$AUDIO"; end

key "$DB\\DriverPackages\\$NET"
sz InfName standinnet.inf; sz Provider "Contoso Ltd."; sz SignerName "$SIGNER"; dword SignerScore 218103813
sz Catalog standinnet.cat; binary Version "$(versionvalue $NETCLASS 2025-05-20 2.4.1.7)"
end
key "$DB\\DriverPackages\\$NET\\Descriptors\\PCI\\VEN_FFF0&DEV_0E01"
sz Configuration StandInNet_Install; sz Description "%Contoso.DeviceDesc%"; sz Manufacturer "%MfgName%"
end
key "$DB\\DriverPackages\\$NET\\Strings"
sz Contoso.DeviceDesc "Contoso Gigabit Ethernet Adapter"; sz MfgName "Contoso Ltd."
end

key "$DB\\DriverPackages\\$AUDIO"
sz InfName standinaudio.inf; sz Provider "Fabrikam, Inc."; sz SignerName "$SIGNER"; dword SignerScore 218103813
sz Catalog standinaudio.cat; binary Version "$(versionvalue $MEDIACLASS 2025-02-11 6.1.0.12)"
end

# Driver keys of the two bound devices.
key "$CLASS\\$NETCLASS\\0001"
sz InfPath oem3.inf; sz InfSection StandInNet_Install; sz ProviderName "Contoso Ltd."
sz DriverVersion 2.4.1.7; sz DriverDate 5-20-2025; binary DriverDateData "$(datedata 2025-05-20)"
sz DriverDesc "Contoso Gigabit Ethernet Adapter"; sz MatchingDeviceId 'pci\ven_fff0&dev_0e01&subsys_0001fff0'
end
key "$CLASS\\$MEDIACLASS\\0004"
sz InfPath oem7.inf; sz InfSection StandInAudio_Install; sz ProviderName "Fabrikam, Inc."
sz DriverVersion 6.1.0.12; sz DriverDate 2-11-2025; binary DriverDateData "$(datedata 2025-02-11)"
sz DriverDesc "Fabrikam High Definition Audio"; sz MatchingDeviceId 'hdaudio\func_01&ven_fff1&dev_0a01'
end

# Device instances (bus\device\instance).
key "$ENUM\\PCI\\VEN_FFF0&DEV_0E01&SUBSYS_0001FFF0&REV_01\\4&1A2B3C4D&0&00E0"
sz DeviceDesc "@oem3.inf,%contoso.devicedesc%;Contoso Gigabit Ethernet Adapter"
sz Mfg "@oem3.inf,%mfgname%;Contoso Ltd."
multi HardwareID 'PCI\VEN_FFF0&DEV_0E01&SUBSYS_0001FFF0&REV_01' 'PCI\VEN_FFF0&DEV_0E01&SUBSYS_0001FFF0' 'PCI\VEN_FFF0&DEV_0E01'
multi CompatibleIDs 'PCI\VEN_FFF0&CC_020000' 'PCI\CC_020000'
sz ClassGUID "$NETCLASS"; sz Driver "$NETCLASS\\0001"; sz Service cgbe
sz ContainerID "{00000000-0000-0000-ffff-ffffffffffff}"
end
key "$ENUM\\HDAUDIO\\FUNC_01&VEN_FFF1&DEV_0A01&SUBSYS_FFF10001&REV_1000\\4&2B3C4D5E&0&0001"
sz DeviceDesc "@oem7.inf,%fabrikam.devicedesc%;Fabrikam High Definition Audio"
sz Mfg "@oem7.inf,%mfgname%;Fabrikam, Inc."
multi HardwareID 'HDAUDIO\FUNC_01&VEN_FFF1&DEV_0A01&SUBSYS_FFF10001&REV_1000' 'HDAUDIO\FUNC_01&VEN_FFF1&DEV_0A01'
sz ClassGUID "$MEDIACLASS"; sz Driver "$MEDIACLASS\\0004"; sz Service fabhda
sz ContainerID "{00000000-0000-0000-ffff-ffffffffffff}"
end

echo "Stand-in-Windows-Ordner: $WIN (Registrierung: $WIN/registry)"
