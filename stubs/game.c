/* Stand-in for the game client (KnightOnLine.exe) and its settings tool (Option.exe), for runs
 * here: a plain native program that records the folder and arguments it was started with in
 * .standins/NAME.log under its own folder, then stays until it is ended.
 * Build: gcc -o KnightOnLine.exe game.c; the same binary serves as Option.exe. */
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv) {
    char exe[PATH_MAX] = "", cwd[PATH_MAX] = "", log[PATH_MAX * 2];
    ssize_t n = readlink("/proc/self/exe", exe, sizeof exe - 1);
    if (n > 0) exe[n] = 0;
    if (!getcwd(cwd, sizeof cwd)) cwd[0] = 0;
    char ad[PATH_MAX], klasor[PATH_MAX];
    strcpy(ad, exe); strcpy(klasor, exe);
    snprintf(log, sizeof log, "%s/.standins/%s.log", dirname(klasor), basename(ad));
    FILE *f = fopen(log, "a");
    if (f) {
        fprintf(f, "cwd=%s args=", cwd);
        for (int i = 1; i < argc; i++) fprintf(f, "%s%s", i > 1 ? " " : "", argv[i]);
        fprintf(f, "\n"); fclose(f);
    }
    for (;;) pause();
}
