/*
 * Stand-in for the Perfect World game client (elementclient.exe), for the NpcGen editor's
 * "coordinates from the game" buttons. It is a native process whose process name is exactly
 * "elementclient", so Process.GetProcessesByName("elementclient") finds it under Mono, and it keeps
 * the host player's position and facing in its own memory behind a pointer chain from a static
 * variable of its executable, as the real client does:
 *     g_pGame (static) -> CECGame  +0x10 -> CECGameRun  +0x40 -> CECHostPlayer  (pos +0x3C, dir +0x48)
 * The objects live on the heap; nothing here tells the helper where they are.
 *
 * Usage: elementclient [x y z [headingDegrees]]
 *   Prints "ready <pid>" once the player exists. Each stdin line "x y z headingDegrees" moves the
 *   player; when stdin ends the client keeps running until it is killed.
 */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct CECHostPlayer {
    void *vtbl;
    int roleId;
    int level;
    char name[32];
    float hp;
    float mp;
    unsigned int state;
    float pos[3];      /* X, Y (height), Z */
    float dir[3];      /* unit facing vector */
    float velocity[3]; /* not normalised */
} CECHostPlayer;

typedef struct CECGameRun {
    void *vtbl;
    int worldId;
    int instanceId;
    char padding[0x30];
    CECHostPlayer *pHostPlayer; /* +0x40 */
    void *pWorld;
} CECGameRun;

typedef struct CECGame {
    void *vtbl;
    int version;
    int flags;
    CECGameRun *pGameRun; /* +0x10 on 64-bit */
} CECGame;

static void place(CECHostPlayer *player, float x, float y, float z, float heading)
{
    double rad = heading * M_PI / 180.0;
    player->pos[0] = x;
    player->pos[1] = y;
    player->pos[2] = z;
    player->dir[0] = (float)sin(rad);
    player->dir[1] = 0.0f;
    player->dir[2] = (float)cos(rad);
}

CECGame *g_pGame;

int main(int argc, char **argv)
{
    float x = argc > 3 ? strtof(argv[1], NULL) : 1234.5f;
    float y = argc > 3 ? strtof(argv[2], NULL) : 220.25f;
    float z = argc > 3 ? strtof(argv[3], NULL) : -876.75f;
    float heading = argc > 4 ? strtof(argv[4], NULL) : 90.0f;

    CECHostPlayer *player = calloc(1, sizeof *player);
    CECGameRun *run = calloc(1, sizeof *run);
    CECGame *game = calloc(1, sizeof *game);
    player->roleId = 1024;
    player->level = 105;
    strcpy(player->name, "HostPlayer");
    player->hp = 15000.0f;
    player->mp = 8000.0f;
    player->velocity[0] = 3.0f;
    player->velocity[2] = 4.0f;
    place(player, x, y, z, heading);
    run->worldId = 1;
    run->pHostPlayer = player;
    game->version = 1;
    game->pGameRun = run;
    g_pGame = game;

    printf("ready %d\n", (int)getpid());
    fflush(stdout);

    char line[256];
    while (fgets(line, sizeof line, stdin)) {
        float nx, ny, nz, nh = 0.0f;
        if (sscanf(line, "%f %f %f %f", &nx, &ny, &nz, &nh) >= 3) {
            place(g_pGame->pGameRun->pHostPlayer, nx, ny, nz, nh);
            printf("moved %g %g %g %g\n", nx, ny, nz, nh);
            fflush(stdout);
        }
    }
    for (;;) pause();
}
