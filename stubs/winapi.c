/*
 * Stand-in for the Windows API DLLs that WorshipMaker calls (user32, gdi32, winmm) on hosts
 * without Windows. src/App.config maps those DLL names to this library for Mono.
 * - user32 CreateIconIndirect reports failure: there are no Win32 icons here, so AppCursors
 *   falls back to the stock hand cursor.
 * - gdi32 DeleteObject succeeds (the bitmap handles come from libgdiplus, which frees them).
 * - winmm mciSendString answers the MCI commands that MciAudioPlayer sends for PCM WAV files,
 *   timed by a clock. It plays no sound: there is no audio device behind it.
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MAX_DEVICES 64
#define ERR_UNRECOGNIZED 257
#define ERR_NO_DEVICE 258
#define ERR_FILE_NOT_FOUND 259
#define ERR_NOT_PCM_WAV 260
#define ERR_TOO_MANY 261
#define ERR_BAD_ARGUMENT 262

typedef struct {
    char alias[128];
    long long length_ms;
    long long position_ms;
    double started_at;
    int playing;
    int in_use;
} Device;

static Device devices[MAX_DEVICES];

void *CreateIconIndirect(void *icon_info) { (void)icon_info; return NULL; }

int DeleteObject(void *handle) { (void)handle; return 1; }

static double now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000.0 + ts.tv_nsec / 1e6;
}

static long long position_of(Device *device)
{
    long long position = device->position_ms;
    if (device->playing) position += (long long)(now_ms() - device->started_at);
    return position < device->length_ms ? position : device->length_ms;
}

static Device *find_device(const char *alias)
{
    for (int i = 0; i < MAX_DEVICES; i++)
        if (devices[i].in_use && strcmp(devices[i].alias, alias) == 0) return &devices[i];
    return NULL;
}

/* Reads the RIFF header; only uncompressed PCM WAV files open. */
static int wav_length_ms(const char *path, long long *length_ms)
{
    FILE *file = fopen(path, "rb");
    if (!file) return ERR_FILE_NOT_FOUND;
    unsigned char header[12], chunk[8], format[16];
    int result = ERR_NOT_PCM_WAV;
    uint32_t byte_rate = 0;
    int is_pcm = 0;
    if (fread(header, 1, 12, file) == 12 && memcmp(header, "RIFF", 4) == 0 && memcmp(header + 8, "WAVE", 4) == 0) {
        while (fread(chunk, 1, 8, file) == 8) {
            uint32_t size = chunk[4] | chunk[5] << 8 | chunk[6] << 16 | (uint32_t)chunk[7] << 24;
            if (memcmp(chunk, "fmt ", 4) == 0 && size >= 16 && fread(format, 1, 16, file) == 16) {
                is_pcm = (format[0] | format[1] << 8) == 1;
                byte_rate = format[8] | format[9] << 8 | format[10] << 16 | (uint32_t)format[11] << 24;
                fseek(file, (long)(size - 16 + (size & 1)), SEEK_CUR);
            } else if (memcmp(chunk, "data", 4) == 0) {
                if (is_pcm && byte_rate > 0) {
                    *length_ms = (long long)size * 1000 / byte_rate;
                    result = 0;
                }
                break;
            } else {
                fseek(file, (long)(size + (size & 1)), SEEK_CUR);
            }
        }
    }
    fclose(file);
    return result;
}

static void next_word(const char **cursor, char *word, size_t capacity)
{
    const char *p = *cursor;
    while (isspace((unsigned char)*p)) p++;
    size_t n = 0;
    if (*p == '"') {
        for (p++; *p && *p != '"'; p++) if (n + 1 < capacity) word[n++] = *p;
        if (*p == '"') p++;
    } else {
        for (; *p && !isspace((unsigned char)*p); p++) if (n + 1 < capacity) word[n++] = *p;
    }
    word[n] = 0;
    *cursor = p;
}

static size_t utf16_length(const uint16_t *text)
{
    size_t n = 0;
    while (text[n]) n++;
    return n;
}

