/* Stand-in for Windows' msvcrt: the functions that hpBattery calls (memset, strcpy, strlen)
   are the C library's own, so this file is empty and the library is linked to libc. */
