/* Stand-in for the device's coredll.dll: the two calls that Utilities makes through DllImport
 * (FolderUtils.GetSpace and FileHelper.IsFileInRom), answered from this machine's file system.
 * Built as libcoredll.so, which Mono finds on LD_LIBRARY_PATH for DllImport "coredll.dll". */
#include <limits.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>

#define FILE_ATTRIBUTE_READONLY 0x00000001u
#define FILE_ATTRIBUTE_INROM 0x00000040u
#define FILE_ATTRIBUTE_NORMAL 0x00000080u
#define INVALID_FILE_ATTRIBUTES 0xFFFFFFFFu

/* Device paths come with backslashes: treat them as separators. */
static void to_unix_path(const char *path, char *out)
{
    strncpy(out, path, PATH_MAX - 1);
    out[PATH_MAX - 1] = '\0';
    for (char *p = out; *p; p++)
        if (*p == '\\')
            *p = '/';
}

int GetDiskFreeSpaceEx(const char *directory, unsigned long long *freeBytesAvailable,
                       unsigned long long *totalBytes, unsigned long long *totalFreeBytes)
{
    char path[PATH_MAX];
    struct statvfs fs;
    to_unix_path(directory, path);
    if (statvfs(path, &fs) != 0)
        return 0;
    *freeBytesAvailable = (unsigned long long)fs.f_bavail * fs.f_frsize;
    *totalBytes = (unsigned long long)fs.f_blocks * fs.f_frsize;
    *totalFreeBytes = (unsigned long long)fs.f_bfree * fs.f_frsize;
    return 1;
}

/* A file that nobody may write counts as held in ROM. */
unsigned int GetFileAttributes(const char *fileName)
{
    char path[PATH_MAX];
    struct stat st;
    to_unix_path(fileName, path);
    if (stat(path, &st) != 0)
        return INVALID_FILE_ATTRIBUTES;
    if ((st.st_mode & (S_IWUSR | S_IWGRP | S_IWOTH)) == 0)
        return FILE_ATTRIBUTE_READONLY | FILE_ATTRIBUTE_INROM;
    return FILE_ATTRIBUTE_NORMAL;
}
