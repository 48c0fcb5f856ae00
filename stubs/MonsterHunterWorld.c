/*
 * Plain stand-in for the game process, built to an executable named MonsterHunterWorld. It holds
 * the character block that the program scans for and edits: three slots of five armour values
 * each, the signature behind them and a gender byte, in one read-write mapping. Given a Steam
 * user id, it also maps a steam_api64.dll file with that id where the program reads it. Each time
 * a slot changes (and once at start) it prints one line per slot; it runs until stopped.
 */
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>
#include <unistd.h>

#define SLOT_LENGTH 0x139F00
#define GENDER_OFFSET 0x604DC
#define SIGNATURE_OFFSET 0x1C
#define STEAM_ID_OFFSET 0x3A018
#define STEAM_API_LENGTH 0x40000

/* Kept in read-only memory, so that the scan finds only the copies placed in the slots. */
static const unsigned char signature[4] = { 0xD0, 0x60, 0xC3, 0x42 };

static const uint32_t start_values[3][5] = {
    { 1, 2, 3, 4, 5 },
    { 10, 11, 0xFFFFFFFF, 13, 14 },
    { 20, 21, 22, 23, 24 },
};
static const unsigned char start_genders[3] = { 0, 1, 0 };

/* Maps steam_api64.dll, created beside this executable, with the user id at STEAM_ID_OFFSET. */
static void map_steam_api(const char *self, uint32_t id)
{
    char path[4096];
    const char *slash = strrchr(self, '/');
    int fd;
    unsigned char *dll;

    snprintf(path, sizeof path, "%.*ssteam_api64.dll", slash ? (int) (slash - self + 1) : 0, self);
    if ((fd = open(path, O_RDWR | O_CREAT, 0644)) < 0 || ftruncate(fd, STEAM_API_LENGTH) != 0)
    {
        perror(path);
        exit(1);
    }
    dll = mmap(NULL, STEAM_API_LENGTH, PROT_READ | PROT_WRITE, MAP_PRIVATE, fd, 0);
    if (dll == MAP_FAILED)
    {
        perror("mmap");
        exit(1);
    }
    close(fd);
    memcpy(dll + STEAM_ID_OFFSET, &id, 4);
}

int main(int argc, char **argv)
{
    /* Slot 0's base sits so that base + SIGNATURE_OFFSET ends in 0x6A8. */
    size_t base_offset = 0x61000 + 0x68C, length = base_offset + 3 * SLOT_LENGTH;
    unsigned char *block = mmap((void *) 0x200000000000, length, PROT_READ | PROT_WRITE,
        MAP_PRIVATE | MAP_ANONYMOUS, -1, 0);
    unsigned char last[3][21], *bases[3];
    int slot;

    if (block == MAP_FAILED)
    {
        perror("mmap");
        return 1;
    }
    if (argc > 1) map_steam_api(argv[0], (uint32_t) strtoul(argv[1], NULL, 10));

    for (slot = 0; slot < 3; slot++)
    {
        unsigned char *base = bases[slot] = block + base_offset + slot * SLOT_LENGTH;
        memcpy(base, start_values[slot], sizeof start_values[slot]);
        memcpy(base + SIGNATURE_OFFSET, signature, sizeof signature);
        base[-GENDER_OFFSET] = start_genders[slot];
    }

    memset(last, 0xAA, sizeof last);
    for (;;)
    {
        unsigned char now[3][21];
        for (slot = 0; slot < 3; slot++)
        {
            memcpy(now[slot], bases[slot], 20);
            now[slot][20] = bases[slot][-GENDER_OFFSET];
        }
        if (memcmp(now, last, sizeof now) != 0)
        {
            for (slot = 0; slot < 3; slot++)
            {
                uint32_t v[5];
                memcpy(v, now[slot], sizeof v);
                printf("slot %d: %u %u %u %u %u gender %u\n", slot + 1, v[0], v[1], v[2], v[3], v[4],
                    now[slot][20]);
            }
            fflush(stdout);
            memcpy(last, now, sizeof now);
        }
        usleep(50000);
    }
}
