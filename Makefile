MCS = mcs -pkg:gtk-sharp-2.0 -r:Mono.Posix
SOURCES = $(shell find src -name '*.cs')
LIB = $(addprefix bin/,$(shell find lib -type f)) bin/lib/fastboot bin/lib/kindle

all: bin/FastbootGUI.exe bin/libusb0.so $(LIB)

bin/FastbootGUI.exe: $(SOURCES)
	mkdir -p bin
	$(MCS) -target:winexe -out:$@ $(SOURCES)

bin/libusb0.so: stubs/libusb0.c
	mkdir -p bin
	gcc -shared -fPIC -o $@ $<

bin/lib/%: lib/%
	mkdir -p $(@D)
	cp $< $@

bin/lib/%: stubs/%
	mkdir -p $(@D)
	cp $< $@

bin/FastbootGUI.Tests.dll: bin/FastbootGUI.exe $(wildcard tests/*.cs)
	$(MCS) -pkg:nunit -target:library -r:bin/FastbootGUI.exe -out:$@ $(wildcard tests/*.cs)

check: all bin/FastbootGUI.Tests.dll
	cd bin && xvfb-run -a nunit-console -nologo -noshadow -nothread -noresult FastbootGUI.Tests.dll

run: all
	cd bin && mono FastbootGUI.exe

.PHONY: all check run
