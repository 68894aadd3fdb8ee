/* Stand-in for libJComm.dll, the SDK library of the WM-5000 guard-tour and fingerprint reader,
   with only the functions that SybeRio calls. The reader is the folder named by WM5000_READER;
   unset, or no such folder, means no reader is plugged in. What the reader holds is kept there
   as small text files, so it lasts from one command to the next:
     type      the reader's type, 0..20        id        the reader's id
     password  SetDeviceId's auth (none: "")   records   patrol records, one a line
     clock     the clock as set: "YY-MM-DD hh:mm:ss @<host time when set>", ticking on from then
     sensor    1 when the fingerprint sensor is on
     finger    the template of the finger on the sensor
     fingers/  one file a guard, named by its id, holding the enrolled template */
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef void (*ReadDataCallback)(int totalpackets, int currentpacket);

static int device_open;
static ReadDataCallback read_callback;

static const char *reader_dir(void)
{
    const char *dir = getenv("WM5000_READER");
    struct stat st;
    return dir && stat(dir, &st) == 0 && S_ISDIR(st.st_mode) ? dir : NULL;
}

static const char *reader_path(const char *name)
{
    static char path[4096];
    snprintf(path, sizeof path, "%s/%s", reader_dir(), name);
    return path;
}

/* Reads a file of the reader into buf without its trailing line ends; 0 when it is missing. */
static int read_text(const char *name, char *buf, size_t size)
{
    FILE *f = fopen(reader_path(name), "r");
    if (!f)
        return 0;
    size_t n = fread(buf, 1, size - 1, f);
    fclose(f);
    while (n > 0 && (buf[n - 1] == '\n' || buf[n - 1] == '\r'))
        n--;
    buf[n] = '\0';
    return 1;
}

static long read_number(const char *name, long fallback)
{
    char buf[64];
    return read_text(name, buf, sizeof buf) ? strtol(buf, NULL, 10) : fallback;
}

static int write_text(const char *name, const char *text)
{
    FILE *f = fopen(reader_path(name), "w");
    if (!f)
        return 0;
    fputs(text, f);
    return fclose(f) == 0;
}

static int is_record(const char *line)
{
    return line[strspn(line, " \t\r\n")] != '\0';
}

static const char *finger_name(int64_t guardid)
{
    static char name[64];
    snprintf(name, sizeof name, "fingers/%lld", (long long)guardid);
    return name;
}

int OpenDevice(void)
{
    device_open = reader_dir() != NULL;
    return device_open;
}

int OpenDeviceByType(int devType)
{
    device_open = reader_dir() != NULL && read_number("type", -1) == devType;
    return device_open;
}

int CloseDevice(void)
{
    int was_open = device_open;
    device_open = 0;
    return was_open;
}

int Verify(int val)
{
    (void)val;
    return device_open;
}

int GetDeviceId(void)
{
    return device_open ? (int)read_number("id", 0) : -1;
}

int SetDeviceId(int deviceid, const char *authentication)
{
    char password[256] = "";
    if (!reader_dir() || read_number("id", 0) != deviceid)
        return 0;
    read_text("password", password, sizeof password);
    return strcmp(password, authentication ? authentication : "") == 0;
}

int SetReadDataCallback(ReadDataCallback readDataCallback)
{
    read_callback = readDataCallback;
    return 1;
}

/* Copies the records to filename, reporting each one to the callback; returns their number. */
int GetRecords(const char *filename, int encry)
{
    (void)encry;
    if (!device_open)
        return -1;
    FILE *out = fopen(filename, "w");
    if (!out)
        return -2;
    FILE *in = fopen(reader_path("records"), "r");
    char *line = NULL;
    size_t cap = 0;
    int total = 0, current = 0;
    if (in) {
        while (getline(&line, &cap, in) >= 0)
            total += is_record(line);
        rewind(in);
        while (getline(&line, &cap, in) >= 0) {
            if (!is_record(line))
                continue;
            fputs(line, out);
            if (line[strlen(line) - 1] != '\n')
                fputc('\n', out);
            if (read_callback)
                read_callback(total, ++current);
        }
        fclose(in);
    }
    free(line);
    fclose(out);
    return total;
}

int ClearRecords(void)
{
    return device_open && write_text("records", "");
}

/* The reader keeps a two-digit year, so a larger one is refused. */
int SetDateTime(int year, int month, int day, int hour, int minute, int second)
{
    char text[64];
    if (!device_open || year < 0 || year > 99)
        return 0;
    snprintf(text, sizeof text, "%02d-%02d-%02d %02d:%02d:%02d @%lld\n", year, month, day, hour,
             minute, second, (long long)time(NULL));
    return write_text("clock", text);
}

/* Points dt at the reader's current date and time; a clock never set shows the host's UTC. */
int GetDateTime(char **dt)
{
    static char buf[32];
    char text[64];
    struct tm tm = {0};
    long long set_at;
    time_t now = time(NULL);
    if (!device_open)
        return 0;
    if (read_text("clock", text, sizeof text)
        && sscanf(text, "%d-%d-%d %d:%d:%d @%lld", &tm.tm_year, &tm.tm_mon, &tm.tm_mday,
                  &tm.tm_hour, &tm.tm_min, &tm.tm_sec, &set_at) == 7) {
        tm.tm_year += 100;
        tm.tm_mon -= 1;
        now = timegm(&tm) + (now - (time_t)set_at);
    }
    gmtime_r(&now, &tm);
    memset(buf, 0, sizeof buf);
    snprintf(buf, sizeof buf, "%02d-%02d-%02d %02d:%02d:%02d", tm.tm_year % 100, tm.tm_mon + 1,
             tm.tm_mday, tm.tm_hour, tm.tm_min, tm.tm_sec);
    *dt = buf;
    return 1;
}

int SetFinger(int hasFinger)
{
    return device_open && write_text("sensor", hasFinger ? "1\n" : "0\n");
}

int GetFinger(void)
{
    return device_open && read_number("sensor", 0) == 1;
}

/* Enrols the finger on the sensor for guardid and copies its template into fea. */
int CollFingerEx(int64_t guardid, char *fea, int alert)
{
    char template[4096];
    (void)alert;
    if (!device_open)
        return -1;
    if (read_number("sensor", 0) != 1)
        return -2;
    if (!read_text("finger", template, sizeof template))
        return -3;
    mkdir(reader_path("fingers"), 0777);
    if (!write_text(finger_name(guardid), template))
        return -4;
    strcpy(fea, template);
    return (int)strlen(template);
}

int RemoveFinger(int64_t guardid)
{
    if (!device_open)
        return -1;
    return unlink(reader_path(finger_name(guardid))) == 0 ? 1 : -2;
}

int RemoveAllFinger(void)
{
    int removed = 0;
    struct dirent *entry;
    char name[512];
    if (!device_open)
        return -1;
    DIR *dir = opendir(reader_path("fingers"));
    if (!dir)
        return 0;
    while ((entry = readdir(dir)) != NULL) {
        snprintf(name, sizeof name, "fingers/%s", entry->d_name);
        if (entry->d_name[0] != '.' && unlink(reader_path(name)) == 0)
            removed++;
    }
    closedir(dir);
    return removed;
}
