#!/bin/sh
# Stand-in for the installed products that the install utility finds in HKLM on Windows.
# Usage: MONO_REGISTRY_PATH=REGDIR stubs/install-products.sh DIR
# Makes the products' install folders under DIR, each holding an older SampleLibrary.dll (file
# version 3.5.0.0) for the example update to replace, and writes the registry values that
# CheckITWASVersion and GetInstallKeywordLocation read: Galleto Application Server 3.5.000, its
# RootPath (WAS_INSTALL), FileRepository with two galaxies (FILEREPOSITORY_GALAXY) and the common
# files folder (COMMONFILES_INSTALL). Mono keeps HKLM in MONO_REGISTRY_PATH.
set -e
: "${MONO_REGISTRY_PATH:?set MONO_REGISTRY_PATH to the folder that keeps HKLM}"
mkdir -p "$1"
PRODUCTS_DIR=$(cd "$1" && pwd)
export PRODUCTS_DIR
source=$(mktemp -d)
echo '[assembly: System.Reflection.AssemblyFileVersion("3.5.0.0")] public class SampleLibrary {}' > "$source/SampleLibrary.cs"
mcs -nologo -target:library -out:"$source/SampleLibrary.dll" "$source/SampleLibrary.cs"
# A file already there, an update's perhaps, is left as it is.
for folder in "ArchestrA/Framework/Bin" "ArchestrA/Common Files" "FileRepository/Galaxy1/Bin" "FileRepository/Galaxy2/Bin"; do
    mkdir -p "$PRODUCTS_DIR/$folder"
    cp -n "$source/SampleLibrary.dll" "$PRODUCTS_DIR/$folder/"
done
rm -r "$source"
csharp -e '
var hklm = Microsoft.Win32.Registry.LocalMachine;
var root = Environment.GetEnvironmentVariable("PRODUCTS_DIR");
var key = hklm.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{8D8B0957-BD99-4984-9340-B47D173E43E8}");
key.SetValue("DisplayVersion", "3.5.000");
key.Close();
key = hklm.CreateSubKey(@"SOFTWARE\ArchestrA\Framework");
key.SetValue("RootPath", root + "/ArchestrA/Framework");
key.SetValue("FileRepository", root + "/FileRepository");
key.Close();
key = hklm.CreateSubKey(@"SOFTWARE\ArchestrA");
key.SetValue("CommonPath", root + "/ArchestrA/Common Files");
key.Close();'
