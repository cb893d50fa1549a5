/*
 * Stand-in for the kernel32.dll job-object calls of ChildJob on Linux. Job objects have no Linux
 * counterpart, so the calls succeed and do nothing; NodeBridge still ends the node process itself
 * when it is disposed. Built by stubs/Stubs.targets on Linux only.
 */
#include <stdint.h>

intptr_t CreateJobObject(void *attributes, const void *name) { return 1; }
intptr_t CreateJobObjectW(void *attributes, const void *name) { return 1; }
int SetInformationJobObject(intptr_t job, int type, void *info, uint32_t length) { return 1; }
int AssignProcessToJobObject(intptr_t job, intptr_t process) { return 1; }
int CloseHandle(intptr_t handle) { return 1; }
