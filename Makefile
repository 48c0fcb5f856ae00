# make: builds the program and the stand-ins in stubs/; make test: builds them and the tests, then runs the tests.
all:
	mkdir -p stubs/bin
	cc -shared -fPIC -O2 -Wall -o stubs/bin/libkernel32.so stubs/kernel32.c
	cc -O2 -Wall -o stubs/bin/MonsterHunterWorld stubs/MonsterHunterWorld.c
	dotnet build src -nologo

test: all
	dotnet test tests -nologo

.PHONY: all test
