/* Stand-in for the keyboard's two vendor libraries, which a keyboard needs and which can't be had
   here. Built into libOEM_Library.dll.so, and with ODM_Q defined into libODM_Q_Library.dll.so.
   Each library has one keyboard of the kind that its BRIVERIA check looks for; its flash memory
   takes an update's image part by part, and the first line of the image flashed becomes its
   firmware version. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define FIRST_VERSION "1.00"
#define PART 4096

enum { IDLE, FLASHING, DONE, FAILED };  /* what FlashStatus reports */
enum { BUSY, READY };                   /* what PreupdateStatus reports */

static char version[256] = FIRST_VERSION;
static char *image, *flash;             /* the image read, and the keyboard's flash memory */
static long size, written;
static int status = IDLE;

static int start(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f)
    {
        status = FAILED;
        return 1;
    }
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    rewind(f);
    image = realloc(image, size + 1);
    flash = realloc(flash, size + 1);
    size = fread(image, 1, size, f);
    fclose(f);
    written = 0;
    status = FLASHING;
    return 0;
}

static int progress(void)
{
    if (status == FLASHING)
    {
        long part = size - written < PART ? size - written : PART;
        memcpy(flash + written, image + written, part);
        written += part;
        status = written == size ? DONE : FLASHING;
    }
    if (status == DONE)
    {
        return 100;
    }
    return size ? (int)(100 * written / size) : 0;
}

static void reset(void)
{
    if (status == DONE)
    {
        flash[written] = 0;
        flash[strcspn(flash, "\r\n")] = 0;
        snprintf(version, sizeof version, "%s", flash);
    }
    status = IDLE;
}

#ifndef ODM_Q

int OEM_GetBRIVERIADevice(int checktype)
{
    return 1;
}

int OEM_GetITEDevice(int checktype)
{
    return 0;
}

void OEM_GetFWVersion(char *fwver)
{
    strcpy(fwver, version);
}

void OEM_PreupdateStatus(unsigned char *pstatus)
{
    pstatus[0] = status == IDLE ? READY : BUSY;
}

int OEM_MainUpdateTask(const char *path)
{
    return start(path);
}

int OEM_FlashStatus(void)
{
    return status;
}

int OEM_FlashProgress(int current)
{
    return progress();
}

void OEM_FlashReset(void)
{
    reset();
}

#else

int ODM_Q_GetBRIVERIADevice(void)
{
    return 1;
}

int ODM_Q_GetITEDevice(void)
{
    return 0;
}

const char *ODM_Q_GetFWVersion(void)
{
    return version;
}

unsigned char ODM_Q_PreupdateStatus(void)
{
    return status == IDLE ? READY : BUSY;
}

void ODM_Q_MainUpdateTask(const char *path)
{
    start(path);
}

int ODM_Q_FlashStatus(void)
{
    return status;
}

int ODM_Q_FlashProgress(int current)
{
    return progress();
}

void ODM_Q_FlashReset(void)
{
    reset();
}

#endif
