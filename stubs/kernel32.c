/* A plain stand-in for Windows' kernel32 under Mono: only the four functions that OwnerHost calls
   before the runtime pin. Standard handles are file descriptors, and a job is a process group whose
   handle value is the group's id. Built by src/OwnerHost.csproj as libkernel32.so. */
#include <stdint.h>
#include <sys/stat.h>
#include <unistd.h>

void *GetStdHandle(intptr_t number) {
    return (void *)(intptr_t)(number == -10 ? 0 : number == -11 ? 1 : -1);
}

unsigned GetFileType(intptr_t file) {
    struct stat status;
    if (file < 0 || file > 0x7fffffff || fstat((int)file, &status) != 0) return 0;
    if (S_ISFIFO(status.st_mode) || S_ISSOCK(status.st_mode)) return 3;
    return S_ISREG(status.st_mode) ? 1 : S_ISCHR(status.st_mode) ? 2 : 0;
}

void *GetCurrentProcess(void) { return (void *)(intptr_t)-1; }

int IsProcessInJob(intptr_t process, intptr_t job, int *member) {
    if (process != -1) return 0;
    *member = job > 0 && (intptr_t)getpgrp() == job;
    return 1;
}
