/*
 * Stand-in for a store or catalogue game, built as a file named *.exe: it takes the launcher's
 * "-QuataNoLaunchPipe=<name>" argument, asks that pipe for its launch envelope and prints the
 * envelope, its arguments and SteamAppId (to GAME_OUTPUT when that names a file), then exits (after GAME_STAY_SECONDS when that is set).
 * .NET's named pipes on Linux are Unix sockets at $TMPDIR/CoreFxPipe_<name>.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    /* GAME_OUTPUT names a file that receives what the game prints. */
    const char *output = getenv("GAME_OUTPUT");
    if (output && *output && !freopen(output, "a", stdout)) return 3;
    const char *prefix = "-QuataNoLaunchPipe=", *pipe_name = NULL;
    for (int i = 1; i < argc; i++)
    {
        if (strncmp(argv[i], prefix, strlen(prefix)) == 0) pipe_name = argv[i] + strlen(prefix);
        printf("arg: %s\n", argv[i]);
    }
    const char *steam = getenv("SteamAppId");
    printf("SteamAppId: %s\n", steam ? steam : "");
    if (!pipe_name) { fprintf(stderr, "no launch pipe\n"); return 2; }
    /* GAME_WAIT_MS delays the request, as a game that loads before it authenticates. */
    const char *wait = getenv("GAME_WAIT_MS");
    if (wait) usleep((useconds_t)atoi(wait) * 1000);
    const char *temp = getenv("TMPDIR");
    struct sockaddr_un address = { .sun_family = AF_UNIX };
    snprintf(address.sun_path, sizeof address.sun_path, "%s/CoreFxPipe_%s", temp && *temp ? temp : "/tmp", pipe_name);
    int fd = socket(AF_UNIX, SOCK_STREAM, 0);
    if (fd < 0 || connect(fd, (struct sockaddr *)&address, sizeof address) != 0) { perror("connect"); return 1; }
    char envelope[8192];
    size_t length = 0;
    ssize_t got;
    while (length < sizeof envelope - 1 && (got = read(fd, envelope + length, sizeof envelope - 1 - length)) > 0) length += (size_t)got;
    envelope[length] = 0;
    close(fd);
    printf("envelope: %s", envelope);
    if (length == 0) printf("\n");
    fflush(stdout);
    const char *stay = getenv("GAME_STAY_SECONDS");
    if (stay) sleep((unsigned)atoi(stay));
    return length > 0 ? 0 : 1;
}
