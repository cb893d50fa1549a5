/*
 * Stand-in for Microsoft.WindowsAppRuntime.dll on Linux: the module initializer asks the Windows
 * App Runtime to be loaded before WinRT types are used; here there is no runtime to load, so the
 * call reports success (S_OK) and the non-UI modes run on. Built by stubs/Stubs.targets on Linux.
 */
int WindowsAppRuntime_EnsureIsLoaded(void) { return 0; }