/* UTF-16 (as Mono marshals CharSet.Unicode) to UTF-8. */
static char *to_utf8(const uint16_t *text)
{
    size_t length = utf16_length(text);
    char *out = malloc(length * 3 + 1), *o = out;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = (char)(0xC0 | c >> 6); *o++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *o++ = (char)(0xE0 | c >> 12); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
        else { *o++ = (char)(0xF0 | c >> 18); *o++ = (char)(0x80 | (c >> 12 & 0x3F)); *o++ = (char)(0x80 | (c >> 6 & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
    }
    *o = 0;
    return out;
}

static void write_reply(uint16_t *reply, int capacity, const char *text)
{
    if (!reply || capacity <= 0) return;
    int i = 0;
    for (; text[i] && i < capacity - 1; i++) reply[i] = (uint16_t)(unsigned char)text[i];
    reply[i] = 0;
}

static int run_command(const char *command, uint16_t *reply, int reply_capacity)
{
    char verb[32], path[4096], alias[128], word[64];
    const char *p = command;
    next_word(&p, verb, sizeof verb);

    if (strcmp(verb, "open") == 0) {
        next_word(&p, path, sizeof path);
        next_word(&p, word, sizeof word);
        next_word(&p, alias, sizeof alias);
        if (strcmp(word, "alias") != 0 || !alias[0]) return ERR_BAD_ARGUMENT;
        long long length_ms = 0;
        int error = wav_length_ms(path, &length_ms);
        if (error) return error;
        Device *device = find_device(alias);
        for (int i = 0; !device && i < MAX_DEVICES; i++) if (!devices[i].in_use) device = &devices[i];
        if (!device) return ERR_TOO_MANY;
        memset(device, 0, sizeof *device);
        snprintf(device->alias, sizeof device->alias, "%s", alias);
        device->length_ms = length_ms;
        device->in_use = 1;
        return 0;
    }

    next_word(&p, alias, sizeof alias);
    Device *device = find_device(alias);
    if (!device) return ERR_NO_DEVICE;

    if (strcmp(verb, "close") == 0) {
        device->in_use = 0;
    } else if (strcmp(verb, "set") == 0) {
        return 0; /* "time format milliseconds": the clock already counts milliseconds */
    } else if (strcmp(verb, "play") == 0) {
        if (!device->playing) {
            device->position_ms = position_of(device);
            device->started_at = now_ms();
            device->playing = 1;
        }
    } else if (strcmp(verb, "pause") == 0 || strcmp(verb, "stop") == 0) {
        device->position_ms = position_of(device);
        device->playing = 0;
    } else if (strcmp(verb, "seek") == 0) {
        next_word(&p, word, sizeof word);
        next_word(&p, path, sizeof path);
        if (strcmp(word, "to") != 0) return ERR_BAD_ARGUMENT;
        long long target = strcmp(path, "start") == 0 ? 0 : atoll(path);
        device->position_ms = target < device->length_ms ? target : device->length_ms;
        device->playing = 0;
    } else if (strcmp(verb, "status") == 0) {
        next_word(&p, word, sizeof word);
        char text[32];
        if (strcmp(word, "position") == 0) snprintf(text, sizeof text, "%lld", position_of(device));
        else if (strcmp(word, "length") == 0) snprintf(text, sizeof text, "%lld", device->length_ms);
        else return ERR_BAD_ARGUMENT;
        write_reply(reply, reply_capacity, text);
    } else {
        return ERR_UNRECOGNIZED;
    }
    return 0;
}

int mciSendString(const uint16_t *command, uint16_t *reply, int reply_capacity, void *callback)
{
    (void)callback;
    char *text = to_utf8(command);
    int result = run_command(text, reply, reply_capacity);
    free(text);
    return result;
}

int mciSendStringW(const uint16_t *command, uint16_t *reply, int reply_capacity, void *callback)
{
    return mciSendString(command, reply, reply_capacity, callback);
}

int mciGetErrorString(int error, uint16_t *text, int capacity)
{
    const char *message;
    switch (error) {
    case ERR_UNRECOGNIZED: message = "The MCI command is not recognized by this device."; break;
    case ERR_NO_DEVICE: message = "No MCI device is open under that alias."; break;
    case ERR_FILE_NOT_FOUND: message = "The audio file could not be opened."; break;
    case ERR_NOT_PCM_WAV: message = "This device plays PCM WAV files only."; break;
    case ERR_TOO_MANY: message = "Too many MCI devices are open."; break;
    case ERR_BAD_ARGUMENT: message = "The MCI command has a missing or invalid argument."; break;
    default: return 0;
    }
    write_reply(text, capacity, message);
    return 1;
}

int mciGetErrorStringW(int error, uint16_t *text, int capacity)
{
    return mciGetErrorString(error, text, capacity);
}
