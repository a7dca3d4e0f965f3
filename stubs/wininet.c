/*
 * Stand-in for Windows' wininet.dll, built into libwininet.so by CetsBoot.csproj.
 * It holds only the two entry points that src/WinInet.cs calls. The cache is a folder of its
 * own, $HOME/.wininet (or /tmp/.wininet): CreateUrlCacheEntryA makes a new, unique file there,
 * CommitUrlCacheEntryA appends "url<TAB>local file<TAB>last-modified" to its file index.txt.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define MAX_PATH 260

static void cache_dir(char *dir, size_t len)
{
    const char *home = getenv("HOME");
    snprintf(dir, len, "%s/.wininet", home && *home ? home : "/tmp");
    mkdir(dir, 0700);
}

int CreateUrlCacheEntryA(const char *url, uint32_t expectedSize, const char *ext, char *fileName, uint32_t reserved)
{
    char dir[MAX_PATH], name[MAX_PATH];
    cache_dir(dir, sizeof dir);
    int suffix = ext && *ext ? (int)strlen(ext) + 1 : 0;
    int n = snprintf(name, sizeof name, "%s/XXXXXX%s%s", dir, suffix ? "." : "", suffix ? ext : "");
    if (url == NULL || n < 0 || n >= MAX_PATH)
        return 0;
    int fd = mkstemps(name, suffix);
    if (fd < 0)
        return 0;
    close(fd);
    strcpy(fileName, name);
    return 1;
}

int CommitUrlCacheEntryA(const char *url, const char *localFile, int64_t expireTime, int64_t lastModified,
                         uint32_t entryType, const char *header, uint32_t headerLen, const char *ext, const char *originalUrl)
{
    char dir[MAX_PATH], index[MAX_PATH + 16], stamp[32];
    struct stat st;
    if (url == NULL || localFile == NULL || stat(localFile, &st) != 0)
        return 0;
    cache_dir(dir, sizeof dir);
    snprintf(index, sizeof index, "%s/index.txt", dir);
    /* FILETIME counts 100 ns ticks since 1601-01-01 UTC. */
    time_t t = (time_t)(lastModified / 10000000 - 11644473600LL);
    strftime(stamp, sizeof stamp, "%Y-%m-%dT%H:%M:%SZ", gmtime(&t));
    FILE *f = fopen(index, "a");
    if (f == NULL)
        return 0;
    fprintf(f, "%s\t%s\t%s\n", url, localFile, stamp);
    fclose(f);
    return 1;
}
