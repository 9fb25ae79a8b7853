/* Stand-in for the game client (not the real one): a native program, built as elementclient.exe,
   that appends its arguments to args.txt beside itself and stays running a few seconds, so the
   launcher sees the game as running. */
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char path[4096];
    ssize_t n = readlink("/proc/self/exe", path, sizeof path - 16);
    if (n < 0) return 1;
    path[n] = 0;
    strcpy(strrchr(path, '/') + 1, "args.txt");
    FILE *f = fopen(path, "a");
    if (!f) return 1;
    for (int i = 1; i < argc; i++) fprintf(f, i > 1 ? " %s" : "%s", argv[i]);
    fputc('\n', f);
    fclose(f);
    sleep(5);
    return 0;
}
