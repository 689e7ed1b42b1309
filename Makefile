# IxtaNo-Setup.exe (Mono) with the bundle embedded as the resource IxtaNo.zip.
# BUNDLE and SETUP may be given to build the same setup from another bundle.
MCS = mcs
BUNDLE = build/IxtaNo.zip
SETUP = build/IxtaNo-Setup.exe

all: $(SETUP) build/WScript.dll

$(SETUP): src/Setup.cs $(BUNDLE)
	mkdir -p $(@D)
	$(MCS) -nologo -target:winexe -r:System.Windows.Forms -r:System.Drawing -r:System.IO.Compression \
		-r:System.IO.Compression.FileSystem -resource:$(BUNDLE),IxtaNo.zip -out:$@ src/Setup.cs

# Stand-in for WScript.Shell, beside the setup and not compiled into it.
build/WScript.dll: stubs/WScript.cs
	mkdir -p build
	$(MCS) -nologo -target:library -out:$@ stubs/WScript.cs

# Stand-in for the launcher, zipped with its "IxtaNo/" wrapper folder.
build/IxtaNo/IxtaNo.exe: stubs/IxtaNo.cs
	mkdir -p build/IxtaNo
	$(MCS) -nologo -out:$@ stubs/IxtaNo.cs

build/IxtaNo.zip: build/IxtaNo/IxtaNo.exe
	rm -f $@
	cd build && zip -q -r IxtaNo.zip IxtaNo

check: all
	bash tests/setup.sh

clean:
	rm -rf build

.PHONY: all check clean
