#!/usr/bin/env bash
# Runs build/IxtaNo-Setup.exe as a user would (MONO_IOMAP=all, a fresh HOME with a Desktop folder,
# a working folder of its own). Last line: "N passed, N failed"; exits 1 when a case fails.
set -u
racine=$(cd "$(dirname "$0")/.." && pwd)
temp=$(mktemp -d)
trap 'rm -rf "$temp"' EXIT
reussis=0 echecs=0

nouveau() {
    H=$(mktemp -d -p "$temp")
    mkdir -p "$H/Desktop" "$H/travail"
    cd "$H/travail"
    P=$H/.local/share/Programs/IxtaNo
}
lance() { HOME=$H MONO_IOMAP=all timeout 120 "$@"; }
attendu() { "$@" || { echo "  attendu : $*"; return 1; }; }

silencieux() {
    attendu lance mono "$racine/build/IxtaNo-Setup.exe" /S || return 1
    attendu test -f "$P/IxtaNo.exe" || return 1
    attendu grep -qF 'reg delete "HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\IxtaNo" /f' "$P/desinstaller.cmd" || return 1
    attendu grep -qF 'rmdir /s /q "%LOCALAPPDATA%\Programs\IxtaNo"' "$P/desinstaller.cmd" || return 1
    local cle=$H/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/ixtano/values.xml
    attendu grep -q '<value name="DisplayName"' "$cle" || return 1
    attendu grep -q 'cmd.exe /c &quot;.*IxtaNo/desinstaller.cmd&quot;' "$cle" || return 1
    local lnk
    for lnk in "$H/Desktop/IxtaNo.lnk" IxtaNo.lnk; do
        attendu test "$(sed -n 's/^TargetPath=//p' "$lnk" | tr '\\' /)" -ef "$P/IxtaNo.exe" || return 1
    done
    attendu lance mono "$racine/build/IxtaNo-Setup.exe" /S
}

# A bundle without the "IxtaNo/" wrapper keeps its subfolders. An entry that leaves the install folder
# through a sibling "IxtaNo2" aborts the install, after the entries before it are unpacked.
archive() {
    mkdir -p paquet/doc && echo lisez > paquet/lisezmoi.txt && echo guide > paquet/doc/guide.txt && echo x > 'paquet/IxtaNo\..\IxtaNo2\x'
    (cd paquet && zip -q ../autre.zip lisezmoi.txt doc/guide.txt 'IxtaNo\..\IxtaNo2\x') || return 1
    make -s -C "$racine" BUNDLE="$PWD/autre.zip" SETUP="$PWD/IxtaNo-Setup.exe" "$PWD/IxtaNo-Setup.exe" > /dev/null || return 1
    lance mono ./IxtaNo-Setup.exe /S 2> erreur
    attendu test $? = 1 || return 1
    attendu grep -qx 'Archive invalide.' erreur || return 1
    attendu test -f "$P/lisezmoi.txt" -a -f "$P/doc/guide.txt" || return 1
    attendu test -z "$(find "$H" -name x)"
}

fenetre() {
    local sortie
    sortie=$(lance xvfb-run -a mono "$racine/build/IxtaNo-Setup.exe" 2> /dev/null)
    attendu test $? = 0 || return 1
    attendu test -f "$P/IxtaNo.exe" -a -f "$P/desinstaller.cmd" || return 1
    attendu test "$sortie" = "IxtaNo : $P"
}

for cas in silencieux archive fenetre; do
    nouveau
    if $cas; then reussis=$((reussis + 1)); echo "ok $cas"
    else echecs=$((echecs + 1)); echo "ÉCHEC $cas"; fi
done
echo "$reussis passed, $echecs failed"
[ "$echecs" = 0 ]
