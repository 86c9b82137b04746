/* Stand-in for a game server's controller (GameCenter.exe), which is not rebuilt here. A native
   program, so that the zone tool sees its process as GameCenter running from the zone's folder.
   It appends its PID and working folder to GameCenter.log beside itself, then waits until ended.
   Build into a template: gcc -o TEMPLATE/GameCenter.exe stubs/zone/GameCenter.c */
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(void)
{
    char exe[PATH_MAX] = "", cwd[PATH_MAX] = "";
    ssize_t n = readlink("/proc/self/exe", exe, sizeof exe - 1);
    if (n > 0) exe[n] = '\0';
    char *slash = strrchr(exe, '/');
    if (slash) strcpy(slash + 1, "GameCenter.log");
    if (!getcwd(cwd, sizeof cwd)) strcpy(cwd, "?");
    FILE *log = fopen(exe, "a");
    if (log)
    {
        fprintf(log, "%d %s\n", (int)getpid(), cwd);
        fclose(log);
    }
    for (;;) pause();
}
