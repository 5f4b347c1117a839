/*
 * Stand-in for the card driver CM100.dll and its plug-in cards, which are a device and cannot be
 * had here. It exports only the entry points that LoadAPI.cs calls.
 *
 * The cards are the sub-folders 0 to 15 of the folder named by the environment variable
 * CM100_DIR, each one card in download mode with that switch number. A card's folder is its
 * flash: "info" holds the 25-byte firmware description, "image" the data received since the
 * last erase. Every call returns 0 on success and a non-zero code otherwise.
 *
 * Build: gcc -shared -fPIC -o stubs/libCM100.so stubs/CM100.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>

#define MAX_BOARDS 16
#define INFO_SIZE 25

typedef struct
{
    unsigned char Name[13];
    unsigned char Year, Month, Day, Hour, Minute, Second;
    unsigned char CRC[2];
    unsigned char Size[4];
} FirmwareInfo_t;

/* The block CM100_Load_DownloadData takes next on each card; 0 until the card is erased. */
static unsigned short NextBlock[MAX_BOARDS];

/* Writes the path of a card's folder, or of a file in it, into buf; 0 if the card is there. */
static int CardPath(unsigned char BoardNo, const char *file, char *buf, size_t size)
{
    const char *dir = getenv("CM100_DIR");
    struct stat st;
    char card[4096];

    if (dir == NULL || BoardNo >= MAX_BOARDS)
        return 0;
    snprintf(card, sizeof(card), "%s/%d", dir, BoardNo);
    if (stat(card, &st) != 0 || !S_ISDIR(st.st_mode))
        return 0;
    snprintf(buf, size, "%s/%s", card, file);
    return 1;
}

static unsigned short CardCheck(unsigned char BoardNo)
{
    char path[4096];
    return CardPath(BoardNo, "", path, sizeof(path)) ? 0 : 1;
}

unsigned short CM100_GetCPM100BoardSwitchNo(unsigned char BoardCntNo, unsigned char *BoardSwitchNo)
{
    unsigned char no;

    for (no = 0; no < MAX_BOARDS; no++)
    {
        if (CardCheck(no) == 0 && BoardCntNo-- == 0)
        {
            *BoardSwitchNo = no;
            return 0;
        }
    }
    return 1;
}

unsigned short CM100_TotalCPM100Board(void)
{
    unsigned short total = 0;
    unsigned char no;

    while (CM100_GetCPM100BoardSwitchNo((unsigned char)total, &no) == 0)
        total++;
    return total;
}

/* Only CPM100 cards are served. */
unsigned short CM100_TotalDNM100Board(void) { return 0; }

unsigned short CM100_BoardIsActive(unsigned char BoardNo) { return CardCheck(BoardNo); }
unsigned short CM100_ActiveBoard(unsigned char BoardNo) { return CardCheck(BoardNo); }
unsigned short CM100_Load_Init(unsigned char BoardNo) { return CardCheck(BoardNo); }
unsigned short CM100_Load_RunProgram(unsigned char BoardNo) { return CardCheck(BoardNo); }
unsigned short CM100_CloseBoard(unsigned char BoardNo) { return CardCheck(BoardNo); }

unsigned short CM100_Load_GetFirmwareInfo(unsigned char BoardNo, unsigned char *FileInfo)
{
    char path[4096];
    FILE *f;
    size_t n;

    if (!CardPath(BoardNo, "info", path, sizeof(path)))
        return 1;
    f = fopen(path, "rb");
    if (f == NULL)
        return 2;
    n = fread(FileInfo, 1, INFO_SIZE, f);
    fclose(f);
    return n == INFO_SIZE ? 0 : 2;
}

unsigned short CM100_Load_DeleteFirmware(unsigned char BoardNo)
{
    char path[4096];

    if (!CardPath(BoardNo, "info", path, sizeof(path)))
        return 1;
    remove(path);
    CardPath(BoardNo, "image", path, sizeof(path));
    remove(path);
    NextBlock[BoardNo] = 1;
    return 0;
}

unsigned short CM100_Load_DownloadInfo(unsigned char BoardNo, FirmwareInfo_t FileInfo)
{
    char path[4096];
    FILE *f;
    size_t n;

    if (!CardPath(BoardNo, "info", path, sizeof(path)))
        return 1;
    f = fopen(path, "wb");
    if (f == NULL)
        return 2;
    n = fwrite(&FileInfo, 1, INFO_SIZE, f);
    return fclose(f) == 0 && n == INFO_SIZE ? 0 : 2;
}

unsigned short CM100_Load_DownloadData(unsigned char BoardNo, unsigned short BlockNo,
                                       unsigned char *DataBuf, unsigned short DataLength)
{
    char path[4096];
    FILE *f;
    size_t n;

    if (!CardPath(BoardNo, "image", path, sizeof(path)))
        return 1;
    if (NextBlock[BoardNo] == 0 || BlockNo != NextBlock[BoardNo])
        return 3;
    f = fopen(path, "ab");
    if (f == NULL)
        return 2;
    n = fwrite(DataBuf, 1, DataLength, f);
    if (fclose(f) != 0 || n != DataLength)
        return 2;
    NextBlock[BoardNo]++;
    return 0;
}
